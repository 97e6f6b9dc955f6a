// Stand-in for the photo catalog web server the Race Upload tab talks to (see CatalogServerApp.cs).
namespace Catalog.Server;

// A namespaced internal Program, so projects that reference this one see no global Program.
internal static class Program
{
    private static void Main(string[] args) => CatalogServerApp.Create(args).Run();
}
