// Stand-in for the photo catalog web server (its admin pages and its file receiver) that the
// Race Upload tab reaches through Catalog.Communication; the real server can't be had here.
// It serves the pages named in Catalog.Communication.CatalogEndpoints with the request models'
// field names, and computes every answer from the requests: a session cookie after login with the
// configured CatalogUser/CatalogPassword, races kept in memory, received files stored on disk under
// StorageRoot, one photo point per stored folder of a race, and indexing that counts the folder's photos.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using Catalog.Communication;
using Catalog.Communication.Models;

namespace Catalog.Server;

public static class CatalogServerApp
{
    public const string SessionCookie = "catalog_session";

    /// <summary>
    /// Settings (args --Key value, environment or appsettings): CatalogUser and CatalogPassword
    /// (required), StorageRoot (default catalog-storage in the temp folder), AdminPageBasePath and ReceiveFilePath
    /// (defaults as Program.cs configures the client), urls (default http://127.0.0.1:5080).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        if (string.IsNullOrEmpty(config["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }
        var user = config["CatalogUser"] ?? throw new InvalidOperationException("Set --CatalogUser and --CatalogPassword.");
        var password = config["CatalogPassword"] ?? throw new InvalidOperationException("Set --CatalogPassword.");
        var store = new CatalogStore(Path.GetFullPath(config["StorageRoot"] ?? Path.Combine(Path.GetTempPath(), "catalog-storage")));
        builder.Services.AddSingleton(store);
        var app = builder.Build();

        var admin = "/" + (config["AdminPageBasePath"] ?? "admin/pg_portal").Trim('/') + "/";
        var receive = "/" + (config["ReceiveFilePath"] ?? "ReceiveFile.abl").TrimStart('/');
        var sessions = new ConcurrentDictionary<string, string>();

