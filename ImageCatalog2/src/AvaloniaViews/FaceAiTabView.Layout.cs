using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using ImageCatalog_2.Services;

namespace ImageCatalog_2.AvaloniaViews;

/// <summary>
/// The parts of FaceAiTabView that PopulateLayout (FaceAiTabView.PopulateLayout.cs) builds on:
/// the layout has no .axaml, so InitializeComponent builds it in code.
/// </summary>
public partial class FaceAiTabView
{
    private TextBox? FaceOutputTextBox => this.FindControl<TextBox>(nameof(FaceOutputTextBox));

    private TextBox? FaceMatcherOutputTextBox => this.FindControl<TextBox>(nameof(FaceMatcherOutputTextBox));

    private void InitializeComponent() => PopulateLayout(null!, this);

    /// <summary>
    /// Opens the file itself with the desktop's default program; failures are ignored.
    /// </summary>
    private static void OpenPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch
        {
            // Best effort, as PathShellService.
        }
    }

    private static void OpenContainingFolder(string? path) => PathShellService.OpenInExplorer(path);

    /// <summary>
    /// Gives the Bitmap of an image path; null for a blank or missing file, or one that doesn't load.
    /// </summary>
    private sealed class FilePathToBitmapConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not string path || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                return new Bitmap(path);
            }
            catch
            {
                return null;
            }
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    private static class LayoutTemplates
    {
        /// <summary>
        /// Stateless, so the view's resource and every gallery card share it.
        /// </summary>
        private static readonly FilePathToBitmapConverter BitmapConverter = new();

        public static object GetBitmapConverter(IServiceProvider serviceProvider) => BitmapConverter;

        /// <summary>
        /// The result grid's "Candidati" cell.
        /// </summary>
        public static Control BuildCandidateCountCell(IServiceProvider serviceProvider) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("CandidateCount"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(4, 0)
        };

        /// <summary>
        /// The gallery's panel.
        /// </summary>
        public static Panel BuildGalleryPanel(IServiceProvider serviceProvider) => new WrapPanel();

        /// <summary>
        /// A gallery card: its click opens the preview of the result it carries in Tag.
        /// </summary>
        public static Control BuildGalleryCard(IServiceProvider serviceProvider)
        {
            var card = new StackPanel { Width = 184, Spacing = 2 };
            card.Children.Add(new Image
            {
                Width = 184,
                Height = 120,
                Stretch = Stretch.UniformToFill,
                [!Image.SourceProperty] = new Binding("ResolvedImagePath") { Converter = BitmapConverter }
            });
            card.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("PhotoId"), TextTrimming = TextTrimming.CharacterEllipsis });
            card.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("ScoreDisplay"), Opacity = 0.8 });
            var button = new Button { Content = card, Margin = new Avalonia.Thickness(4), [!Button.TagProperty] = new Binding(".") };
            button.Click += (sender, e) => button.FindAncestorOfType<FaceAiTabView>()?.OpenFaceMatcherPreview_Click(sender!, e);
            return button;
        }
    }
}
