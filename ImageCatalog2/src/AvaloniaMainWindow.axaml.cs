/*
 * Connects the main window to its DataModel, turning the model's request events into platform
 * pickers and dialogs built in code, and writing each result back to the model. Each picker
 * handler asks PickerPreferenceService for a start folder under its own key, shows the picker,
 * then stores the chosen path on the model and remembers it under the same key. When the window
 * opens, it syncs the theme toggle state and reloads the settings file saved or loaded last time.
 * Closing is held back while a face encoder or matcher runs, until both are stopped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Media;
using ImageCatalog_2.AvaloniaViews;
using Microsoft.Extensions.DependencyInjection;
using Avalonia;
using Avalonia.Styling;
using ImageCatalog_2.Services;

namespace ImageCatalog_2
{
    public partial class AvaloniaMainWindow : Window
    {
        /// <summary>
        /// The DataContext for the bindings and the source of every request event handled here;
        /// dialog results are written back to its properties.
        /// </summary>
        private readonly DataModel _model;
        private readonly PickerPreferenceService _pickerPreferenceService;
        /// <summary>
        /// Tracks the theme toggle: set from the resolved theme when the window opens, then flipped
        /// on each click.
        /// </summary>
        private bool _isDarkTheme;
        /// <summary>
        /// Makes the startup settings restore run at most once, even if Opened is raised more than
        /// once.
        /// </summary>
        private bool _startupSettingsRestoreAttempted;
        /// <summary>
        /// Set while the close handler is stopping background work, so the Closing raised by its
        /// own Close() call passes through.
        /// </summary>
        private bool _isStoppingFaceEncoderForClose;

        /// <summary>
        /// Resolves the model from Program.ServiceProvider, which must already be built;
        /// GetRequiredService throws if DataModel is not registered.
        /// </summary>
        public AvaloniaMainWindow()
            : this(Program.ServiceProvider.GetRequiredService<DataModel>())
        {
        }

        public AvaloniaMainWindow(DataModel model)
        {
            InitializeComponent();
            _model = model;
            _pickerPreferenceService = Program.ServiceProvider.GetRequiredService<PickerPreferenceService>();
            DataContext = _model;

            // The restore can show an error dialog owned by this window, so it runs once the
            // window is open rather than in the constructor.
            Opened += async (_, _) =>
            {
                SyncThemeStateFromCurrentTheme();
                await TryLoadLastSettingsOnStartupAsync();
            };

            Closing += AvaloniaMainWindow_Closing;

            // Lets the model run code on the UI thread; Dispatcher.UIThread.Invoke blocks the
            // caller until the action has run.
            _model.UiInvoker = action => Dispatcher.UIThread.Invoke(action);
            // Used by the model before it overwrites an AI CSV; the dialog returns true from the
            // Sovrascrivi button and false from Annulla.
            _model.ConfirmAiCsvOverwriteAsync = ShowConfirmationDialogAsync;

            _model.SelectSourceFolderRequested += async (_, _) =>
            {
                // The start location is resolved from the remembered path under this key and the
                // model's current source path.
                var startFolder = await _pickerPreferenceService.TryGetStartFolderAsync(
                    StorageProvider,
                    "Picker.SourceFolder.LastPath",
                    _model.SourcePath);

                var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Seleziona cartella sorgente",
                    SuggestedStartLocation = startFolder
                });

                // An empty list means the picker was cancelled, so the model and the remembered
                // path stay unchanged.
                if (folders.Count > 0)
                {
                    // Folder paths get a trailing separator, so a chosen C:\Photos is stored as
                    // C:\Photos\; the destination and models folders follow the same rule, while
                    // the file paths below do not.
                    _model.SourcePath = folders[0].Path.LocalPath + Path.DirectorySeparatorChar;
                    _pickerPreferenceService.RememberPath("Picker.SourceFolder.LastPath", _model.SourcePath);
                }
            };

            _model.SelectDestinationFolderRequested += async (_, _) =>
            {
                var startFolder = await _pickerPreferenceService.TryGetStartFolderAsync(
                    StorageProvider,
                    "Picker.DestinationFolder.LastPath",
                    _model.DestinationPath);

                var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Seleziona cartella destinazione",
                    SuggestedStartLocation = startFolder
                });

                if (folders.Count > 0)
                {
                    _model.DestinationPath = folders[0].Path.LocalPath + Path.DirectorySeparatorChar;
                    _pickerPreferenceService.RememberPath("Picker.DestinationFolder.LastPath", _model.DestinationPath);
                }
            };

            _model.SelectLogoFileRequested += async (_, _) =>
            {
                var startFolder = await _pickerPreferenceService.TryGetStartFolderAsync(
                    StorageProvider,
                    "Picker.LogoFile.LastPath",
                    _model.LogoFile);

                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Seleziona logo",
                    SuggestedStartLocation = startFolder,
                    FileTypeFilter = new List<FilePickerFileType>
                    {
                        new("Immagini")
                        {
                            // Only these image extensions are offered for the logo.
                            Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif" }
                        }
                    }
                });

                if (files.Count > 0)
                {
                    _model.LogoFile = files[0].Path.LocalPath;
                    _pickerPreferenceService.RememberPath("Picker.LogoFile.LastPath", _model.LogoFile);
                }
            };

            _model.SelectModelsFolderRequested += async (_, _) =>
            {
                var startFolder = await _pickerPreferenceService.TryGetStartFolderAsync(
                    StorageProvider,
                    "Picker.ModelsFolder.LastPath",
                    _model.ModelsFolderPath);

                var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Seleziona cartella modelli",
                    SuggestedStartLocation = startFolder
                });

                if (folders.Count > 0)
                {
                    _model.ModelsFolderPath = folders[0].Path.LocalPath + Path.DirectorySeparatorChar;
                    _pickerPreferenceService.RememberPath("Picker.ModelsFolder.LastPath", _model.ModelsFolderPath);
                }
            };

            _model.SelectCsvOutputRequested += async (_, _) =>
            {
                var startFolder = await _pickerPreferenceService.TryGetStartFolderAsync(
                    StorageProvider,
                    "Picker.CsvOutput.LastPath",
                    _model.CsvOutputPath);

                // The save picker returns null on cancel rather than an empty list, hence the null
                // check below.
                var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Salva CSV",
                    DefaultExtension = "csv",
                    FileTypeChoices = new List<FilePickerFileType>
                    {
                        new("CSV") { Patterns = new[] { "*.csv" } }
                    },
                    SuggestedStartLocation = startFolder
                });

                if (file is null)
                {
                    return;
                }

                _model.CsvOutputPath = file.Path.LocalPath;
                _pickerPreferenceService.RememberPath("Picker.CsvOutput.LastPath", _model.CsvOutputPath);
            };

            _model.SaveSettingsRequested += async (_, _) =>
            {
                // No model property holds a settings path, so null is passed and the start folder
                // comes only from the remembered key.
                var startFolder = await _pickerPreferenceService.TryGetStartFolderAsync(
                    StorageProvider,
                    "Picker.SettingsFile.LastPath",
                    null);

                var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Salva impostazioni",
                    DefaultExtension = "xml",
                    FileTypeChoices = new List<FilePickerFileType>
                    {
                        new("Setup") { Patterns = new[] { "*.xml" } }
                    },
                    SuggestedStartLocation = startFolder
                });

                if (file is not null)
                {
                    // The paths are remembered only after the save finishes without throwing.
                    await _model.SaveSettingsToFileAsync(file.Path.LocalPath);
                    _pickerPreferenceService.RememberPath("Picker.SettingsFile.LastPath", file.Path.LocalPath);
                    // Settings.LastFilePath is the value TryLoadLastSettingsOnStartupAsync reads
                    // on the next start, so the file saved last is reloaded automatically.
                    _pickerPreferenceService.RememberValue("Settings.LastFilePath", file.Path.LocalPath);
                }
            };

            _model.LoadSettingsRequested += async (_, _) =>
            {
                var startFolder = await _pickerPreferenceService.TryGetStartFolderAsync(
                    StorageProvider,
                    "Picker.SettingsFile.LastPath",
                    null);

                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Carica impostazioni",
                    FileTypeFilter = new List<FilePickerFileType>
                    {
                        new("Setup") { Patterns = new[] { "*.xml" } }
                    },
                    SuggestedStartLocation = startFolder
                });

                if (files.Count > 0)
                {
                    // As with saving, both keys are updated only once loading succeeds, so a file
                    // that fails to load is not reopened at the next start.
                    await _model.LoadSettingsFromFileAsync(files[0].Path.LocalPath);
                    _pickerPreferenceService.RememberPath("Picker.SettingsFile.LastPath", files[0].Path.LocalPath);
                    _pickerPreferenceService.RememberValue("Settings.LastFilePath", files[0].Path.LocalPath);
                }
            };

            _model.SelectColorRequested += async (_, _) =>
            {
                // A null result means the dialog was cancelled, and the current colour is kept.
                var chosen = await ShowColorDialogAsync("Colore testo", _model.TextColorRGB);
                if (chosen != null)
                {
                    _model.TextColorRGB = chosen;
                }
            };

            _model.SelectTransparentColorRequested += async (_, _) =>
            {
                var chosen = await ShowColorDialogAsync("Colore trasparente", _model.TransparentColor);
                if (chosen != null)
                {
                    _model.TransparentColor = chosen;
                }
            };

            _model.ShowMessageRequested += async (_, args) =>
            {
                // The event argument is a pair: Item1 is the dialog title and Item2 the message.
                await ShowMessageDialogAsync(args.Item1, args.Item2);
            };
        }

        /// <summary>
        /// Reloads the settings file remembered under Settings.LastFilePath, dropping that entry
        /// when the file no longer exists and reporting a failed load in a dialog.
        /// </summary>
        private async Task TryLoadLastSettingsOnStartupAsync()
        {
            if (_startupSettingsRestoreAttempted)
            {
                return;
            }

            // Set before the first await, so a second Opened arriving while loading returns at
            // once.
            _startupSettingsRestoreAttempted = true;

            string? lastSettingsFile = _pickerPreferenceService.GetRememberedValue("Settings.LastFilePath");
            if (string.IsNullOrWhiteSpace(lastSettingsFile))
            {
                return;
            }

            if (!File.Exists(lastSettingsFile))
            {
                // A vanished file is forgotten, so it is not looked for again on later starts.
                _pickerPreferenceService.ForgetValue("Settings.LastFilePath");
                return;
            }

            // A load error is shown instead of escaping the Opened handler; the remembered value
            // is kept, so the same file is tried again next time.
            try
            {
                await _model.LoadSettingsFromFileAsync(lastSettingsFile);
                _pickerPreferenceService.RememberPath("Picker.SettingsFile.LastPath", lastSettingsFile);
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost exception, whose message is usually the
                // most specific.
                await ShowMessageDialogAsync("Impostazioni", "Impossibile caricare il file impostazioni automatico:\n" + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Closing cannot wait for async work, so this handler cancels the close, stops the
        /// workers, then closes the window itself.
        /// </summary>
        private async void AvaloniaMainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Passes through when nothing is running, or when this is the Closing raised by the
            // Close() call in the finally block below.
            if (_isStoppingFaceEncoderForClose || (!_model.IsFaceEncoderRunning && !_model.IsFaceMatcherRunning))
            {
                return;
            }

            // Must be set before the first await: the handler returns to the caller there, and the
            // window reads Cancel at that point.
            e.Cancel = true;
            _isStoppingFaceEncoderForClose = true;

            try
            {
                // The matcher is stopped first, then the encoder, each awaited to completion
                // before the next check.
                if (_model.IsFaceMatcherRunning)
                {
                    await _model.StopFaceMatcherAsync("Arresto face matcher in chiusura...");
                }

                if (_model.IsFaceEncoderRunning)
                {
                    await _model.StopFaceEncoderAsync("Arresto face encoder in chiusura...");
                }
            }
            finally
            {
                // Close() raises Closing at once, which the set flag lets through; the flag is
                // cleared afterwards so that, if that Closing is cancelled elsewhere, a later close
                // attempt stops any running encoder or matcher again. This sits in finally so that
                // even if a stop throws, the window still closes.
                Close();
                _isStoppingFaceEncoderForClose = false;
            }
        }

        private void ToggleTheme_Click(object? sender, RoutedEventArgs e)
        {
            _isDarkTheme = !_isDarkTheme;
            // The theme is applied application-wide; with no current Application only the flag and
            // button change.
            if (Application.Current is not null)
            {
                Application.Current.RequestedThemeVariant = _isDarkTheme
                    ? ThemeVariant.Dark
                    : ThemeVariant.Light;
            }

            UpdateThemeToggleButtonContent();
        }

        private void SyncThemeStateFromCurrentTheme()
        {
            // ActualThemeVariant is the resolved theme, so a theme taken from the system still
            // lands on the correct flag.
            _isDarkTheme = ActualThemeVariant == ThemeVariant.Dark;
            UpdateThemeToggleButtonContent();
        }

        private void UpdateThemeToggleButtonContent()
        {
            this.FindControl<Button>("ThemeToggleButton");
        }

        private async Task ShowMessageDialogAsync(string title, string message)
        {
            // A fixed 960 by 560 size with SizeToContent.Manual keeps the dialog the same size for
            // any message length; long text scrolls instead.
            var dialog = new Window
            {
                Title = title,
                Width = 960,
                Height = 560,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.Manual
            };

            // The callback captures the dialog so the OK button can close it, which completes the
            // awaited ShowDialog.
            dialog.Content = BuildMessageDialogContent(message, () => dialog.Close());

            await dialog.ShowDialog(this);
        }

        /// <summary>
        /// Opens a colour chooser seeded with the current value; OK gives the colour as "#RRGGBB",
        /// which the image code reads, and Annulla (or closing the window) gives null.
        /// </summary>
        private async Task<string?> ShowColorDialogAsync(string title, string? currentColor)
        {
            var dialog = new Window
            {
                Title = title,
                Width = 520,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.Height
            };

            // A null or unparsable current value starts the chooser at white; alpha is hidden
            // because the result keeps only red, green and blue.
            var colorView = new ColorView
            {
                Color = Color.TryParse(currentColor, out var initial) ? initial : Colors.White,
                IsAlphaVisible = false
            };
            // Each channel is formatted as two upper-case hex digits, so red 255, green 128, blue
            // 0 gives #FF8000.
            dialog.Content = BuildConfirmationDialogContent(colorView, "OK",
                () => dialog.Close($"#{colorView.Color.R:X2}{colorView.Color.G:X2}{colorView.Color.B:X2}"),
                () => dialog.Close(null));
            return await dialog.ShowDialog<string?>(this);
        }

        private async Task<bool> ShowConfirmationDialogAsync(string title, string message)
        {
            var dialog = new Window
            {
                Title = title,
                Width = 520,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.Height
            };

            // Passing a string selects the text overload, so the confirm button reads Sovrascrivi.
            dialog.Content = BuildConfirmationDialogContent(message, () => dialog.Close(true), () => dialog.Close(false));
            return await dialog.ShowDialog<bool>(this);
        }

        /// <summary>
        /// Shows the message in a scrollable monospace block above a right-aligned OK button that
        /// calls closeDialog.
        /// </summary>
        private static Control BuildMessageDialogContent(string message, Action closeDialog)
        {
            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 12
            };

            // Height 460 plus the margins and button fits inside the 560-pixel dialog; the
            // monospace font keeps column-aligned text in line.
            panel.Children.Add(new ScrollViewer
            {
                Height = 460,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = new TextBlock
                {
                    Text = message,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontFamily = new Avalonia.Media.FontFamily("Cascadia Mono, Consolas, monospace")
                }
            });

            var closeButton = new Button
            {
                Content = "OK",
                MinWidth = 88,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };
            closeButton.Click += (_, _) =>
            {
                closeDialog();
            };
            panel.Children.Add(closeButton);

            return panel;
        }

        /// <summary>
        /// Wraps the message at 460 pixels, which fits inside the 520-pixel dialog less its
        /// 16-pixel margins, and labels the confirm button Sovrascrivi.
        /// </summary>
        private static Control BuildConfirmationDialogContent(string message, Action confirmDialog, Action cancelDialog)
            => BuildConfirmationDialogContent(new TextBlock
            {
                Text = message,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 460
            }, "Sovrascrivi", confirmDialog, cancelDialog);

        /// <summary>
        /// The body above an Annulla button and a confirm button with the given text.
        /// </summary>
        private static Control BuildConfirmationDialogContent(Control body, string confirmText, Action confirmDialog, Action cancelDialog)
        {
            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 12
            };

            panel.Children.Add(body);

            // Right-aligned horizontal row with 8 pixels between the buttons.
            var actions = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Spacing = 8
            };

            var cancelButton = new Button
            {
                Content = "Annulla",
                MinWidth = 96
            };
            cancelButton.Click += (_, _) =>
            {
                cancelDialog();
            };

            var confirmButton = new Button
            {
                Content = confirmText,
                MinWidth = 96
            };
            confirmButton.Click += (_, _) =>
            {
                confirmDialog();
            };

            // Annulla is added first, so the confirm button sits at the far right of the row.
            actions.Children.Add(cancelButton);
            actions.Children.Add(confirmButton);
            panel.Children.Add(actions);

            return panel;
        }
    }
}
