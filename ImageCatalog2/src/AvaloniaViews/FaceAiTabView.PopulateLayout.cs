using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using IconPacks.Avalonia.Material;
using ImageCatalog_2.Controls;

namespace ImageCatalog_2.AvaloniaViews
{
    /// <summary>
    /// FaceAiTabView
    /// </summary>
    public partial class FaceAiTabView : UserControl
    {
        /// <summary>
        /// Builds the whole tab in code. serviceProvider is only handed on to LayoutTemplates.
        /// </summary>
        private static void PopulateLayout(IServiceProvider serviceProvider, FaceAiTabView view)
        {
            // Names are registered here while the tree is built. The scope is attached to the view
            // only at the end.
            var nameScope = new NameScope();

            // The preview image further down reads this resource back by key, so it must be added
            // before that image is built.
            view.Resources.Add("FilePathToBitmapConverter", LayoutTemplates.GetBitmapConverter(serviceProvider));

            // ---------- Encoder / Esecuzione ----------
            var encoderRunPanel = new StackPanel { Margin = new Thickness(4), Spacing = 6 };
            encoderRunPanel.Children.Add(Header("Face Recognition Encoder", 0));
            encoderRunPanel.Children.Add(Note("Esegue il face encoder usando la cartella Destinazione corrente come --images e genera automaticamente file .pkl e log nella cartella di output scelta.", 0.8));

            var optionsPanel = new WrapPanel();
            optionsPanel.Children.Add(new CheckBox
            {
                Content = "Ricorsivo (--recursive)",
                [!ToggleButton.IsCheckedProperty] = TwoWay("FaceRecursive"),
                Margin = new Thickness(0, 0, 12, 6)
            });
            optionsPanel.Children.Add(new CheckBox
            {
                Content = "Includi thumbnail (--include-tn)",
                [!ToggleButton.IsCheckedProperty] = TwoWay("FaceIncludeThumbnails"),
                Margin = new Thickness(0, 0, 12, 6)
            });
            optionsPanel.Children.Add(new CheckBox
            {
                Content = "Upsample (--upsample)",
                [!ToggleButton.IsCheckedProperty] = TwoWay("FaceUpsample"),
                Margin = new Thickness(0, 0, 12, 6)
            });
            // The user can tick GPU only while FaceGpuOptionEnabled is true. Its value still flows
            // both ways.
            optionsPanel.Children.Add(new CheckBox
            {
                Content = "Usa GPU",
                [!ToggleButton.IsCheckedProperty] = TwoWay("UseFaceGpu"),
                [!InputElement.IsEnabledProperty] = new Binding("FaceGpuOptionEnabled"),
                Margin = new Thickness(0, 0, 12, 6)
            });
            encoderRunPanel.Children.Add(optionsPanel);

            // Columns are: label, 120 px combo, label, 120 px text box, and the hint filling the
            // rest.
            var parallelismGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,120,Auto,120,*"),
                ColumnSpacing = 6
            };
            parallelismGrid.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                Text = "Parallelismo:",
                VerticalAlignment = VerticalAlignment.Center
            });
            parallelismGrid.Children.Add(new ComboBox
            {
                [Grid.ColumnProperty] = 1,
                [!ItemsControl.ItemsSourceProperty] = new Binding("FaceParallelismOptions"),
                [!SelectingItemsControl.SelectedItemProperty] = TwoWay("FaceParallelism")
            });
            parallelismGrid.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 2,
                Text = "Min size:",
                VerticalAlignment = VerticalAlignment.Center
            });
            // The minimum size is bound as text. The watermark only shows while the box is empty
            // and does not supply a value.
            parallelismGrid.Children.Add(new TextBox
            {
                [Grid.ColumnProperty] = 3,
                [!TextBox.TextProperty] = TwoWay("FaceMinSize"),
                Watermark = "35"
            });
            parallelismGrid.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 4,
                Text = "Usa --multicore in CPU e --multiprocess in GPU.",
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.75
            });
            encoderRunPanel.Children.Add(parallelismGrid);

            // Read-only, so the folder changes only through the picker. The matcher tab binds the
            // same DestinationPath with the same PreferenceKey, so both fields always show one
            // folder.
            encoderRunPanel.Children.Add(new PathPickerField
            {
                Label = "Sorgente:",
                [!PathPickerField.TextProperty] = TwoWay("DestinationPath"),
                IsTextReadOnly = true,
                PreferenceKey = "Picker.DestinationFolder.LastPath",
                PickerTitle = "Seleziona cartella sorgente Face Encoder",
                PickerMode = PathPickerSelectionMode.Folder,
                AppendDirectorySeparator = true
            });
            encoderRunPanel.Children.Add(Header("Output encodings", 4));
            encoderRunPanel.Children.Add(new PathPickerField
            {
                Label = "Cartella out:",
                [!PathPickerField.TextProperty] = TwoWay("FaceOutputFolderPath"),
                Watermark = "C:\\output\\face_encoder",
                PreferenceKey = "Picker.FaceOutputFolder.LastPath",
                PickerTitle = "Seleziona la cartella output per encodings e log",
                PickerMode = PathPickerSelectionMode.Folder
            });
            encoderRunPanel.Children.Add(Note("I file vengono creati come face_encodings_yyyyMMdd_HHmmss_nomecartella.pkl e encoder_log_yyyyMMdd_HHmmss_nomecartella.txt.", 0.75));

            var encoderCommandPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 8,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // The name is set on the control, but FindControl resolves it only through the
            // Register call below.
            var faceRunButton = new Button
            {
                Name = "FaceRunButton",
                [!Button.CommandProperty] = new Binding("StartFaceEncoderCommand"),
                Width = 176,
                Content = RunContent("IsFaceEncoderRunning", "Esegui Face Encoder")
            };
            // This string must match the name later looked up on the view.
            nameScope.Register("FaceRunButton", faceRunButton);
            encoderCommandPanel.Children.Add(faceRunButton);
            encoderCommandPanel.Children.Add(new Button
            {
                [!Button.CommandProperty] = new Binding("StopFaceEncoderCommand"),
                Width = 120,
                Content = IconContent(PackIconMaterialKind.Stop, 0xFFC62828, "Stop")
            });
            encoderCommandPanel.Children.Add(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("FaceStatusMessage"),
                TextWrapping = TextWrapping.Wrap
            });
            encoderRunPanel.Children.Add(encoderCommandPanel);

            // Columns are: label, 320 px path box, 120 px button, and empty space.
            var uploadGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,320,Auto,*"),
                ColumnSpacing = 6,
                Margin = new Thickness(0, 2, 0, 0)
            };
            uploadGrid.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                Text = "Upload:",
                VerticalAlignment = VerticalAlignment.Center
            });
            uploadGrid.Children.Add(new TextBox
            {
                [Grid.ColumnProperty] = 1,
                [!TextBox.TextProperty] = TwoWay("FaceUploadPath"),
                Watermark = "2026/05.MAGGIO/EMPOLI"
            });
            uploadGrid.Children.Add(new Button
            {
                [Grid.ColumnProperty] = 2,
                [!Button.CommandProperty] = new Binding("UploadFaceEncoderOutputCommand"),
                Width = 120,
                Content = IconContent(PackIconMaterialKind.Upload, 0xFF1565C0, "Upload")
            });
            encoderRunPanel.Children.Add(uploadGrid);

            encoderRunPanel.Children.Add(Header("Output comando", 6));
            // The name given here and the one registered must both equal the nameof used by the
            // FaceOutputTextBox property. Otherwise that property returns null.
            var faceOutputTextBox = OutputTextBox("FaceOutputTextBox", "FaceCommandOutput");
            nameScope.Register("FaceOutputTextBox", faceOutputTextBox);
            encoderRunPanel.Children.Add(faceOutputTextBox);

            // ---------- Encoder / Impostazioni ----------
            var settingsPanel = new StackPanel { Margin = new Thickness(4), Spacing = 8 };
            settingsPanel.Children.Add(Header("Cartella Face Encoder", 0));
            settingsPanel.Children.Add(Note("Seleziona la cartella base di face recognition", 0.8));
            settingsPanel.Children.Add(Note("L'app sceglie automaticamente face_encoder_cpu.exe o face_encoder_gpu.exe in base al checkbox GPU.", 0.75));
            settingsPanel.Children.Add(new PathPickerField
            {
                Label = "Percorso:",
                [!PathPickerField.TextProperty] = TwoWay("FaceExecutablePath"),
                Watermark = "C:\\tools\\Face_Recognition_Windows",
                PreferenceKey = "Picker.FaceExecutableFolder.LastPath",
                PickerTitle = "Seleziona la cartella Face Recognition Windows",
                PickerMode = PathPickerSelectionMode.Folder
            });
            settingsPanel.Children.Add(Header("SSH upload", 8));

            // There are seven rows: six label and box pairs, then the dry run checkbox.
            var sshGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
                RowSpacing = 6,
                ColumnSpacing = 8
            };
            sshGrid.Children.Add(GridLabel("Username:", 0));
            sshGrid.Children.Add(new TextBox
            {
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = 1,
                [!TextBox.TextProperty] = TwoWay("FaceSshUsername")
            });
            sshGrid.Children.Add(GridLabel("Password:", 1));
            // PasswordChar only masks what is drawn. The bound value is the plain text.
            sshGrid.Children.Add(new TextBox
            {
                [Grid.RowProperty] = 1,
                [Grid.ColumnProperty] = 1,
                [!TextBox.TextProperty] = TwoWay("FaceSshPassword"),
                PasswordChar = '*'
            });
            sshGrid.Children.Add(GridLabel("Server:", 2));
            sshGrid.Children.Add(new TextBox
            {
                [Grid.RowProperty] = 2,
                [Grid.ColumnProperty] = 1,
                [!TextBox.TextProperty] = TwoWay("FaceSshAddress"),
                Watermark = "example.org"
            });
            sshGrid.Children.Add(GridLabel("Porta:", 3));
            sshGrid.Children.Add(new TextBox
            {
                [Grid.RowProperty] = 3,
                [Grid.ColumnProperty] = 1,
                [!TextBox.TextProperty] = TwoWay("FaceSshPort"),
                Watermark = "22"
            });
            sshGrid.Children.Add(GridLabel("Path A:", 4));
            sshGrid.Children.Add(new TextBox
            {
                [Grid.RowProperty] = 4,
                [Grid.ColumnProperty] = 1,
                [!TextBox.TextProperty] = TwoWay("FaceSshPathA"),
                Watermark = "/mnt/da1/foto/"
            });
            sshGrid.Children.Add(GridLabel("Path B:", 5));
            sshGrid.Children.Add(new TextBox
            {
                [Grid.RowProperty] = 5,
                [Grid.ColumnProperty] = 1,
                [!TextBox.TextProperty] = TwoWay("FaceSshPathB"),
                Watermark = "/mnt/nas12/foto/"
            });
            // With no column set, the checkbox starts in column 0 and spans both columns.
            sshGrid.Children.Add(new CheckBox
            {
                [Grid.RowProperty] = 6,
                [Grid.ColumnSpanProperty] = 2,
                Content = "Dry run upload Face AI",
                [!ToggleButton.IsCheckedProperty] = TwoWay("FaceUploadDryRun")
            });
            settingsPanel.Children.Add(sshGrid);

            // ---------- Matcher Test ----------
            var matcherPanel = new StackPanel { Margin = new Thickness(4), Spacing = 6 };
            matcherPanel.Children.Add(Header("Face Matcher Test", 0));
            matcherPanel.Children.Add(Note("Esegue face_matcher.exe su un'immagine scelta a runtime e confronta i risultati con gli encodings .pkl. I match vengono poi risolti per nome file dentro la cartella Destinazione corrente per facilitare il debug visivo.", 0.8));
            matcherPanel.Children.Add(Header("Eseguibile matcher", 4));
            matcherPanel.Children.Add(new PathPickerField
            {
                Label = "Percorso:",
                [!PathPickerField.TextProperty] = TwoWay("FaceMatcherExecutablePath"),
                Watermark = "C:\\tools\\Face_Recognition_Windows\\face_matcher.exe",
                PreferenceKey = "Picker.FaceMatcherExecutable.LastPath",
                PickerTitle = "Seleziona face_matcher.exe",
                PickerMode = PathPickerSelectionMode.OpenFile,
                FileTypeName = "Eseguibile",
                FilePatterns = "*.exe"
            });
            matcherPanel.Children.Add(Header("Immagine da testare", 4));
            matcherPanel.Children.Add(new PathPickerField
            {
                Label = "Immagine:",
                [!PathPickerField.TextProperty] = TwoWay("FaceMatcherSelectedImagePath"),
                Watermark = "Percorso immagine da usare per il match",
                PreferenceKey = "Picker.FaceMatcherImage.LastPath",
                PickerTitle = "Seleziona immagine per il match",
                PickerMode = PathPickerSelectionMode.OpenFile,
                FileTypeName = "Immagini",
                FilePatterns = "*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp"
            });
            matcherPanel.Children.Add(Note("Questa immagine resta solo runtime e non viene salvata nel file impostazioni.", 0.75));

            var previewPanel = new StackPanel { Spacing = 4 };
            previewPanel.Children.Add(new TextBlock { Text = "Preview immagine selezionata", FontWeight = FontWeight.SemiBold });
            // 184 x 120, the same as the gallery cards, so the preview matches how results are
            // shown.
            previewPanel.Children.Add(new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new ImmutableSolidColorBrush(0xFF808080),
                Padding = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new Image
                {
                    Width = 184,
                    Height = 120,
                    Stretch = Stretch.UniformToFill,
                    [!Image.SourceProperty] = new Binding("FaceMatcherSelectedImagePath")
                    {
                        Converter = (IValueConverter)view.Resources["FilePathToBitmapConverter"]
                    }
                }
            });
            matcherPanel.Children.Add(previewPanel);

            // Bound to the same DestinationPath as the encoder's source field. A change here also
            // changes the encoder's source.
            matcherPanel.Children.Add(new PathPickerField
            {
                Label = "Destinazione attuale:",
                [!PathPickerField.TextProperty] = TwoWay("DestinationPath"),
                IsTextReadOnly = true,
                PreferenceKey = "Picker.DestinationFolder.LastPath",
                PickerTitle = "Seleziona cartella destinazione Face Matcher",
                PickerMode = PathPickerSelectionMode.Folder,
                AppendDirectorySeparator = true
            });
            matcherPanel.Children.Add(Header("Encodings e file di appoggio", 4));
            matcherPanel.Children.Add(new PathPickerField
            {
                Label = "Encodings .pkl:",
                [!PathPickerField.TextProperty] = TwoWay("FaceMatcherEncodingsPath"),
                Watermark = "Se vuoto usa l'ultimo .pkl in output encodings",
                PreferenceKey = "Picker.FaceMatcherEncodings.LastPath",
                PickerTitle = "Seleziona file encodings .pkl",
                PickerMode = PathPickerSelectionMode.OpenFile,
                FileTypeName = "Encodings",
                FilePatterns = "*.pkl"
            });
            matcherPanel.Children.Add(new PathPickerField
            {
                Label = "Risultato CSV:",
                [!PathPickerField.TextProperty] = TwoWay("FaceMatcherOutputPath"),
                Watermark = "Opzionale: file/cartella output CSV",
                PreferenceKey = "Picker.FaceMatcherOutput.LastPath",
                PickerTitle = "Seleziona output CSV del matcher",
                PickerMode = PathPickerSelectionMode.SaveFile,
                FileTypeName = "CSV",
                FilePatterns = "*.csv",
                DefaultExtension = "csv"
            });
            matcherPanel.Children.Add(new PathPickerField
            {
                Label = "Log matcher:",
                [!PathPickerField.TextProperty] = TwoWay("FaceMatcherLogPath"),
                Watermark = "Opzionale: file/cartella log txt",
                PreferenceKey = "Picker.FaceMatcherLog.LastPath",
                PickerTitle = "Seleziona log TXT del matcher",
                PickerMode = PathPickerSelectionMode.SaveFile,
                FileTypeName = "Log",
                FilePatterns = "*.txt;*.log",
                DefaultExtension = "txt"
            });

            var toleranceGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,100,*"),
                ColumnSpacing = 6
            };
            toleranceGrid.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                Text = "Tolleranza:",
                VerticalAlignment = VerticalAlignment.Center
            });
            // The range in the hint beside this box is not enforced here. Any text reaches
            // FaceMatcherTolerance.
            toleranceGrid.Children.Add(new TextBox
            {
                [Grid.ColumnProperty] = 1,
                [!TextBox.TextProperty] = TwoWay("FaceMatcherTolerance"),
                Watermark = "0.50"
            });
            toleranceGrid.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 2,
                Text = "Range utile: 0.35 - 0.75. Più bassa = match più restrittivo, più alta = più permissivo.",
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.75
            });
            matcherPanel.Children.Add(toleranceGrid);

            var matcherCommandPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 8,
                Margin = new Thickness(0, 6, 0, 0)
            };
            matcherCommandPanel.Children.Add(new Button
            {
                [!Button.CommandProperty] = new Binding("StartFaceMatcherCommand"),
                Width = 176,
                Content = RunContent("IsFaceMatcherRunning", "Avvia Face Matcher")
            });
            matcherCommandPanel.Children.Add(new Button
            {
                [!Button.CommandProperty] = new Binding("StopFaceMatcherCommand"),
                Width = 120,
                Content = IconContent(PackIconMaterialKind.Stop, 0xFFC62828, "Stop")
            });
            matcherCommandPanel.Children.Add(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("FaceMatcherStatusMessage"),
                TextWrapping = TextWrapping.Wrap
            });
            matcherPanel.Children.Add(matcherCommandPanel);

            matcherPanel.Children.Add(Header("Output comando", 6));
            var faceMatcherOutputTextBox = OutputTextBox("FaceMatcherOutputTextBox", "FaceMatcherCommandOutput");
            nameScope.Register("FaceMatcherOutputTextBox", faceMatcherOutputTextBox);
            matcherPanel.Children.Add(faceMatcherOutputTextBox);

            matcherPanel.Children.Add(Header("Risultati", 8));
            // Columns are not generated, so only the five defined below appear.
            var resultsGrid = new DataGrid
            {
                [!DataGrid.ItemsSourceProperty] = new Binding("FaceMatcherResults"),
                IsReadOnly = true,
                AutoGenerateColumns = false,
                CanUserResizeColumns = true,
                MinHeight = 220
            };
            // Direct and Bubble together let a double tap raised on the grid itself, or bubbling
            // up from a cell, reach the handler.
            resultsGrid.AddHandler(InputElement.DoubleTappedEvent, view.FaceMatcherResults_DoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            resultsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "File",
                Binding = new Binding("PhotoId"),
                Width = new DataGridLength(2, DataGridLengthUnitType.Star)
            });
            resultsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Score",
                Binding = new Binding("ScoreDisplay"),
                Width = DataGridLength.Auto
            });
            resultsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Trovato in destinazione",
                Binding = new Binding("ResolvedImagePath"),
                Width = new DataGridLength(3, DataGridLengthUnitType.Star)
            });
            // A template column, so each row gets its own cell from BuildCandidateCountCell, bound
            // to that row's CandidateCount.
            resultsGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Candidati",
                Width = DataGridLength.Auto,
                CellTemplate = new FuncDataTemplate<object>((_, _) => LayoutTemplates.BuildCandidateCountCell(serviceProvider))
            });
            resultsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Debug",
                Binding = new Binding("DebugSummary"),
                Width = new DataGridLength(4, DataGridLengthUnitType.Star)
            });
            matcherPanel.Children.Add(resultsGrid);

            matcherPanel.Children.Add(Header("Gallery match risolti", 8));
            // Uses the same source as the grid, so the table and the gallery always list the same
            // results.
            matcherPanel.Children.Add(new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("FaceMatcherResults"),
                ItemsPanel = new FuncTemplate<Panel>(() => LayoutTemplates.BuildGalleryPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => LayoutTemplates.BuildGalleryCard(serviceProvider))
            });

            // ---------- Tabs ----------
            var encoderTabs = new TabControl { Margin = new Thickness(0, 4, 0, 0) };
            // Each inner tab scrolls by itself. That is why the outer Encoder tab below is not
            // wrapped in a ScrollViewer.
            encoderTabs.Items.Add(new TabItem { Header = "Esecuzione", Content = new ScrollViewer { Content = encoderRunPanel } });
            encoderTabs.Items.Add(new TabItem { Header = "Impostazioni", Content = new ScrollViewer { Content = settingsPanel } });

            var mainTabs = new TabControl { Margin = new Thickness(4) };
            mainTabs.Items.Add(new TabItem { Header = "Encoder", Content = encoderTabs });
            mainTabs.Items.Add(new TabItem { Header = "Matcher Test", Content = new ScrollViewer { Content = matcherPanel } });

            view.Content = mainTabs;

            // The scope goes on the view only after every control has been registered. No names
            // can be registered after Complete.
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();

            // Used for every field the user edits, so input goes back to the view model.
            static Binding TwoWay(string path) => new Binding(path) { Mode = BindingMode.TwoWay };

            static TextBlock Header(string text, double topMargin) => new TextBlock
            {
                Text = text,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, topMargin, 0, 0)
            };

            static TextBlock Note(string text, double opacity) => new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Opacity = opacity
            };

            static TextBlock GridLabel(string text, int row) => new TextBlock
            {
                [Grid.RowProperty] = row,
                [Grid.ColumnProperty] = 0,
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The play icon is always shown. The spinner appears only while the bool at
            // runningPath is true.
            static StackPanel RunContent(string runningPath, string text)
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(new PackIconMaterial
                {
                    Kind = PackIconMaterialKind.Play,
                    Width = 16,
                    Height = 16,
                    Foreground = new ImmutableSolidColorBrush(0xFF2E7D32)
                });
                panel.Children.Add(new ProgressBar
                {
                    Width = 18,
                    Height = 18,
                    IsIndeterminate = true,
                    [!Visual.IsVisibleProperty] = new Binding(runningPath),
                    ShowProgressText = false,
                    VerticalAlignment = VerticalAlignment.Center
                });
                panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
                return panel;
            }

            // color is ARGB, top byte alpha: 0xFFC62828 has alpha FF, so it is fully opaque.
            static StackPanel IconContent(PackIconMaterialKind kind, uint color, string text)
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 6
                };
                panel.Children.Add(new PackIconMaterial
                {
                    Kind = kind,
                    Width = 16,
                    Height = 16,
                    Foreground = new ImmutableSolidColorBrush(color)
                });
                panel.Children.Add(new TextBlock { Text = text });
                return panel;
            }

            // The fixed 220 px height makes long output scroll inside the box instead of growing
            // the page. Fonts are tried in order, and the first one installed is used.
            static TextBox OutputTextBox(string name, string textPath) => new TextBox
            {
                Name = name,
                [!TextBox.TextProperty] = new Binding(textPath),
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                Height = 220,
                [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto,
                [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto
            };
        }
    }
}
