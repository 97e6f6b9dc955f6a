/*
 * Exercises the face encoder, the matcher and the SSH upload through DataModel commands and the
 * command-line runner, using the FaceTools build output. Each test instance creates its own temp
 * root holding a race folder of three synthetic greyscale images, one of them in a subfolder.
 * BuildModel points the model's destination, tool and output paths there. The commands run in the
 * background, so tests poll CanExecute or a running flag through WaitUntil before asserting. The
 * CSV test calls the static parser directly, with no tool run.
 */
using ImageCatalog_2;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ImageCatalog.Tests;

/// <summary>
/// The Face AI jobs run against stubs/FaceTools (built through the test project's reference to it).
/// </summary>
public class FaceAiTests
{
    /// <summary>
    /// Swaps the test project's segment of the base directory for the FaceTools one, so the tools
    /// are found in the matching build output folder.
    /// </summary>
    private static readonly string FaceTools = AppContext.BaseDirectory.Replace(
        Path.Combine("tests", "ImageCatalog.Tests"), Path.Combine("stubs", "FaceTools"));

    private readonly string _root = Directory.CreateTempSubdirectory("face-ai").FullName;

    /// <summary>
    /// The space in this folder name appears as an underscore in the encoder's output file names,
    /// as the file patterns below expect.
    /// </summary>
    private string Race => Path.Combine(_root, "Gara 10K");

    private string Output => Path.Combine(_root, "out");

    public FaceAiTests()
    {
        // IMG_001 is a horizontal ramp, IMG_002 in sub is a 10 px black and white checkerboard,
        // and IMG_003 is flat mid grey; the tests expect a face count of 1 for the first and 0 for
        // the last.
        Directory.CreateDirectory(Path.Combine(Race, "sub"));
        SaveImage(Path.Combine(Race, "IMG_001.jpg"), (x, y) => x * 2);
        SaveImage(Path.Combine(Race, "sub", "IMG_002.png"), (x, y) => (x / 10 + y / 10) % 2 * 255);
        SaveImage(Path.Combine(Race, "IMG_003.png"), (x, y) => 128);
    }

    /// <summary>
    /// Writes a size by size L8 image whose pixel at (x, y) is grey(x, y) cast to a byte, and the
    /// extension picks the format; for the checkerboard, (15, 3) gives (1 + 0) % 2 * 255 = 255.
    /// </summary>
    private static void SaveImage(string path, Func<int, int, int> grey, int size = 120)
    {
        using var image = new Image<L8>(size, size);
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                image[x, y] = new L8((byte)grey(x, y));
        image.Save(path);
    }

