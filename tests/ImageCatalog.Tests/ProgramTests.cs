/*
 * Tests the program's entry points and settings. It covers the command-line runner's help and
 * error exits, a DataModel settings round trip through XML across cultures, the ParametriSetup key
 * store, and the main window on Avalonia's headless platform. The GUI tests show the window and
 * pump the UI dispatcher with RunJobs after each action so that bindings and dialogs settle, then
 * inspect the visual tree. ChooseColour is the shared helper that opens a colour dialog, sets its
 * ColorView and presses OK or Annulla.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ImageCatalog_2;
using ImageCatalog_2.Models;
using Microsoft.Extensions.DependencyInjection;

namespace ImageCatalog.Tests;

public class ProgramTests
{
    [Fact]
    public async Task CommandLine_HelpPrintsUsage_AndErrorsExitWithOne()
    {
        // --help alone counts as a headless request, but an empty argument list does not.
        Assert.True(CommandLineOperationRunner.IsHeadlessRequest(["--help"]));
        Assert.Equal(0, await CommandLineOperationRunner.RunAsync(TestApp.Services, ["--help"]));
        // Each call here lacks something or is wrong: an operation without --config, a --config
        // without an operation, a config file that does not exist, or an unknown option. All of
        // them must return 1.
        Assert.Equal(1, await CommandLineOperationRunner.RunAsync(TestApp.Services, ["--operation", "image-processing"]));
        Assert.Equal(1, await CommandLineOperationRunner.RunAsync(TestApp.Services, ["--config", "settings.xml"]));
        Assert.Equal(1, await CommandLineOperationRunner.RunAsync(TestApp.Services, ["--config", "/no/such/settings.xml", "--op", "images"]));
        Assert.Equal(1, await CommandLineOperationRunner.RunAsync(TestApp.Services, ["--cli", "--bogus"]));
        Assert.False(CommandLineOperationRunner.IsHeadlessRequest([]));
    }

    [AvaloniaFact]
    public async Task Settings_RoundTripEveryKindOfValue_WhateverTheCulture()
    {
        // The sub folder does not exist yet, so saving must create it.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sub", "settings.xml");
        var raceStart = new DateTime(2026, 3, 14, 9, 26, 53);
        var saved = TestApp.Services.GetRequiredService<DataModel>();
        // The text holds <, > and &, which the XML file must escape and restore.
        saved.HorizontalText = "Maratona <di> Roma & co";
        saved.ThreadsCount = 7;
        saved.FaceMatcherTolerance = 0.45;
        saved.AddLogo = true;
        saved.ThumbnailOption = DataModel.ThumbnailOptionEnum.FileNameAndTime;
        saved.RaceStartDate = raceStart;

        // The current culture is kept and restored in finally, so later tests do not run under
        // de-DE or en-US.
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // de-DE writes decimals with a comma, so loading under en-US would misread 0.45 if the
            // file were formatted in the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            await saved.SaveSettingsToFileAsync(file);
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            var loaded = TestApp.Services.GetRequiredService<DataModel>();
            var changed = new List<string?>();
            // Records every property that raises PropertyChanged during the load.
            loaded.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            await loaded.LoadSettingsFromFileAsync(file);

            Assert.Equal("Maratona <di> Roma & co", loaded.HorizontalText);
            Assert.Equal(7, loaded.ThreadsCount);
            Assert.Equal(0.45, loaded.FaceMatcherTolerance);
            Assert.True(loaded.AddLogo);
            Assert.Equal(DataModel.ThumbnailOptionEnum.FileNameAndTime, loaded.ThumbnailOption);
            // The thumbnail mode's combo box follows the loaded mode.
            Assert.Contains(nameof(DataModel.ThumbnailOptionIndex), changed);
            Assert.Equal((int)DataModel.ThumbnailOptionEnum.FileNameAndTime, loaded.ThumbnailOptionIndex);
            Assert.Equal(raceStart, loaded.RaceStartDate);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void SettingsStore_MissingFileIsEmpty_RemoveSaysWhetherItRemoved()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "prefs.xml");
        // The store is built over a file that does not exist yet, so it starts empty.
        var store = new ImageCatalog.ParametriSetup(file, null);
        Assert.False(store.ParametroExists("Picker.SourceFolder.LastPath"));
        // A missing key returns the default that was passed in.
        Assert.Equal(5, store.LeggiParametro("Missing", 5));
        store.AggiornaParametro("Picker.SourceFolder.LastPath", "/foto");
        // A value that is not a number is stored as text. Reading it back as an int falls back to
        // the default, 3.
        store.AggiornaParametro("Number", "not a number");
        store.SalvaParametriSetup();

        // A second store over the same file shows that the save reached the disk.
        var reread = new ImageCatalog.ParametriSetup(file);
        Assert.Equal("/foto", reread.LeggiParametroString("Picker.SourceFolder.LastPath"));
        Assert.Equal(3, reread.LeggiParametro("Number", 3));
        // The first call removes the key and returns true. The second call finds nothing and
        // returns false.
        Assert.True(reread.RimuoviParametro("Picker.SourceFolder.LastPath"));
        Assert.False(reread.RimuoviParametro("Picker.SourceFolder.LastPath"));
    }

    [AvaloniaFact]
    public void MainWindow_OpensWithItsTabs_AndTheThemeButtonSwitchesTheBrush()
    {
        var window = TestApp.Services.GetRequiredService<AvaloniaMainWindow>();
        window.Show();
        // RunJobs drains the UI dispatcher so the window is ready before its visual tree is
        // searched.
        Dispatcher.UIThread.RunJobs();

        var tabs = window.GetVisualDescendants().OfType<TabControl>().First();
        Assert.Equal(8, tabs.Items.Count);
        // Each tab is selected and the queued UI jobs are run, so every page gets its content.
        foreach (TabItem tab in tabs.Items)
        {
            tabs.SelectedItem = tab;
            Dispatcher.UIThread.RunJobs();
            Assert.NotNull(tab.Content);
        }
        // The eighth tab exists but is hidden.
        Assert.False(((TabItem)tabs.Items[7]!).IsVisible);

        // The brush is looked up for the current theme variant, so the colours before and after
        // the toggle can be compared.
        var before = ((ISolidColorBrush)window.FindResource(window.ActualThemeVariant, "ForegroundBrush")!).Color;
        var variant = window.ActualThemeVariant;
        // Raising Click directly runs the button's handler without any pointer input.
        window.FindControl<Button>("ThemeToggleButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.NotEqual(variant, window.ActualThemeVariant);
        Assert.NotEqual(before, ((ISolidColorBrush)window.FindResource(window.ActualThemeVariant, "ForegroundBrush")!).Color);
        window.Close();
    }

    [AvaloniaFact]
    public void ColourButtons_WriteTheChosenColour_AndCancelLeavesIt()
    {
        var window = TestApp.Services.GetRequiredService<AvaloniaMainWindow>();
        // The model is the window's DataContext, so these commands drive the same view model the
        // window binds to.
        var model = (DataModel)window.DataContext!;
        window.Show();
        // Known starting colours let a cancel be told apart from a change.
        model.TextColorRGB = "#FFFF00";
        model.TransparentColor = "#FFFFFF";

        // Colours are written as #RRGGBB in upper-case hex, so 0x12, 0x34, 0xAB gives #1234AB.
        ChooseColour(window, () => model.SelectColorCommand.Execute(null), Color.FromRgb(0x12, 0x34, 0xAB), ok: true);
        Assert.Equal("#1234AB", model.TextColorRGB);

        // Annulla leaves TransparentColor unchanged even though red was set in the view.
        ChooseColour(window, () => model.SelectTransparentColorCommand.Execute(null), Colors.Red, ok: false);
        Assert.Equal("#FFFFFF", model.TransparentColor);
        ChooseColour(window, () => model.SelectTransparentColorCommand.Execute(null), Color.FromRgb(0, 0xFF, 0), ok: true);
        Assert.Equal("#00FF00", model.TransparentColor);
        window.Close();
    }

    private static void ChooseColour(Window owner, Action open, Color colour, bool ok)
    {
        open();
        Dispatcher.UIThread.RunJobs();
        // The command must have opened exactly one window owned by the main window.
        var dialog = Assert.Single(owner.OwnedWindows);
        var colorView = dialog.GetVisualDescendants().OfType<ColorView>().Single();
        colorView.Color = colour;
        // Buttons are found by their content text, OK or Annulla.
        var button = dialog.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, ok ? "OK" : "Annulla"));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Runs the jobs queued by the click. The next call's Assert.Single relies on this dialog
        // no longer being among the owned windows.
        Dispatcher.UIThread.RunJobs();
    }
}
