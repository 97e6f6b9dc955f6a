/*
 * Code-behind for a tab that shows the text output of two commands and a grid of matcher results.
 * It subscribes to whatever DataContext implements INotifyPropertyChanged, and when either output
 * property changes it moves the caret of the matching output TextBox to the end on the UI thread.
 * A button click and a double tap on a grid row both pass a FaceMatcherResultItem to
 * OpenFaceMatcherPreviewAsync. That method builds a preview window entirely in code, then shows it
 * modally over the owning Window, or without an owner when there is none. The window decodes the
 * resolved image once, offers clamped zoom, lists the match details and disposes the bitmap when
 * it closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using ImageCatalog_2.Models;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;

namespace ImageCatalog_2.AvaloniaViews;

public partial class FaceAiTabView : UserControl
{
    /// <summary>
    /// Remembers the source currently subscribed to, so the handler can be detached from it before
    /// a new DataContext is attached.
    /// </summary>
    private INotifyPropertyChanged? _faceAiPropertySource;

    public FaceAiTabView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching first keeps at most one subscription alive, and stops a replaced model from
        // scrolling this view. A DataContext that does not implement the interface leaves the
        // field null, and no events are handled.
        if (_faceAiPropertySource != null)
            _faceAiPropertySource.PropertyChanged -= OnFaceAiPropertyChanged;

        _faceAiPropertySource = DataContext as INotifyPropertyChanged;
        if (_faceAiPropertySource != null)
            _faceAiPropertySource.PropertyChanged += OnFaceAiPropertyChanged;
    }

    private void OnFaceAiPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ordinal comparison against nameof values. Other property names, and a null name meaning
        // "all properties", match neither branch and are ignored.
        if (string.Equals(e.PropertyName, nameof(DataModel.FaceCommandOutput),
                StringComparison.Ordinal))
        {
            ScrollOutputTextBoxToEnd(nameof(FaceOutputTextBox));
        }
        else if (string.Equals(e.PropertyName,
                     nameof(DataModel.FaceMatcherCommandOutput),
                     StringComparison.Ordinal))
        {
            ScrollOutputTextBoxToEnd(nameof(FaceMatcherOutputTextBox));
        }
    }

    private void ScrollOutputTextBoxToEnd(string controlName)
    {
        // A control with that name that is missing or is not a TextBox makes this return silently.
        if (this.FindControl<TextBox>(controlName) is not { } outputBox) return;
        // Post marshals the caret update onto the UI thread and runs it after the current
        // notification. By then the TextBox should hold the new text and its final length.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            int len = outputBox.Text?.Length ?? 0;
            // Putting the caret at the end scrolls the box to its last line; for example, 120
            // characters of text give a CaretIndex of 120.
            outputBox.CaretIndex = len;
        });
    }

    private async void OpenFaceMatcherPreview_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button must carry the result item in its Tag; any other sender or Tag is
        // ignored.
        if (sender is not Button { Tag: FaceMatcherResultItem item }) return;
        await OpenFaceMatcherPreviewAsync(item);
    }

    private async Task OpenFaceMatcherPreviewAsync(FaceMatcherResultItem item)
    {
        // The owner is null when the view is not under a Window, for example when it is detached.
        // The dialog then opens non-modally.
        var owner = TopLevel.GetTopLevel(this) as Window;
        var dialog = BuildFaceMatcherPreviewDialog(item);

        if (owner != null)
            await dialog.ShowDialog(owner);
        else
            dialog.Show();
    }

    private async void FaceMatcherResults_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Acts on the grid's selected row, so a double tap with nothing selected does nothing.
        if (sender is not DataGrid { SelectedItem: FaceMatcherResultItem item }) return;
        await OpenFaceMatcherPreviewAsync(item);
    }

    private Window BuildFaceMatcherPreviewDialog(FaceMatcherResultItem item)
    {
        Bitmap? preview = null;
        // Stays "n/d" when there is no resolved file or when decoding fails.
        string dimensions = "n/d";
        if (!string.IsNullOrWhiteSpace(item.ResolvedImagePath) && File.Exists(item.ResolvedImagePath))
        {
            try
            {
                preview = new Bitmap(item.ResolvedImagePath);
                dimensions = $"{preview.PixelSize.Width} x {preview.PixelSize.Height}px";
            }
            catch
            {
                preview = null;
            }
        }

        // Existence is checked again here, and the size and modification lines are added only for
        // a file that exists.
        FileInfo? fileInfo = !string.IsNullOrWhiteSpace(item.ResolvedImagePath) && File.Exists(item.ResolvedImagePath)
            ? new FileInfo(item.ResolvedImagePath)
            : null;
        var details = new StringBuilder();
        details.AppendLine($"File matcher: {item.PhotoId}");
        details.AppendLine($"Score: {item.ScoreDisplay}");
        details.AppendLine($"Path risolto: {item.ResolvedImagePath}");
        details.AppendLine($"Candidati trovati in destinazione: {item.CandidateCount}");
        details.AppendLine($"Dimensioni immagine: {dimensions}");
        if (fileInfo is not null)
        {
            // Converts bytes to kilobytes with one decimal: 1536 bytes show as "1.5 KB".
            details.AppendLine($"Dimensione file: {fileInfo.Length / 1024.0:F1} KB");
            details.AppendLine($"Ultima modifica: {fileInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
        }
        details.AppendLine($"Immagine ricerca: {item.SearchImagePath}");
        details.AppendLine($"CSV risultati: {item.CsvPath}");
        details.AppendLine($"Log matcher: {item.LogPath}");
        if (!string.IsNullOrWhiteSpace(item.DebugSummary))
            details.AppendLine($"Dettagli riga: {item.DebugSummary}");
        if (!string.IsNullOrWhiteSpace(item.RawRow))
            details.AppendLine($"Raw CSV: {item.RawRow}");

        var root = new Grid
        {
            Margin = new Avalonia.Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,*,Auto")
        };

        var header = new StackPanel { Spacing = 6 };
        header.Children.Add(new TextBlock
        {
            Text = item.PhotoId,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            FontSize = 18
        });
        header.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.ScoreDisplay) ? "Score: n/d" : $"Score: {item.ScoreDisplay}%",
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Opacity = 0.9
        });
        header.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.ResolvedImagePath)
                ? "Nessun file immagine risolto nella cartella Destinazione."
                : item.ResolvedImagePath,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Opacity = 0.8
        });
        root.Children.Add(header);

        var previewGrid = new Grid
        {
            Margin = new Avalonia.Thickness(0, 12, 0, 12),
            RowDefinitions = new RowDefinitions("Auto,*,Auto")
        };
        Grid.SetRow(previewGrid, 1);

        var zoomLevel = 1.0;
        var zoomText = new TextBlock
        {
            Text = "100%",
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 52,
            TextAlignment = Avalonia.Media.TextAlignment.Center
        };
        // Stretch.None shows the image at its native pixel size, so all zooming goes through the
        // ScaleTransform.
        Image? imageControl = preview is null
            ? null
            : new Image
            {
                Source = preview,
                Stretch = Avalonia.Media.Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                RenderTransform = new Avalonia.Media.ScaleTransform(1, 1)
            };

        // Local function closing over zoomLevel, zoomText and imageControl. The zoom is clamped to
        // 0.25–4.0: pressing "Zoom -" at 0.3 gives 0.2, which clamps to 0.25 and shows "25%".
        void ApplyZoom(double newZoom)
        {
            zoomLevel = Math.Clamp(newZoom, 0.25, 4.0);
            zoomText.Text = $"{Math.Round(zoomLevel * 100):0}%";

            if (imageControl is null)
                return;

            // Reuses the existing ScaleTransform, and creates a new one only if RenderTransform
            // holds something else.
            var scale = imageControl.RenderTransform as Avalonia.Media.ScaleTransform;
            if (scale is null)
            {
                scale = new Avalonia.Media.ScaleTransform(zoomLevel, zoomLevel);
                imageControl.RenderTransform = scale;
            }

            scale.ScaleX = zoomLevel;
            scale.ScaleY = zoomLevel;
        }

        var zoomActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 0, 0, 12)
        };

        var zoomOutButton = new Button
        {
            Content = "Zoom -",
            MinWidth = 80,
            IsEnabled = imageControl is not null
        };
        // Each click steps by 0.1. Floating error is hidden by the rounding in the label: three
        // steps from 1.0 reach about 1.3000000000000003, shown as "130%".
        zoomOutButton.Click += (_, __) => ApplyZoom(zoomLevel - 0.1);
        zoomActions.Children.Add(zoomOutButton);

        var zoomInButton = new Button
        {
            Content = "Zoom +",
            MinWidth = 80,
            IsEnabled = imageControl is not null
        };
        zoomInButton.Click += (_, __) => ApplyZoom(zoomLevel + 0.1);
        zoomActions.Children.Add(zoomInButton);

        var zoomResetButton = new Button
        {
            Content = "100%",
            MinWidth = 72,
            IsEnabled = imageControl is not null
        };
        zoomResetButton.Click += (_, __) => ApplyZoom(1.0);
        zoomActions.Children.Add(zoomResetButton);

        zoomActions.Children.Add(zoomText);
        previewGrid.Children.Add(zoomActions);

        var previewBorder = new Border
        {
            BorderBrush = Avalonia.Media.Brushes.Gray,
            BorderThickness = new Avalonia.Thickness(1),
            Padding = new Avalonia.Thickness(8)
        };

        var previewScrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = preview is null ? new TextBlock
            {
                Text = "Anteprima non disponibile",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            } : imageControl
        };

        previewBorder.Child = previewScrollViewer;
        Grid.SetRow(previewBorder, 1);
        previewGrid.Children.Add(previewBorder);

        // A read-only multi-line TextBox keeps the details selectable, unlike a TextBlock.
        var detailsBox = new TextBox
        {
            Text = details.ToString(),
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontFamily = new Avalonia.Media.FontFamily("Cascadia Mono, Consolas, monospace"),
            MinHeight = 180,
            Margin = new Avalonia.Thickness(0, 12, 0, 0)
        };
        Grid.SetRow(detailsBox, 2);
        previewGrid.Children.Add(detailsBox);
        root.Children.Add(previewGrid);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        Grid.SetRow(actions, 2);

        var openFileButton = new Button { Content = "Apri file" };
        // The path is read at click time and may be empty, because these two buttons stay enabled
        // even when no file was resolved.
        openFileButton.Click += (_, __) => OpenPath(item.ResolvedImagePath);
        actions.Children.Add(openFileButton);

        var openFolderButton = new Button { Content = "Apri cartella" };
        openFolderButton.Click += (_, __) => OpenContainingFolder(item.ResolvedImagePath);
        actions.Children.Add(openFolderButton);

        var dialog = new Window
        {
            Title = $"Preview match: {item.PhotoId}",
            Width = 1180,
            Height = 900,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = root
        };

        var closeButton = new Button { Content = "Chiudi", MinWidth = 88 };
        // Closing by this button or by the window frame both raise Closed, so the bitmap is
        // disposed either way.
        closeButton.Click += (_, __) => dialog.Close();
        // The decoded preview belongs to this dialog alone and is released when it closes.
        dialog.Closed += (_, __) => preview?.Dispose();
        actions.Children.Add(closeButton);
        root.Children.Add(actions);

        // The dialog is only built here; the caller chooses between modal and non-modal display.
        return dialog;
    }
}
