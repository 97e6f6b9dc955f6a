/*
 * Runs the catalog server in-process on a loopback port chosen by the OS, builds the communication
 * client from the same registration the application uses, and drives the Race Upload tab's two
 * jobs against it. InitializeAsync must run before any test: it starts the server, puts its bound
 * URL into the client options and sets up both temp folders. DisposeAsync removes those folders
 * after stopping the client container and the server. Tests call the tab's private parsers through
 * reflection and check the results in the server's CatalogStore. The retry test alone swaps in a
 * scripted HttpMessageHandler, so none of its requests reach the server.
 */
using System.Net;
using System.Reflection;
using Catalog.Communication;
using Catalog.Communication.Abstractions;
using Catalog.Communication.DependencyInjection;
using Catalog.Communication.Models;
using Catalog.Server;
using ImageCatalog_2.AvaloniaViews;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace ImageCatalog.Tests;

/// <summary>
/// The Race Upload tab's two jobs through the client as Program registers it, against the catalog
/// stand-in (stubs/CatalogServer) on a free 127.0.0.1 port.
/// </summary>
public sealed class CatalogClientTests : IAsyncLifetime
{
    /// <summary>
    /// _storage is the server's StorageRoot, where uploads land, and _destination plays the local
    /// folder of processed images; xUnit builds one instance per test, so each test gets fresh
    /// folders.
    /// </summary>
    private readonly string _storage = Directory.CreateTempSubdirectory("catalog-storage").FullName;
    private readonly string _destination = Directory.CreateTempSubdirectory("processed").FullName;
    private WebApplication _server = null!;
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port; the server's Urls reports the real port only after
        // StartAsync, which is why the client options are built after the await.
        _server = CatalogServerApp.Create(["--urls", "http://127.0.0.1:0", "--CatalogUser", "fotografo", "--CatalogPassword", "segreta", "--StorageRoot", _storage]);
        await _server.StartAsync();
        // The options Program.ConfigureServices gives, with BaseUri at the stand-in.
        _services = new ServiceCollection().AddLogging().AddCatalogCommunication(options =>
        {
            // BaseUri gets a trailing slash so that the relative paths below resolve beneath it.
            options.BaseUri = new Uri(_server.Urls.First() + "/");
            options.AdminPageBasePath = "admin/pg_portal";
            options.ReceiveFilePath = "ReceiveFile.abl";
            options.RequestTimeout = TimeSpan.FromSeconds(30);
            options.RetryCount = 2;
            options.RetryBaseDelay = TimeSpan.FromMilliseconds(250);
        }).BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // The client container goes first, then the server; the folders are deleted last because
        // the server writes into _storage.
        await _services.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_storage, true);
        Directory.Delete(_destination, true);
    }

    /// <summary>
    /// Reads the server's own store, so assertions see what the server kept rather than what its
    /// HTML reported.
    /// </summary>
    private CatalogStore Store => _server.Services.GetRequiredService<CatalogStore>();

    /// <summary>
    /// Every call site disposes what it gets with using; the tests rely on a login made through one
    /// client still holding for clients taken later from the same provider.
    /// </summary>
    private IRaceUploadCommunicationClient Client() => _services.GetRequiredService<IRaceUploadCommunicationClient>();

    /// <summary>The tab's private static parsers and remote path builder, called as the tab calls them.</summary>
    private static T Tab<T>(string method, params object[] args)
        => (T)typeof(RaceUploadTabView).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    /// <summary>
    /// Logs in as the test user and returns the raw response, so a refusal arrives as a status code
    /// and body instead of an exception.
    /// </summary>
    private async Task<RawEndpointResponse> LoginAsync(string password)
    {
        using var client = Client();
        return await client.LoginAdminAsync(new AdminLoginRequest { Login = "fotografo", Password = password });
    }

    /// <summary>
    /// Runs the create-race job and then the upload job, ending with files on the server's disk and
    /// an indexed photo count for each folder.
    /// </summary>
    [Fact]
    public async Task CreateRaceThenUploadProcessed_StoresRaceFilesAndIndexedPoints()
    {
        // "Crea gara": login, save, id read back from the HTML, points.
        Assert.Equal(HttpStatusCode.OK, (await LoginAsync("segreta")).StatusCode);
        long raceId;
        using (var client = Client())
        {
            var saved = await client.SaveRaceAsync(new RaceSaveRequest
            {
                Description = "Maratona d Autunno 2026", StartDate = new DateOnly(2026, 10, 4), EndDate = new DateOnly(2026, 10, 4),
                TipoGaraId = 3, TipoIndicizzazione = 1, PathBase = "2026/maratona/", Localita = "Pavia"
            });
            // ExtractRaceId pulls the new id out of the HTML returned by the save; the points call
            // and the later indexing both need that id.
            raceId = Tab<long>("ExtractRaceId", saved.Body);
            Assert.Equal(HttpStatusCode.OK, (await client.CreateRacePointsAsync(raceId)).StatusCode);
        }
        var race = Store.Races[raceId];
        // The server keeps the start date in year-month-day form and the race type id as text.
        Assert.Equal(("Maratona d Autunno 2026", "2026-10-04", "3"), (race["Description"], race["StartDate"], race["TipoGaraId"]));

        // Upload: every processed image into remote base + race path + its subfolder, then points and indexing.
        Directory.CreateDirectory(Path.Combine(_destination, "arrivo"));
        File.WriteAllBytes(Path.Combine(_destination, "p1.jpg"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(_destination, "arrivo", "p2.jpg"), [4, 5]);
        File.WriteAllBytes(Path.Combine(_destination, "arrivo", "p3.jpg"), [6]);
        // The upload job starts with its own login before any file is sent.
        await LoginAsync("segreta");
        List<long> pointIds;
        using (var client = Client())
        {
            foreach (var file in Directory.EnumerateFiles(_destination, "*.*", SearchOption.AllDirectories))
            {
                // For p1.jpg the relative path has no folder, so relativeDir is empty; for
                // arrivo/p2.jpg it is arrivo, which CombineRemotePath appends under the remote
                // base and the race path.
                var relativeDir = Path.GetDirectoryName(Path.GetRelativePath(_destination, file)) ?? string.Empty;
                // Each stream is closed at the end of its iteration, after the upload has read it.
                await using var stream = File.OpenRead(file);
                var sent = await client.UploadFileToReceiverAsync(new ReceiveFileUploadRequest
                {
                    FileName = Path.GetFileName(file), FileStream = stream, OverwriteRemoteFile = true,
                    DestinationPath = Tab<string>("CombineRemotePath", "/foto-ridotte/", "2026/maratona/", relativeDir)
                });
                Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
            }
            // Points are created again after the uploads, and their ids come back only through the
            // race detail HTML; indexing then runs point by point.
            await client.CreateRacePointsAsync(raceId);
            pointIds = Tab<List<long>>("ExtractPointIds", (await client.GetRaceDetailAsync(raceId)).Body);
            foreach (var pointId in pointIds)
            {
                await client.IndexRacePointAsync(pointId);
            }
        }

        var remote = Path.Combine(_storage, "foto-ridotte", "2026", "maratona");
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(remote, "p1.jpg")));
        Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(remote, "arrivo", "p2.jpg")));
        // Two points, one per folder: IndexedPhotos is 1 for the root folder's single image and 2
        // for the arrivo pair.
        Assert.Equal(2, pointIds.Count);
        Assert.Equal(
            new Dictionary<string, int?> { ["foto-ridotte/2026/maratona"] = 1, ["foto-ridotte/2026/maratona/arrivo"] = 2 },
            Store.Points.Where(p => pointIds.Contains(p.Id)).ToDictionary(p => p.Folder, p => p.IndexedPhotos));
    }

    /// <summary>
    /// A wrong password comes back as 401 data rather than an exception, and the save that follows
    /// is refused too, so nothing reaches the store.
    /// </summary>
    [Fact]
    public async Task WrongPassword_IsRefusedAsData_AndLaterCallsAreRefusedToo()
    {
        var login = await LoginAsync("sbagliata");
        using var client = Client();
        var saved = await client.SaveRaceAsync(new RaceSaveRequest { Description = "Gara", StartDate = new DateOnly(2026, 1, 1), TipoGaraId = 1 });

        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
        Assert.Contains("errati", login.Body);
        Assert.Equal(HttpStatusCode.Unauthorized, saved.StatusCode);
        // ExtractRaceId yields 0 when the body carries no race id.
        Assert.Equal(0L, Tab<long>("ExtractRaceId", saved.Body));
        Assert.Empty(Store.Races);
    }

    /// <summary>
    /// Checks that the upload retries 503 answers, sends the whole file again on each attempt, and
    /// leaves the caller's stream open.
    /// </summary>
    [Fact]
    public async Task TransientFailures_AreRetriedWithTheSameBytes_AndTheCallersStreamStaysOpen()
    {
        var bodies = new List<string>();
        var handler = new Scripted(async request =>
        {
            bodies.Add(await request.Content!.ReadAsStringAsync());
            // Attempts 1 and 2 get 503 and attempt 3 gets 200, so the test passes only if the
            // default RetryCount allows at least two retries.
            return new HttpResponseMessage(bodies.Count < 3 ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.OK);
        });
        // Only BaseUri and a 1 ms base delay are set, which keeps the retry waits short; the
        // scripted handler answers every request, so the server is never contacted.
        var options = Options.Create(new CatalogCommunicationOptions { BaseUri = new Uri(_server.Urls.First()), RetryBaseDelay = TimeSpan.FromMilliseconds(1) });
        using var stream = new MemoryStream("contenuto-foto"u8.ToArray());
        using var client = new RaceUploadCommunicationClient(new HttpClient(handler), options, NullLogger<RaceUploadCommunicationClient>.Instance);

        var response = await client.UploadFileToReceiverAsync(new ReceiveFileUploadRequest { FileName = "a.jpg", FileStream = stream, DestinationPath = "x/" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(3, bodies.Count);
        Assert.All(bodies, body => Assert.Contains("contenuto-foto", body));
        // CanRead is still true only if the client did not dispose the stream it was given.
        Assert.True(stream.CanRead);
    }

    /// <summary>
    /// Hands every request to the supplied function, which records it and decides the response.
    /// </summary>
    private sealed class Scripted(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => answer(request);
    }
}