    private IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        // The application's registrations come first; the ParametriSetup added after them is the
        // one resolved for a single instance, so preferences are written under _root.
        Program.ConfigureServices(services);
        // The user's preferences (SSH fields) go to the test's folder.
        services.AddSingleton(new ParametriSetup(Path.Combine(_root, "userprefs.xml"), null));
        return services.BuildServiceProvider();
    }

    private DataModel BuildModel()
    {
        var model = BuildServices().GetRequiredService<DataModel>();
        model.DestinationPath = Race;
        model.FaceExecutablePath = FaceTools;
        model.FaceOutputFolderPath = Output;
        // Recursive mode makes the encoder include IMG_002 in sub, which the matcher test needs.
        model.FaceRecursive = true;
        return model;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds, then asserts, so a stuck command
        // fails the test instead of hanging it.
        for (var i = 0; i < 300 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>
    /// Runs the matcher as its Start button does, until the button is enabled again.
    /// </summary>
    private static async Task RunMatcher(DataModel model, string image)
    {
        model.FaceMatcherSelectedImagePath = image;
        model.StartFaceMatcherCommand.Execute(null);
        // Relies on the command being disabled while the run lasts and enabled again when it ends.
        await WaitUntil(() => model.StartFaceMatcherCommand.CanExecute(null));
    }

    /// <summary>
    /// The face-ai operation takes the destination, tool and output paths from a settings file; no
    /// recursion key is saved, and the test expects the image in sub to be left out of the log.
    /// </summary>
    [Fact]
    public async Task CommandLine_FaceAi_RunsTheEncoderOnTheDestination()
    {
        var settings = Path.Combine(_root, "settings.xml");
        var store = new ParametriSetup(settings);
        store.AggiornaParametro("DirDestinazione", Race);
        store.AggiornaParametro("AI_FaceExecutablePath", FaceTools);
        store.AggiornaParametro("AI_FaceOutputFolderPath", Output);
        store.SalvaParametriSetup();

        Assert.Equal(0, await CommandLineOperationRunner.RunAsync(BuildServices(), ["--config", settings, "--operation", "face-ai"]));

        // Exactly one encodings file, named with a timestamp and the race folder, with a single
        // line in it.
        var encodings = Assert.Single(Directory.GetFiles(Output, "face_encodings_*_Gara_10K.pkl"));
        Assert.Single(File.ReadAllLines(encodings));
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(Output, "encoder_log_*_Gara_10K.txt")));
        Assert.Contains("IMG_001.jpg: 1 volto", log);
        Assert.Contains("IMG_003.png: 0 faces", log);
        Assert.DoesNotContain("IMG_002", log);
    }

    [Fact]
    public async Task Matcher_FillsRowsWithResolvedPathsAndScores_OrSaysNoFace()
    {
        var model = BuildModel();
        // Encodes the race first, because the matcher searches the encodings file this run writes.
        model.StartFaceEncoderCommand.Execute(null);
        await WaitUntil(() => model.StartFaceEncoderCommand.CanExecute(null));
        Assert.Equal("Face encoder completato.", model.FaceStatusMessage);

        var query = Path.Combine(_root, "query.png");
        // A 200 px checkerboard with squares of about 16.7 px: for example (20, 0) gives (240 /
        // 200 + 0) % 2 * 250 = 250. The test expects it to match IMG_002 alone.
        SaveImage(query, (x, y) => (x * 12 / 200 + y * 12 / 200) % 2 * 250, 200);
        await RunMatcher(model, query);

        Assert.Equal("Face matcher completato: 1 match.", model.FaceMatcherStatusMessage);
        var row = Assert.Single(model.FaceMatcherResults);
        Assert.Equal("IMG_002.png", row.PhotoId);
        // The row carries the full path in sub, resolved from the bare photo id.
        Assert.Equal(Path.Combine(Race, "sub", "IMG_002.png"), row.ResolvedImagePath);
        Assert.InRange(row.Score!.Value, 80, 100);

        // The flat image has no face, which empties the result list and sets the no-face message.
        await RunMatcher(model, Path.Combine(Race, "IMG_003.png"));
        Assert.Equal("Face matcher completato: nessun volto rilevato nell'immagine di ricerca.", model.FaceMatcherStatusMessage);
        Assert.Empty(model.FaceMatcherResults);
    }

    [Fact]
    public async Task MatcherStop_EndsTheRun_AndLeavesStartEnabled()
    {
        var model = BuildModel();
        // An empty encodings file with a timestamped name gives the matcher something to read
        // without running the encoder.
        var encodings = Path.Combine(Output, "face_encodings_20260101_000000_Gara_10K.pkl");
        Directory.CreateDirectory(Output);
        File.WriteAllText(encodings, "");
        // A named pipe with no writer keeps the stand-in waiting on the query image.
        var pipe = Path.Combine(_root, "query.png");
        // mkfifo needs a Unix host; opening the pipe for reading blocks until a writer appears, so
        // the run stays alive until it is stopped.
        System.Diagnostics.Process.Start("mkfifo", pipe).WaitForExit();

        model.FaceMatcherSelectedImagePath = pipe;
        model.StartFaceMatcherCommand.Execute(null);
        await WaitUntil(() => model.IsFaceMatcherRunning);
        // Stop is sent only after the model reports the run as started.
        model.StopFaceMatcherCommand.Execute(null);

        await WaitUntil(() => model.StartFaceMatcherCommand.CanExecute(null));
        Assert.False(model.IsFaceMatcherRunning);
        // The output must not say that no process was found, which shows the stop reached the
        // running process.
        Assert.DoesNotContain("No process", model.FaceMatcherCommandOutput);
    }

    [Fact]
    public async Task UploadDryRun_ShowsOneScpPerRemoteFolder()
    {
        var model = BuildModel();
        Directory.CreateDirectory(Output);
        var encodings = Path.Combine(Output, "face_encodings_20260101_000000_Gara_10K.pkl");
        File.WriteAllText(encodings, "");
        model.FaceSshUsername = "fotografo";
        model.FaceSshAddress = "127.0.0.1";
        model.FaceSshPort = "2222";
        // PathA ends with a slash and PathB does not; both have to join the upload path with
        // exactly one slash.
        model.FaceSshPathA = "/srv/a/";
        model.FaceSshPathB = "/srv/b";
        model.FaceUploadPath = "2026/03.Gara 10K/giorno1";
        model.FaceUploadDryRun = true;
        var shown = new TaskCompletionSource<string>();
        // The message text is the tuple's second item, and TrySetResult ignores any later message.
        model.ShowMessageRequested += (_, message) => shown.TrySetResult(message.Item2);

        model.UploadFaceEncoderOutputCommand.Execute(null);

        // One scp per remote folder, joined by "; ", with both paths in single quotes because the
        // upload path contains a space.
        Assert.Equal(
            $"scp -P 2222 '{encodings}' 'fotografo@127.0.0.1:/srv/a/2026/03.Gara 10K/giorno1/face_encodings_20260101_000000_Gara_10K.pkl'; "
            + $"scp -P 2222 '{encodings}' 'fotografo@127.0.0.1:/srv/b/2026/03.Gara 10K/giorno1/face_encodings_20260101_000000_Gara_10K.pkl'",
            await shown.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Upload_CopiesTheEncodingsToBothFoldersOverSsh()
    {
        // Needs pwsh on PATH, an SSH server on 127.0.0.1:22 and this user's key authorised for
        // FACE_SSH_USER (.ci/run sets them up); without FACE_SSH_USER there is nothing to run.
        var user = Environment.GetEnvironmentVariable("FACE_SSH_USER");
        // Without the variable the test returns at once and counts as passed.
        if (string.IsNullOrEmpty(user)) return;
        var model = BuildModel();
        Directory.CreateDirectory(Output);
        var encodings = Path.Combine(Output, "face_encodings_20260101_000000_Gara_10K.pkl");
        File.WriteAllText(encodings, "encodings");
        var remote = (string folder) => Path.Combine(_root, folder, "2026", "03.Gara 10K", "giorno1");
        Directory.CreateDirectory(remote("a"));
        Directory.CreateDirectory(remote("b"));
        // Opens the temp tree to every user, because the SSH login may be another account that has
        // to write into it.
        System.Diagnostics.Process.Start("chmod", ["-R", "a+rwx", _root]).WaitForExit();
        model.FaceSshUsername = user;
        model.FaceSshAddress = "127.0.0.1";
        model.FaceSshPort = "22";
        // Both remote folders are local paths under _root, reached over SSH on the loopback
        // address.
        model.FaceSshPathA = Path.Combine(_root, "a");
        model.FaceSshPathB = Path.Combine(_root, "b");
        model.FaceUploadPath = "2026/03.Gara 10K/giorno1";
        model.FaceUploadDryRun = false;

        model.UploadFaceEncoderOutputCommand.Execute(null);
        await WaitUntil(() => model.UploadFaceEncoderOutputCommand.CanExecute(null));

        Assert.Equal("Upload completato.", model.FaceStatusMessage);
        Assert.Equal("encodings", File.ReadAllText(Path.Combine(remote("a"), Path.GetFileName(encodings))));
        Assert.Equal("encodings", File.ReadAllText(Path.Combine(remote("b"), Path.GetFileName(encodings))));
    }

    [Fact]
    public async Task MatcherCsv_WithOrWithoutHeader_TakesScoreFromCellOrLog()
    {
        var csv = Path.Combine(_root, "result.csv");
        var log = Path.Combine(_root, "matcher_log.txt");
        // Two log lines name IMG_9 in different folders, one written with a comma decimal; the
        // parser reads only scores from them.
        File.WriteAllText(log, "x Match trovato in C:/Gara/IMG_9.JPG - [Somiglianza: 71,5%] distanza 0.3\n"
            + "x Match trovato in /gara/img_9.jpg - [Somiglianza: 88%] distanza 0.1\n");

        // The quoted file name contains a comma and must stay one field; with a header row, the
        // score comes from the similarity_percent column.
        File.WriteAllText(csv, "file,similarity_percent,distance\n\"/gara/a,b.jpg\",93.5,0.07\n");
        var withHeader = Assert.Single(await DataModel.ParseFaceMatcherCsvAsync(csv, log));
        Assert.Equal(("a,b.jpg", 93.5), (withHeader.PhotoId, withHeader.Score));
        Assert.Contains("similarity_percent: 93.5", withHeader.DebugSummary);

        // Without a header, IMG_9 has no score cell and takes 88 from the log line whose path
        // differs only in case, not 71.5 from the other folder. IMG_8 has a non-numeric cell and
        // no log line, so its score is null.
        File.WriteAllText(csv, "/gara/IMG_9.JPG\n/gara/IMG_8.JPG,n/d\n");
        var rows = await DataModel.ParseFaceMatcherCsvAsync(csv, log);
        Assert.Equal([("IMG_9.JPG", (double?)88), ("IMG_8.JPG", null)], rows.Select(r => (r.PhotoId, r.Score)));
    }
}