        app.MapPost(admin + CatalogEndpoints.Login, async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            if (form[nameof(AdminLoginRequest.Login)] != user || form[nameof(AdminLoginRequest.Password)] != password)
            {
                return Results.Text("Login o password errati.", statusCode: 401);
            }
            var token = Guid.NewGuid().ToString("N");
            sessions[token] = user;
            http.Response.Cookies.Append(SessionCookie, token, new CookieOptions { HttpOnly = true, Path = "/" });
            return Results.Text($"Login ({form[nameof(AdminLoginRequest.Command)]}) riuscito: {user}");
        });

        var secured = app.MapGroup("").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Cookies.TryGetValue(SessionCookie, out var token) && sessions.ContainsKey(token)
                ? await next(context)
                : Results.Text("Sessione non valida: eseguire il login.", statusCode: 401));

        secured.MapPost(admin + CatalogEndpoints.Logout, (HttpContext http) =>
        {
            sessions.TryRemove(http.Request.Cookies[SessionCookie]!, out _);
            http.Response.Cookies.Delete(SessionCookie);
            return Results.Text("Logout eseguito.");
        });

        secured.MapPost(admin + CatalogEndpoints.SaveRace, async (HttpRequest request) =>
        {
            var fields = (await request.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString());
            var description = fields.GetValueOrDefault(nameof(RaceSaveRequest.Description));
            if (string.IsNullOrWhiteSpace(description)
                || !DateOnly.TryParseExact(fields.GetValueOrDefault(nameof(RaceSaveRequest.StartDate)), CatalogEndpoints.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                return Results.Text("Descrizione e data inizio obbligatorie.", statusCode: 400);
            }
            long.TryParse(fields.GetValueOrDefault(nameof(RaceSaveRequest.IdGara)), out var id);
            lock (store)
            {
                if (id > 0 && !store.Races.ContainsKey(id))
                {
                    return Results.Text($"Gara {id} inesistente.", statusCode: 404);
                }
                id = id > 0 ? id : store.Races.Keys.DefaultIfEmpty().Max() + 1;
                store.Races[id] = fields;
            }
            return Results.Content(
                $"<html><body><form><input type=\"hidden\" id=\"id_gara\" name=\"id_gara\" value=\"{id}\" />"
                + $"<p>Descrizione (id: {id}): {WebUtility.HtmlEncode(description)}</p></form></body></html>", "text/html");
        });

        secured.MapPost(admin + CatalogEndpoints.CreatePoints, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (store)
            {
                if (!long.TryParse(form[CatalogEndpoints.RaceId], out var raceId) || !store.Races.TryGetValue(raceId, out var race))
                {
                    return Results.Text("Gara inesistente.", statusCode: 404);
                }
                // A race's folders are the stored folders with files whose path holds its PathBase.
                var key = "/" + race.GetValueOrDefault(nameof(RaceSaveRequest.PathBase), "").Replace('\\', '/').Trim('/') + "/";
                var folders = !Directory.Exists(store.Root) ? [] : Directory
                    .EnumerateDirectories(store.Root, "*", SearchOption.AllDirectories)
                    .Where(d => Directory.EnumerateFiles(d).Any())
                    .Select(d => Path.GetRelativePath(store.Root, d).Replace('\\', '/'))
                    .Where(rel => key == "//" || ("/" + rel + "/").Contains(key))
                    .Where(rel => !store.Points.Any(p => p.RaceId == raceId && p.Folder == rel))
                    .ToList();
                foreach (var folder in folders)
                {
                    store.Points.Add(new PhotoPoint { Id = store.Points.Count + 1, RaceId = raceId, Folder = folder });
                }
                return Results.Text($"Punti creati: {folders.Count}; punti della gara {raceId}: {store.Points.Count(p => p.RaceId == raceId)}");
            }
        });

        secured.MapGet(admin + CatalogEndpoints.RaceDetail, (HttpRequest request) =>
        {
            lock (store)
            {
                if (!long.TryParse(request.Query[CatalogEndpoints.RaceId], out var raceId) || !store.Races.TryGetValue(raceId, out var race))
                {
                    return Results.Text("Gara inesistente.", statusCode: 404);
                }
                var rows = string.Concat(store.Points.Where(p => p.RaceId == raceId).Select(p =>
                    $"<tr><td>{WebUtility.HtmlEncode(p.Folder)}</td><td>{p.IndexedPhotos?.ToString() ?? "-"}</td>"
                    + $"<td><a href=\"#\" onclick=\"indexFoto({p.Id}); return false;\">Indicizza</a></td></tr>"));
                return Results.Content(
                    $"<html><body><h1>Descrizione (id: {raceId}): {WebUtility.HtmlEncode(race[nameof(RaceSaveRequest.Description)])}</h1>"
                    + $"<table>{rows}</table></body></html>", "text/html");
            }
        });

        secured.MapPost(admin + CatalogEndpoints.IndexPoint, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (store)
            {
                var point = store.Points.FirstOrDefault(p => long.TryParse(form[CatalogEndpoints.PointId], out var id) && p.Id == id);
                if (point is null)
                {
                    return Results.Text("Punto foto inesistente.", statusCode: 404);
                }
                point.IndexedPhotos = Directory.EnumerateFiles(Path.Combine(store.Root, point.Folder)).Count();
                return Results.Text($"Punto {point.Id} indicizzato: {point.IndexedPhotos} foto");
            }
        });

        secured.MapPost(receive, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files[CatalogEndpoints.ReceiveFileField];
            var name = Path.GetFileName(form[nameof(ReceiveFileUploadRequest.FileName)].ToString());
            var destination = form[nameof(ReceiveFileUploadRequest.DestinationPath)].ToString().Replace('\\', '/').TrimStart('/');
            var folder = Path.GetFullPath(Path.Combine(store.Root, destination));
            if (file is null || name.Length == 0 || !(folder + Path.DirectorySeparatorChar).StartsWith(store.Root + Path.DirectorySeparatorChar))
            {
                return Results.Text("File, nome e cartella di destinazione (dentro l'archivio) obbligatori.", statusCode: 400);
            }
            var target = Path.Combine(folder, name);
            bool.TryParse(form[nameof(ReceiveFileUploadRequest.OverwriteRemoteFile)], out var overwrite);
            if (File.Exists(target) && !overwrite)
            {
                return Results.Text($"{destination}{name} esiste gia.", statusCode: 409);
            }
            Directory.CreateDirectory(folder);
            await using (var output = File.Create(target))
            {
                await file.CopyToAsync(output);
            }
            return Results.Text($"Ricevuto {destination}{name}: {file.Length} byte");
        });

        return app;
    }
}

/// <summary>What the stand-in holds: races as their saved form fields, photo points, files under Root.</summary>
public sealed class CatalogStore(string root)
{
    public string Root { get; } = root;
    public Dictionary<long, Dictionary<string, string>> Races { get; } = [];
    public List<PhotoPoint> Points { get; } = [];
}

public sealed class PhotoPoint
{
    public long Id { get; init; }
    public long RaceId { get; init; }
    public required string Folder { get; init; }
    public int? IndexedPhotos { get; set; }
}
