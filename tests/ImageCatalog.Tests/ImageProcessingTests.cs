/*
 * Checks the image pipeline both end to end and piece by piece: the command-line image-processing
 * operation, DataModel's process and stop commands, the folder numbering helper, the file list
 * builder, and ImageCreatorImageSharp on single photos. Test photos are flat grey JPEGs carrying
 * an EXIF capture time and an optional orientation. Most checks read the output back and count
 * pixels that moved away from that grey, so captions, logos and margins are found by where ink
 * appears. Settings reach the pipeline in one of two ways. Either a DataModel is saved to an XML
 * file for the runner, or a PicSettings is built directly or mapped from the model.
 */
using System.ComponentModel;
using AutoMapper;
using DalveRio;
using ImageCatalog_2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;

namespace ImageCatalog.Tests;

public class ImageProcessingTests
{
    /// <summary>
    /// The fill of every test photo; ChangedPixels and the logo checks measure against it.
    /// </summary>
    private static readonly Rgba32 Grey = new(60, 60, 60);

    /// <summary>
    /// Creates the folder, fills a width by height image with Grey and stamps DateTimeOriginal,
    /// plus Orientation when one is given; JPEG saving is lossy, which is why comparisons go
    /// through Near.
    /// </summary>
    private static void Photo(string path, int width, int height, ushort? orientation = null, string taken = "2024:05:01 09:15:30")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var image = new Image<Rgba32>(width, height, Grey);
        image.Metadata.ExifProfile = new ExifProfile();
        image.Metadata.ExifProfile.SetValue(ExifTag.DateTimeOriginal, taken);
        if (orientation.HasValue)
            image.Metadata.ExifProfile.SetValue(ExifTag.Orientation, orientation.Value);
        image.SaveAsJpeg(path);
    }

    /// <summary>
    /// A 40x20 logo: magenta ground (the transparent colour) round a 20x10 blue block.
    /// </summary>
    private static string Logo(string folder)
    {
        // Blue covers x 10 to 29 and y 5 to 14, so the block's centre lies 20 px right and 10 px
        // down from the logo's top left corner.
        using var logo = new Image<Rgba32>(40, 20, new Rgba32(255, 0, 255));
        for (int y = 5; y < 15; y++)
            for (int x = 10; x < 30; x++)
                logo[x, y] = new Rgba32(0, 0, 255);
        var path = Path.Combine(folder, "logo.png");
        logo.SaveAsPng(path);
        return path;
    }

    /// <summary>
    /// Adds the absolute R, G and B differences and accepts any sum under 100, which tolerates JPEG
    /// noise; for example (70, 55, 60) against Grey differs by 15.
    /// </summary>
    private static bool Near(Rgba32 pixel, Rgba32 colour) =>
        Math.Abs(pixel.R - colour.R) + Math.Abs(pixel.G - colour.G) + Math.Abs(pixel.B - colour.B) < 100;

    /// <summary>
    /// Counts pixels that are not near Grey across full rows, from top up to but not including
    /// bottom.
    /// </summary>
    private static int ChangedPixels(Image<Rgba32> image, int top, int bottom)
    {
        int changed = 0;
        for (int y = top; y < bottom; y++)
            for (int x = 0; x < image.Width; x++)
                if (!Near(image[x, y], Grey)) changed++;
        return changed;
    }

    /// <summary>
    /// One command-line run with subfolders, numbering, captions, thumbnails and a keyed logo,
    /// checked through the file names written and through the pixels of one output.
    /// </summary>
    [Fact]
    public async Task CommandLine_WritesResizedCaptionedPhotos_WithLogoAndThumbnails_IntoNumberedFolders()
    {
        var root = Directory.CreateTempSubdirectory("imagecatalog-cli").FullName;
        var source = Path.Combine(root, "src");
        foreach (var name in new[] { "a.jpg", "b.jpg", "c.jpg" })
            Photo(Path.Combine(source, name), 1200, 900);
        // EXIF orientation 6 is a quarter turn, so this 900x600 shot is handled as a 600x900
        // portrait.
        Photo(Path.Combine(source, "gara", "p.jpg"), 900, 600, orientation: 6);

        var settings = TestApp.Services.GetRequiredService<DataModel>();
        settings.SourcePath = source;
        settings.DestinationPath = Path.Combine(root, "out");
        settings.UpdateSubdirectories = true;
        settings.CreateSubfolders = true;
        // Two files per numbered folder, three digits and prefix n: a and b go into n001 and c
        // into n002, while the gara subfolder starts again at n001.
        settings.FilesPerFolder = 2;
        settings.CounterDigits = 3;
        settings.FolderSuffix = "n";
        settings.PhotoBigWidth = settings.PhotoBigHeight = 400;
        settings.ThumbnailWidth = settings.ThumbnailHeight = 100;
        settings.ThumbnailPrefix = "tn_";
        settings.ThumbnailOption = DataModel.ThumbnailOptionEnum.FileName;
        settings.HorizontalText = "CAPTION";
        settings.FontName = "DejaVu Sans";
        settings.TextColorRGB = "#FFFF00";
        settings.AddLogo = true;
        settings.LogoFile = Logo(root);
        settings.LogoWidth = settings.LogoHeight = 40;
        settings.LogoMargin = 5;
        settings.LogoHorizontalPosition = "Destra";
        settings.LogoVerticalPosition = "Alto";
        settings.UseTransparentColor = true;
        settings.TransparentColor = "#FF00FF";
        var file = Path.Combine(root, "settings.xml");
        // The runner reads everything from this file, so every setting has to be saved before the
        // run.
        await settings.SaveSettingsToFileAsync(file);

        Assert.Equal(0, await CommandLineOperationRunner.RunAsync(TestApp.Services, ["--config", file, "--operation", "image-processing"]));

        var output = Path.Combine(root, "out");
        var written = Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(output, f).Replace('\\', '/')).Order().ToArray();
        Assert.Equal(new[] { "gara/n001/p.jpg", "gara/n001/tn_p.jpg", "n001/a.jpg", "n001/b.jpg", "n001/tn_a.jpg", "n001/tn_b.jpg", "n002/c.jpg", "n002/tn_c.jpg" }, written);

        using var big = Image.Load<Rgba32>(Path.Combine(output, "n001", "a.jpg"));
        // Fitting 1200x900 into a 400x400 box scales it by a third to 400x300, and the 100 px
        // thumbnail box gives 100x75.
        Assert.Equal((400, 300), (big.Width, big.Height));
        using (var thumbnail = Image.Load<Rgba32>(Path.Combine(output, "n001", "tn_a.jpg")))
            Assert.Equal((100, 75), (thumbnail.Width, thumbnail.Height));
        using (var portrait = Image.Load<Rgba32>(Path.Combine(output, "gara", "n001", "p.jpg")))
            Assert.Equal((267, 400), (portrait.Width, portrait.Height));

        // The caption sits at the bottom, the middle stays as shot.
        Assert.True(ChangedPixels(big, 200, 300) > 300);
        Assert.Equal(0, ChangedPixels(big, 100, 180));
        // The logo (40x20) top right at 5 px from the edges: its blue block shows, its magenta is keyed out.
        Assert.True(Near(big[375, 15], new Rgba32(0, 0, 255)));
        Assert.True(Near(big[357, 7], Grey));
    }

    [Fact]
    public async Task APhotoThatFailsToLoad_FailsTheRun_OnTheCommandLineAndInTheWindow()
    {
        var root = Directory.CreateTempSubdirectory("imagecatalog-bad").FullName;
        Photo(Path.Combine(root, "src", "a.jpg"), 300, 200);
        // b.jpg is a three-byte file that cannot load as an image, while a.jpg is valid.
        File.WriteAllBytes(Path.Combine(root, "src", "b.jpg"), [0xFF, 0xD8, 0xFF]);
        var model = TestApp.Services.GetRequiredService<DataModel>();
        model.SourcePath = Path.Combine(root, "src");
        model.DestinationPath = Path.Combine(root, "out");
        var file = Path.Combine(root, "settings.xml");
        await model.SaveSettingsToFileAsync(file);

        // The runner returns 1 when a photo fails.
        Assert.Equal(1, await CommandLineOperationRunner.RunAsync(TestApp.Services, ["--config", file, "--operation", "image-processing"]));

        // In the window the error stays shown and the button is available again.
        model.ProcessImagesCommand.Execute(null);
        // Polls up to 1500 times at 20 ms, about 30 seconds, for the command to become available
        // again.
        for (int wait = 0; !model.ProcessImagesCommand.CanExecute(null) && wait < 1500; wait++)
            await Task.Delay(20);
        Assert.True(model.ProcessImagesCommand.CanExecute(null));
        Assert.True(model.UiEnabled);
        Assert.StartsWith("Errore:", model.ProcessingStatus);
    }

    /// <summary>
    /// Cancels a six-photo batch at its first progress update and expects exactly one output.
    /// </summary>
    [Fact]
    public async Task Stop_CancelsARunningBatch()
    {
        var root = Directory.CreateTempSubdirectory("imagecatalog-stop").FullName;
        for (int i = 0; i < 6; i++)
            Photo(Path.Combine(root, "src", $"{i}.jpg"), 800, 600);
        var model = TestApp.Services.GetRequiredService<DataModel>();
        model.SourcePath = Path.Combine(root, "src");
        model.DestinationPath = Path.Combine(root, "out");
        // With one thread and no thumbnails, each finished image adds a single file to out, so the
        // file count matches the processed count.
        model.ThreadsCount = 1;
        model.CreateThumbnails = false;
        // The handler fires on each change of ProcessedImagesCount and sends the cancel as soon as
        // the count reaches 1.
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DataModel.ProcessedImagesCount) && model.ProcessedImagesCount == 1)
                model.AsyncCancelOperationCommand.Execute(null);
        };

        model.ProcessImagesCommand.Execute(null);
        // The command is available again once the run has unwound.
        for (int wait = 0; !model.ProcessImagesCommand.CanExecute(null) && wait < 1500; wait++)
            await Task.Delay(20);

        Assert.True(model.UiEnabled);
        // A cancelled run still ends with this status and an enabled UI, and the total still shows
        // all six photos found.
        Assert.Equal("Finito", model.ProcessingStatus);
        Assert.Equal(1, model.ProcessedImagesCount);
        Assert.Equal(6, model.TotalImagesCount);
        Assert.Single(Directory.GetFiles(Path.Combine(root, "out")));
    }

    /// <summary>
    /// Five files with two per folder, three digits and prefix x. Progressiva counts folders 1, 2,
    /// 3. Files names each folder by a file counter stepping by FilesPerFolder: 2, 4, 6. So the
    /// last folder is x006 even though it holds one file.
    /// </summary>
    [Theory]
    [InlineData(NumerazioneType.Progressiva, "x001,x001,x002,x002,x003")]
    [InlineData(NumerazioneType.Files, "x002,x002,x004,x004,x006")]
    public void NumberedFolders_AreNamedByModeDigitsAndPrefix(NumerazioneType mode, string expected)
    {
        var root = Directory.CreateTempSubdirectory("imagecatalog-num").FullName;
        for (int i = 1; i <= 5; i++)
            File.WriteAllBytes(Path.Combine(root, $"{i}.jpg"), []);
        var files = new FileHelperSharp().GetFilesRecursive(new DirectoryInfo(root), new DirectoryInfo(Path.Combine(root, "out")), "*.jpg",
            new FileHelperOptions { FilesPerFolder = 2, CounterSize = 3, Suffix = "x", NumerationType = mode });
        Assert.Equal(expected, string.Join(",", files.OrderBy(f => f.File.Name).Select(f => f.Directory.Name)));
    }

    [Fact]
    public void MirroredFolders_StayUnderTheDestination_WhenTheSourceIsRelative()
    {
        var root = Directory.CreateTempSubdirectory("imagecatalog-mirror").FullName;
        Directory.CreateDirectory(Path.Combine(root, "src", "gara"));
        File.WriteAllBytes(Path.Combine(root, "src", "a.jpg"), []);
        File.WriteAllBytes(Path.Combine(root, "src", "gara", "b.jpg"), []);
        var service = new ImageCreationService(NullLogger<ImageCreationService>.Instance, new PicSettings(), null!);
        var files = service.GetFilesToProcessPublic(new ImageCreationService.Options
        {
            SourcePath = Path.GetRelativePath(Environment.CurrentDirectory, Path.Combine(root, "src")) + "/",
            DestinationPath = Path.Combine(root, "out") + "/",
            AggiornaSottodirectory = true
        });
        Assert.Equal(new[] { "out", "out/gara" },
            files.Select(f => Path.GetRelativePath(root, f.Directory.FullName).Replace('\\', '/')).Order());
    }

    /// <summary>
    /// The 40x20 logo in a 40x40 box keeps its size on a 200x100 photo with a 5 px margin, and each
    /// expected point is the blue block's centre. Right bottom: logo from (155, 75), centre (175,
    /// 85). Centre: logo from (80, 40), centre (100, 50). Left top: logo from (5, 5), centre (25,
    /// 15).
    /// </summary>
    [Theory]
    [InlineData("Destra", "Basso", 175, 85)]
    [InlineData("Centro", "Centro", 100, 50)]
    [InlineData("Sinistra", "Alto", 25, 15)]
    public async Task Logo_IsPlacedByPositionAndMargin(string horizontal, string vertical, int blueX, int blueY)
    {
        var root = Directory.CreateTempSubdirectory("imagecatalog-logo").FullName;
        Photo(Path.Combine(root, "p.jpg"), 200, 100);
        var settings = new PicSettings
        {
            LarghezzaBig = 200, AltezzaBig = 200, LogoAggiungi = true, LogoLarghezza = 40, LogoAltezza = 40,
            LogoMargine = "5", LogoPosizioneH = horizontal, LogoPosizioneV = vertical
        };
        var state = new ImageState { WorkFile = new FileInfo(Path.Combine(root, "p.jpg")), DestDir = new DirectoryInfo(Path.Combine(root, "out")) };
        // The logo reaches the creator as PNG bytes passed alongside the state.
        await new ImageCreatorImageSharp(settings, NullLogger<ImageCreatorImageSharp>.Instance).CreateImageAsync(state, File.ReadAllBytes(Logo(root)));

        using var output = Image.Load<Rgba32>(Path.Combine(root, "out", "p.jpg"));
        foreach (var (x, y) in new[] { (175, 85), (100, 50), (25, 15) })
            Assert.Equal((x, y) == (blueX, blueY), Near(output[x, y], new Rgba32(0, 0, 255)));
    }

    [Fact]
    public async Task BottomCaption_KeepsItsMarginInPixels()
    {
        var root = Directory.CreateTempSubdirectory("imagecatalog-bottom").FullName;
        Photo(Path.Combine(root, "p.jpg"), 600, 400);
        var settings = new PicSettings
        {
            LarghezzaBig = 600, AltezzaBig = 600, TestoFirmaStart = "GARA", IlFont = "DejaVu Sans", DimStandard = 40,
            Posizione = "Basso", Margine = 20
        };
        var state = new ImageState { WorkFile = new FileInfo(Path.Combine(root, "p.jpg")), DestDir = new DirectoryInfo(Path.Combine(root, "out")) };
        await new ImageCreatorImageSharp(settings, NullLogger<ImageCreatorImageSharp>.Instance).CreateImageAsync(state, null);

        // A 40 px caption 20 px above the bottom edge, not 20 percent of the height (80 px).
        using var big = Image.Load<Rgba32>(Path.Combine(root, "out", "p.jpg"));
        // Rows 0 to 329 must stay untouched, with some ink in 330 to 399; an 80 px margin would
        // put the caption's top near 400 - 80 - 40 = 280, inside the clean band.
        Assert.Equal(0, ChangedPixels(big, 0, 330));
        Assert.True(ChangedPixels(big, 330, 400) > 0);
    }

    /// <summary>
    /// In EXIF, orientations 6 and 8 are quarter turns and 3 is a half turn; only the quarter turns
    /// must set either rotation flag on the state.
    /// </summary>
    [Theory]
    [InlineData((ushort)6, true)]
    [InlineData((ushort)8, true)]
    [InlineData((ushort)3, false)]
    public async Task QuarterTurnedPhotos_TakeTheVerticalCaption(ushort orientation, bool vertical)
    {
        var root = Directory.CreateTempSubdirectory("imagecatalog-turn").FullName;
        Photo(Path.Combine(root, "p.jpg"), 300, 200, orientation);
        var settings = new PicSettings { LarghezzaBig = 300, AltezzaBig = 300, UsaRotazioneAutomatica = true };
        var state = new ImageState { WorkFile = new FileInfo(Path.Combine(root, "p.jpg")), DestDir = new DirectoryInfo(Path.Combine(root, "out")) };
        await new ImageCreatorImageSharp(settings, NullLogger<ImageCreatorImageSharp>.Instance).CreateImageAsync(state, null);

        Assert.Equal(vertical, state.FotoRuotaADestra || state.FotoRuotaASinistra);
    }

    /// <summary>
    /// Two unstarted tasks are run one at a time; the second throws, and the helper must pass that
    /// on as an AggregateException wrapping the IOException.
    /// </summary>
    [Fact]
    public void ThrottledTasks_PassOnAFailure()
    {
        var tasks = new[] { new Task(() => { }), new Task(() => throw new IOException("disk")) };
        var error = Assert.Throws<AggregateException>(() => ThreadingHelper.StartAndWaitAllThrottled(tasks, 1));
        Assert.IsType<IOException>(error.InnerException);
    }

    /// <summary>
    /// Each mode turns on at most one of the three thumbnail caption flags; None leaves them all
    /// off and expects an empty caption.
    /// </summary>
    [Theory]
    [InlineData(DataModel.ThumbnailOptionEnum.None, "")]
    [InlineData(DataModel.ThumbnailOptionEnum.FileName, "p.jpg")]
    [InlineData(DataModel.ThumbnailOptionEnum.Time, "TIME")]
    [InlineData(DataModel.ThumbnailOptionEnum.FileNameAndTime, "p.jpg TIME")]
    public async Task ThumbnailCaption_FollowsTheMiniatureMode(DataModel.ThumbnailOptionEnum mode, string expected)
    {
        var root = Directory.CreateTempSubdirectory("imagecatalog-tn").FullName;
        Photo(Path.Combine(root, "p.jpg"), 300, 200, taken: "2024:05:01 09:15:30");
        var settings = new PicSettings
        {
            LarghezzaBig = 300, AltezzaBig = 300, CreaMiniature = true, LarghezzaSmall = 90, AltezzaSmall = 90, Suffisso = "tn_",
            TestoMin = mode == DataModel.ThumbnailOptionEnum.FileName,
            UsaOrarioMiniatura = mode == DataModel.ThumbnailOptionEnum.Time,
            AggNumTempMin = mode == DataModel.ThumbnailOptionEnum.FileNameAndTime
        };
        var state = new ImageState { WorkFile = new FileInfo(Path.Combine(root, "p.jpg")), DestDir = new DirectoryInfo(Path.Combine(root, "out")) };
        await new ImageCreatorImageSharp(settings, NullLogger<ImageCreatorImageSharp>.Instance).CreateImageAsync(state, null);

        // ToShortTimeString follows the current culture, so the expected time is built the same
        // way instead of being written out.
        Assert.Equal(expected.Replace("TIME", new DateTime(2024, 5, 1, 9, 15, 30).ToShortTimeString()), state.TestoFirmaPiccola);
        Assert.True(File.Exists(Path.Combine(root, "out", "tn_p.jpg")));
    }
    [Fact]
    public async Task Captions_AddTimeAndLabelledRaceTimeInBold_AndTheThumbnailModesCarryThem()
    {
        var root = Directory.CreateTempSubdirectory("imagecatalog-caption").FullName;
        Photo(Path.Combine(root, "p.jpg"), 600, 400, taken: "2024:05:01 09:15:30");

        // As ProcessImages joins them: the window's settings, the program's mapping, the image creator.
        async Task<(string Thumbnail, int Ink)> Run(DataModel.ThumbnailOptionEnum mode, bool bold)
        {
            var model = TestApp.Services.GetRequiredService<DataModel>();
            model.HorizontalText = "GARA";
            model.FontName = "DejaVu Sans";
            model.FontBold = bold;
            model.AddTime = model.AddRaceTime = true;
            // A start of 08:00:00 against a capture time of 09:15:30 gives the race time 1:15:30.
            model.RaceStartDate = new DateTime(2024, 5, 1, 8, 0, 0);
            model.TimeLabel = "Tempo";
            model.PhotoBigWidth = model.PhotoBigHeight = 600;
            model.ThumbnailOption = mode;
            var settings = TestApp.Services.GetRequiredService<IMapper>().Map<PicSettings>(model);
            var state = new ImageState { WorkFile = new FileInfo(Path.Combine(root, "p.jpg")), DestDir = new DirectoryInfo(Path.Combine(root, mode.ToString())) };
            await new ImageCreatorImageSharp(settings, NullLogger<ImageCreatorImageSharp>.Instance).CreateImageAsync(state, null);
            using var big = Image.Load<Rgba32>(Path.Combine(state.DestDir.FullName, "p.jpg"));
            return (state.TestoFirmaPiccola, ChangedPixels(big, 0, big.Height));
        }

        var text = await Run(DataModel.ThumbnailOptionEnum.Text, bold: true);
        var raceTime = await Run(DataModel.ThumbnailOptionEnum.RaceTime, bold: false);
        // Text mode carries the whole caption into the thumbnail, and RaceTime mode carries only
        // the labelled race time.
        Assert.Equal($"GARA {new DateTime(2024, 5, 1, 9, 15, 30).ToShortTimeString()} Tempo 1:15:30", text.Thumbnail);
        Assert.Equal("Tempo 1:15:30", raceTime.Thumbnail);
        // The same caption on both photos, drawn heavier in bold.
        Assert.True(text.Ink > raceTime.Ink * 1.2, $"{text.Ink} vs {raceTime.Ink}");
    }

    [Fact]
    public async Task CommandLine_LeavesAnExistingPhotoAlone_UnlessOverwriteIsOn()
    {
        var root = Directory.CreateTempSubdirectory("imagecatalog-overwrite").FullName;
        Photo(Path.Combine(root, "src", "p.jpg"), 300, 200);
        var output = Path.Combine(root, "out");
        Directory.CreateDirectory(output);
        // The existing p.jpg holds plain text, so a processed photo written over it can be told
        // apart.
        File.WriteAllText(Path.Combine(output, "p.jpg"), "first run");
        var settings = TestApp.Services.GetRequiredService<DataModel>();
        settings.SourcePath = Path.Combine(root, "src");
        settings.DestinationPath = output;
        settings.ThumbnailPrefix = "tn_";
        var file = Path.Combine(root, "settings.xml");

        // false has to run first, since the true pass replaces the marker text; a skipped photo
        // also gets no thumbnail, while the overwrite pass writes both files.
        foreach (var overwrite in new[] { false, true })
        {
            settings.OverwriteImages = overwrite;
            await settings.SaveSettingsToFileAsync(file);
            Assert.Equal(0, await CommandLineOperationRunner.RunAsync(TestApp.Services, ["--config", file, "--operation", "image-processing"]));
            Assert.Equal(overwrite, File.ReadAllText(Path.Combine(output, "p.jpg")) != "first run");
            Assert.Equal(overwrite, File.Exists(Path.Combine(output, "tn_p.jpg")));
        }
    }
}
