/*
 * Provides a reusable labelled path field whose text can be typed or filled from the platform's
 * folder, open-file or save-file picker, as chosen by PickerMode. A click on the pick button gets
 * the storage provider of the hosting TopLevel. When PreferenceKey is set, it also asks the
 * preference service for a start folder. It then builds the dialog title and file filters from the
 * styled properties and writes the chosen path into Text. Because Text binds two-way by default, a
 * picked path flows back to the bound source, and it is also remembered under the same key. A
 * second button hands the current Text to the shell service to open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ImageCatalog_2.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ImageCatalog_2.Controls;

public partial class PathPickerField : UserControl
{
    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<PathPickerField, string>(nameof(Label), string.Empty);

    /// <summary>
    /// Two-way by default, so a path assigned through the Text setter after picking reaches the
    /// bound source without each binding asking for it.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<PathPickerField, string>(nameof(Text), string.Empty, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<string> WatermarkProperty =
        AvaloniaProperty.Register<PathPickerField, string>(nameof(Watermark), string.Empty);

    /// <summary>
    /// An empty or whitespace key turns off both the suggested start folder and remembering the
    /// picked path.
    /// </summary>
    public static readonly StyledProperty<string> PreferenceKeyProperty =
        AvaloniaProperty.Register<PathPickerField, string>(nameof(PreferenceKey), string.Empty);

    public static readonly StyledProperty<string> PickerTitleProperty =
        AvaloniaProperty.Register<PathPickerField, string>(nameof(PickerTitle), string.Empty);

    public static readonly StyledProperty<string> FileTypeNameProperty =
        AvaloniaProperty.Register<PathPickerField, string>(nameof(FileTypeName), string.Empty);

    /// <summary>
    /// Semicolon-separated glob list such as "*.jpg;*.png"; an empty value means the dialogs get no
    /// filter.
    /// </summary>
    public static readonly StyledProperty<string> FilePatternsProperty =
        AvaloniaProperty.Register<PathPickerField, string>(nameof(FilePatterns), string.Empty);

    public static readonly StyledProperty<string> DefaultExtensionProperty =
        AvaloniaProperty.Register<PathPickerField, string>(nameof(DefaultExtension), string.Empty);

    public static readonly StyledProperty<PathPickerSelectionMode> PickerModeProperty =
        AvaloniaProperty.Register<PathPickerField, PathPickerSelectionMode>(nameof(PickerMode), PathPickerSelectionMode.Folder);

    public static readonly StyledProperty<bool> IsTextReadOnlyProperty =
        AvaloniaProperty.Register<PathPickerField, bool>(nameof(IsTextReadOnly), false);

    public static readonly StyledProperty<bool> ShowPickerButtonProperty =
        AvaloniaProperty.Register<PathPickerField, bool>(nameof(ShowPickerButton), true);

    /// <summary>
    /// Only has an effect in Folder mode; see NormalizeSelectedPath.
    /// </summary>
    public static readonly StyledProperty<bool> AppendDirectorySeparatorProperty =
        AvaloniaProperty.Register<PathPickerField, bool>(nameof(AppendDirectorySeparator), false);

    private readonly PickerPreferenceService _pickerPreferenceService;

    public PathPickerField()
    {
        // Resolved from the global provider before InitializeComponent; GetRequiredService throws
        // if the service is not registered, so the control cannot be constructed without it.
        _pickerPreferenceService = Program.ServiceProvider.GetRequiredService<PickerPreferenceService>();
        InitializeComponent();
    }

    public string Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string Watermark
    {
        get => GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    public string PreferenceKey
    {
        get => GetValue(PreferenceKeyProperty);
        set => SetValue(PreferenceKeyProperty, value);
    }

    public string PickerTitle
    {
        get => GetValue(PickerTitleProperty);
        set => SetValue(PickerTitleProperty, value);
    }

    public string FileTypeName
    {
        get => GetValue(FileTypeNameProperty);
        set => SetValue(FileTypeNameProperty, value);
    }

    public string FilePatterns
    {
        get => GetValue(FilePatternsProperty);
        set => SetValue(FilePatternsProperty, value);
    }

    public string DefaultExtension
    {
        get => GetValue(DefaultExtensionProperty);
        set => SetValue(DefaultExtensionProperty, value);
    }

    public PathPickerSelectionMode PickerMode
    {
        get => GetValue(PickerModeProperty);
        set => SetValue(PickerModeProperty, value);
    }

    public bool IsTextReadOnly
    {
        get => GetValue(IsTextReadOnlyProperty);
        set => SetValue(IsTextReadOnlyProperty, value);
    }

    public bool ShowPickerButton
    {
        get => GetValue(ShowPickerButtonProperty);
        set => SetValue(ShowPickerButtonProperty, value);
    }

    public bool AppendDirectorySeparator
    {
        get => GetValue(AppendDirectorySeparatorProperty);
        set => SetValue(AppendDirectorySeparatorProperty, value);
    }

    /// <summary>
    /// async void because it is an event handler; exceptions from the picker calls are not caught
    /// here.
    /// </summary>
    private async void PickPath_Click(object? sender, RoutedEventArgs e)
    {
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        // There is no provider when the control is not attached to a tree with a TopLevel, and the
        // click then does nothing.
        if (storageProvider is null)
        {
            return;
        }

        var selectedPath = await PickPathAsync(storageProvider);
        // A cancelled dialog yields null, which leaves both Text and the remembered path
        // untouched.
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }

        Text = selectedPath;
        // Uses the same key check as TryGetSuggestedStartLocationAsync, so remembering and
        // suggesting stay paired.
        if (!string.IsNullOrWhiteSpace(PreferenceKey))
        {
            _pickerPreferenceService.RememberPath(PreferenceKey, selectedPath);
        }
    }

    private void OpenPath_Click(object? sender, RoutedEventArgs e)
    {
        // Text is passed as it stands, even when empty, with no check here.
        PathShellService.OpenInExplorer(Text);
    }

    private async Task<string?> PickPathAsync(IStorageProvider storageProvider)
    {
        // Resolved before the mode switch so all three dialog kinds share the same start folder
        // and title.
        var startLocation = await TryGetSuggestedStartLocationAsync(storageProvider);
        var title = ResolvePickerTitle();

        switch (PickerMode)
        {
            case PathPickerSelectionMode.Folder:
            {
                var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = title,
                    SuggestedStartLocation = startLocation
                });

                // Only the first folder is used, and only folder results get the optional trailing
                // separator.
                return folders.Count == 0 ? null : NormalizeSelectedPath(folders[0].Path.LocalPath);
            }

            case PathPickerSelectionMode.OpenFile:
            {
                var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = title,
                    SuggestedStartLocation = startLocation,
                    FileTypeFilter = BuildFileTypes()
                });

                // File paths are returned as given, even when AppendDirectorySeparator is set.
                return files.Count == 0 ? null : files[0].Path.LocalPath;
            }

            case PathPickerSelectionMode.SaveFile:
            {
                var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = title,
                    SuggestedStartLocation = startLocation,
                    DefaultExtension = NormalizeDefaultExtension(DefaultExtension),
                    FileTypeChoices = BuildFileTypes()
                });

                // The save picker returns one file or null on cancel, rather than a list.
                return file?.Path.LocalPath;
            }

            default:
                // An unrecognised mode yields null, which the caller treats like a cancel.
                return null;
        }
    }

    private async Task<IStorageFolder?> TryGetSuggestedStartLocationAsync(IStorageProvider storageProvider)
    {
        if (string.IsNullOrWhiteSpace(PreferenceKey))
        {
            return null;
        }

        // The current Text is passed along with the key and the provider.
        return await _pickerPreferenceService.TryGetStartFolderAsync(storageProvider, PreferenceKey, Text);
    }

    private IReadOnlyList<FilePickerFileType> BuildFileTypes()
    {
        // The null-coalesce guards against a binding that pushes null. Entries are trimmed and
        // empty ones dropped, so " *.jpg;;*.png " becomes ["*.jpg", "*.png"].
        var patterns = (FilePatterns ?? string.Empty)
            .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        if (patterns.Length == 0)
        {
            // An empty list leaves both the open and the save dialog without a type filter.
            return Array.Empty<FilePickerFileType>();
        }

        // All patterns go into a single file type, named by the trimmed FileTypeName or "File"
        // when that is blank.
        return new[]
        {
            new FilePickerFileType(string.IsNullOrWhiteSpace(FileTypeName) ? "File" : FileTypeName.Trim())
            {
                Patterns = patterns.ToList()
            }
        };
    }

    private string ResolvePickerTitle()
    {
        // An explicit title is used unchanged, without trimming.
        if (!string.IsNullOrWhiteSpace(PickerTitle))
        {
            return PickerTitle;
        }

        // The fallback is built from the label. For example, Label "Output Folder:" is trimmed,
        // loses the trailing colon and is lower-cased to "output folder". That text is prefixed
        // with one verb in SaveFile mode and another in the other modes.
        var label = string.IsNullOrWhiteSpace(Label) ? "percorso" : Label.Trim().TrimEnd(':');
        return PickerMode == PathPickerSelectionMode.SaveFile
            ? $"Salva {label.ToLowerInvariant()}"
            : $"Seleziona {label.ToLowerInvariant()}";
    }

    private string NormalizeSelectedPath(string selectedPath)
    {
        if (PickerMode != PathPickerSelectionMode.Folder || !AppendDirectorySeparator)
        {
            return selectedPath;
        }

        // Reached only in Folder mode with AppendDirectorySeparator on.
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return string.Empty;
        }

        // Either separator already at the end counts, so no separator is doubled. For example,
        // "C:\Photos" becomes "C:\Photos\" on Windows, while "C:\Photos/" is returned as is.
        return selectedPath.EndsWith(Path.DirectorySeparatorChar) || selectedPath.EndsWith(Path.AltDirectorySeparatorChar)
            ? selectedPath
            : $"{selectedPath}{Path.DirectorySeparatorChar}";
    }

    private static string NormalizeDefaultExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        // Trimming happens before the dots are stripped, so " .png" becomes ".png" and then "png";
        // all leading dots are removed.
        return extension.Trim().TrimStart('.');
    }
}
