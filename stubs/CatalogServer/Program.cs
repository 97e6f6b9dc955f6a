// Stand-in for the photo catalog web server the Race Upload tab talks to (see CatalogServerApp.cs).
Catalog.Server.CatalogServerApp.Create(args).Run();
