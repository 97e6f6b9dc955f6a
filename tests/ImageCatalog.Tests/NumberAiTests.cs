/*
 * Tests the bib-number OCR operation end to end. MakePhoto draws JPEGs with light patches carrying
 * digits. The command-line runner then scans the folder named in a saved settings file and writes
 * a CSV of file names and numbers, whose rows the tests check. Other tests call the CSV writer
 * directly, drive the DataModel's start command with an overwrite prompt that answers no, and
 * check that the CSV name follows the destination folder. Each test builds its paths under its own
 * _root folder.
 */
using ImageCatalog_2;
using ImageCatalog_2.Models;
using ImageCatalog_2.Services;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace ImageCatalog.Tests;

public class NumberAiTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh temp folder and names
    /// like Gara or settings.xml never collide across tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("number-ai").FullName;

    /// <summary>
    /// A JPEG of a dark textured background with, per (number, left, top), a light bib carrying the
    /// number in black DejaVu Sans, digits digitHeight px high.
    /// </summary>
    private static void MakePhoto(string path, int width, int height, int digitHeight, params (string Number, int Left, int Top)[] bibs)
    {
        // The fixed seed makes the noise, and so every generated photo, the same on every run.
        var random = new Random(1);
        using var image = new Image<Rgb24>(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // The ripple adds -30 to 30 around 50, and the noise adds 0 to 39, so v runs from
                // 20 to 119. Blue is v-20 (0 to 99) and red is v+10 (30 to 129), so every channel
                // stays within a byte.
                int v = 50 + (int)(30 * Math.Sin(x / 37.0) * Math.Cos(y / 53.0)) + random.Next(40);
                image[x, y] = new Rgb24((byte)(v + 10), (byte)v, (byte)(v - 20));
            }
        // The font is scaled so its digits come out about digitHeight px tall. For 100 the em size
        // is 100/0.73, about 137 px.
        var font = SystemFonts.CreateFont("DejaVu Sans", digitHeight / 0.73f);
        foreach (var (number, left, top) in bibs)
        {
            // The bib is sized from the measured ink box. ink.X and ink.Y are the ink's offset
            // from the drawing origin.
            var ink = TextMeasurer.MeasureBounds(number, new TextOptions(font));
            // The bib is the ink box plus digitHeight in width and height, which leaves half a
            // digit of margin on each side. The caller must keep the whole bib inside the image.
            for (int y = top; y < top + ink.Height + digitHeight; y++)
                for (int x = left; x < left + ink.Width + digitHeight; x++)
                    image[x, y] = new Rgb24(245, 245, 240);
            // The origin moves by half a digit (integer division) minus the ink offset, so the ink
            // starts exactly at the margin inside the bib.
            image.Mutate(c => c.DrawText(number, font, Color.Black, new PointF(left + digitHeight / 2 - ink.X, top + digitHeight / 2 - ink.Y)));
        }
        image.SaveAsJpeg(path);
    }

    [Fact]
    public async Task CommandLine_NumberAi_WritesTheNumbersInThePhotos()
    {
        var models = Path.Combine(_root, "models");
        // Fills the folder that is later passed as --models.
        DarknetModelMaker.Program.Write(models);
        var race = Path.Combine(_root, "Gara");
        // The sub folder shows that the scan reaches subdirectories. The CSV still names only the
        // file, two.jpg.
        Directory.CreateDirectory(Path.Combine(race, "sub"));
        MakePhoto(Path.Combine(race, "one.jpg"), 1200, 800, 100, ("123", 420, 300));
        MakePhoto(Path.Combine(race, "sub", "two.jpg"), 1600, 1000, 100, ("58", 200, 350), ("904", 950, 420));
        // This photo has no bib and must produce no row.
        MakePhoto(Path.Combine(race, "none.jpg"), 1200, 800, 100);
        // The first run's row count of 3 shows that tn_ files are left out unless
        // --include-thumbnails is given.
        MakePhoto(Path.Combine(race, "tn_one.jpg"), 300, 200, 40, ("7", 110, 60));
        var settings = Path.Combine(_root, "settings.xml");
        // The run takes its folder from the DirDestinazione setting in this config file, so the
        // setting is saved before the run.
        var store = new ImageCatalog.ParametriSetup(settings);
        store.AggiornaParametro("DirDestinazione", race);
        store.SalvaParametriSetup();
        var csv = Path.Combine(_root, "numeri.csv");

        Assert.Equal(0, await CommandLineOperationRunner.RunAsync(TestApp.Services,
            ["--config", settings, "--operation", "number-ai", "--models", models, "--csv", csv]));
        // Rows end with a lone \r, as the exact text in Csv_QuotesAMultiNumberResult shows, so
        // splitting on \r yields whole rows.
        var rows = File.ReadAllText(csv).Split('\r', StringSplitOptions.RemoveEmptyEntries);
        // Several numbers in a photo come in the engine's order.
        Assert.Equal(3, rows.Length);
        Assert.Equal("filename,text", rows[0]);
        Assert.Contains("one.jpg,123", rows);
        // Two numbers in one file become a single quoted field with a comma inside.
        Assert.Contains(rows, row => row is "two.jpg,\"58,904\"" or "two.jpg,\"904,58\"");

        // A second run into the same CSV, now including thumbnails. The 40 px digit on the 300×200
        // photo must still read as 7.
        Assert.Equal(0, await CommandLineOperationRunner.RunAsync(TestApp.Services,
            ["--config", settings, "--operation", "number-ai", "--models", models, "--csv", csv, "--include-thumbnails"]));
        Assert.Contains("tn_one.jpg,7", File.ReadAllText(csv).Split('\r'));
    }

    [Fact]
    public async Task CommandLine_NumberAi_Fails_WhenTheModelsFolderLacksTheModels()
    {
        var race = Path.Combine(_root, "Gara");
        Directory.CreateDirectory(race);
        // More photos than the workers' queue holds, so the run waits on workers that never start.
        for (int i = 0; i < 20; i++)
            File.WriteAllBytes(Path.Combine(race, $"{i}.jpg"), []);
        var models = Directory.CreateDirectory(Path.Combine(_root, "models")).FullName;
        var settings = Path.Combine(_root, "settings.xml");
        var store = new ImageCatalog.ParametriSetup(settings);
        store.AggiornaParametro("DirDestinazione", race);
        store.SalvaParametriSetup();

        var run = CommandLineOperationRunner.RunAsync(TestApp.Services,
            ["--config", settings, "--operation", "number-ai", "--models", models, "--csv", Path.Combine(_root, "numeri.csv")]);
        // The 60 s limit turns a hang into a failed test instead of a stalled suite. Exit code 1
        // is the error result.
        Assert.Equal(1, await run.WaitAsync(TimeSpan.FromSeconds(60)));
    }

    [Fact]
    public void Csv_QuotesAMultiNumberResult_AndSkipsBlankOnes()
    {
        var csv = Path.Combine(_root, "out", "numbers.csv");
        // The expected text shows that the writer keeps only the file name, quotes a text holding
        // a comma, drops a whitespace-only text and ends every row with \r.
        AiExtractionService.WriteCsvOutput(csv,
        [
            new AiResultItem { Path = "/gara/sub/IMG_1.jpg", Text = "123,45" },
            new AiResultItem { Path = "/gara/IMG_2.jpg", Text = " " },
            new AiResultItem { Path = "/gara/IMG_3.jpg", Text = "7" },
        ]);

        Assert.Equal("filename,text\rIMG_1.jpg,\"123,45\"\rIMG_3.jpg,7\r", File.ReadAllText(csv));
    }

    [Fact]
    public async Task OverwriteConfirmation_No_StopsTheRunAndKeepsTheCsv()
    {
        var model = TestApp.Services.GetRequiredService<DataModel>();
        model.DestinationPath = _root;
        var csv = Path.Combine(_root, "numbers.csv");
        File.WriteAllText(csv, "old");
        model.CsvOutputPath = csv;
        string? asked = null;
        // The prompt answers no and records the message it was shown.
        model.ConfirmAiCsvOverwriteAsync = (_, message) => { asked = message; return Task.FromResult(false); };

        // The run goes on asynchronously. The loop polls for up to 100 × 50 ms = 5 s until the
        // command can execute again, which marks the run as over.
        model.StartAiCommand.Execute(null);
        for (var i = 0; i < 100 && !model.StartAiCommand.CanExecute(null); i++)
            await Task.Delay(50);

        Assert.Contains(csv, asked);
        Assert.Equal("OCR annullato.", model.NumberAiStatsSummary);
        Assert.Equal("old", File.ReadAllText(csv));
    }

    [Fact]
    public void CsvName_FollowsTheDestinationFolder()
    {
        var model = TestApp.Services.GetRequiredService<DataModel>();
        model.CsvOutputPath = Path.Combine(_root, "old.csv");
        // With a trailing separator, the CSV name still comes from the last folder name, Gara 10K.
        // The CSV stays in the folder of the previous CsvOutputPath.
        model.DestinationPath = Path.Combine("/data", "Gara 10K") + Path.DirectorySeparatorChar;
        Assert.Equal(Path.Combine(_root, "Gara 10K.csv"), model.CsvOutputPath);
    }
}
