/*
 * Backs the main settings window of an image catalog tool. It holds the UI-bound settings, runs
 * the photo processing coordinator and the OCR number extraction, drives two external face
 * programs (an encoder and a matcher), and uploads encoder output with scp through PowerShell.
 * Most settings live in five child view models whose PropertyChanged events are re-raised here
 * under the same names, so bindings on this class see them. Long work runs off the UI thread and
 * pushes state back through InvokeOnUiThreadAsync, which goes through UiInvoker when a host sets
 * it. For each face program there is a Process field guarded by its own lock, a one-second watcher
 * task that reconciles the running flag, and a log tailer that streams lines into the visible
 * output.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Input;
using ImageCatalog_2;
using ObraBex.Core;
using AutoMapper;
using ImageCatalog_2.Commands;
using ImageCatalog_2.Models;
using ImageCatalog_2.Services;
using ImageCatalog_2.ViewModels;
using DalveRio;
using Microsoft.Extensions.Logging;
using SixLabors.Fonts;

namespace ImageCatalog_2
{
    public class DataModel : ViewModelBase
    {
        #region Constructor
        #region Campi privati
        private readonly ITestService _testService;
        private readonly ILogger<DataModel> _logger;
        private readonly ISettingsService _settingsService;
        private readonly ImageCreationService _imageCreationService;
        private readonly IAiExtractionService _aiExtractionService;
        private readonly IImageProcessingCoordinator _imageProcessingCoordinator;
        private readonly PickerPreferenceService _pickerPreferenceService;
        /// <summary>
        /// The five child view models are created in the constructor, not injected. Most public
        /// properties of this class only forward to them, and their change events are re-raised
        /// here, so a new property added to a child shows up on this object under the same name.
        /// </summary>
        private readonly ProcessingStateViewModel _processing;
        private readonly PathSettingsViewModel _paths;
        private readonly AiSettingsViewModel _ai;
        private readonly RaceUploadSettingsViewModel _raceUpload;
        private readonly VisualSettingsViewModel _visual;

        /// <summary>
        /// Concrete AsyncCommand references are kept beside the ICommand properties because only
        /// the concrete type has RaiseCanExecuteChanged. The Update...CommandStates methods call it
        /// whenever running or upload state changes, so the bound buttons re-query their
        /// predicates.
        /// </summary>
        private readonly AsyncCommand _startFaceEncoderCommand;
        private readonly AsyncCommand _stopFaceEncoderCommand;
        private readonly AsyncCommand _uploadFaceEncoderOutputCommand;
        private readonly AsyncCommand _startFaceMatcherCommand;
        private readonly AsyncCommand _stopFaceMatcherCommand;
        /// <summary>
        /// Each lock guards one Process field. That field is written by the run methods and read or
        /// cleared by the watcher tasks, the Exited handlers and the stop methods, which can run on
        /// different threads.
        /// </summary>
        private readonly object _faceEncoderProcessLock = new();
        private readonly object _faceMatcherProcessLock = new();
        private readonly PicSettings _picSettings;
        private readonly IMapper _mapper;
        /// <summary>
        /// Title passed to ConfirmAiCsvOverwriteAsync when an OCR run would replace an existing CSV
        /// file.
        /// </summary>
        private const string AiCsvOverwriteDialogTitle = "File CSV gia esistente";
        /// <summary>
        /// Relative upload path: four digits, a slash, a two-digit month from 01 to 12, a dot and a
        /// segment, then one more segment, with no further slashes or backslashes. For example,
        /// 1234/05.abc/def matches, while 1234/13.abc/def and 1234/05.abc/def/ghi do not.
        /// </summary>
        private static readonly Regex FaceUploadPathRegex = new(
            @"^\d{4}/(?:0[1-9]|1[0-2])\.[^/\\]+/[^/\\]+$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Process of the current run. It is set after a successful start and cleared in that run's
        /// finally. The run method owns and disposes it, and other code only reads it under the
        /// lock.
        /// </summary>
        private Process? _faceEncoderProcess;
        private Process? _faceMatcherProcess;
        /// <summary>
        /// Session watcher. EnsureFaceEncoderWatcherStarted creates it the first time an encoder
        /// starts, and later runs keep reusing the same task.
        /// </summary>
        private CancellationTokenSource? _faceEncoderWatcherTokenSource;
        private Task? _faceEncoderWatcherTask;
        /// <summary>
        /// Log tailer for one run. StartFaceEncoderLogWatcher replaces it, and
        /// StopFaceEncoderLogWatcherAsync cancels it, awaits it and clears it.
        /// </summary>
        private CancellationTokenSource? _faceEncoderLogWatcherTokenSource;
        private Task? _faceEncoderLogWatcherTask;
        private CancellationTokenSource? _faceMatcherWatcherTokenSource;
        private Task? _faceMatcherWatcherTask;
        private CancellationTokenSource? _faceMatcherLogWatcherTokenSource;
        private Task? _faceMatcherLogWatcherTask;
        /// <summary>
        /// Set after the first successful start. Until then the watchers skip their checks and
        /// ComputeIsFaceEncoderRunning does not scan system processes, so a copy of the executable
        /// that was already running is not reported before a run here.
        /// </summary>
        private bool _hasStartedFaceEncoderInSession;
        private bool _hasStartedFaceMatcherInSession;
        /// <summary>
        /// While true, SetFaceSshPreferenceValue and SetFaceSshPreferenceBoolValue update the view
        /// model but do not write to the preference store. This prevents loaded values from being
        /// stored again.
        /// </summary>
        private bool _isLoadingFaceSshUserPreferences;
        /// <summary>
        /// Incremented for each GPU check that is queued. A check applies its result only if the
        /// counter still holds the number it started with. Example: checks 4 and 5 overlap, and if
        /// 4 finishes last it sees 5 and returns without changing anything.
        /// </summary>
        private int _numberAiGpuRefreshVersion;
        /// <summary>
        /// True from queueing a GPU check until its result or failure is applied. During that
        /// window SetUseNumberAiGpu accepts true even though the option is not yet enabled.
        /// </summary>
        private volatile bool _numberAiGpuValidationPending;
        private string _lastFaceEncoderOutputFilePath = string.Empty;
        private CancellationTokenSource? _mainToken;
        private bool _uiEnabled = true;
        private int _chunkSize;
        private int _threadsCount;
        private int _filesPerFolder = 99;
        private string _folderSuffix = "";
        private int _counterDigits = 2;
        private bool _createThumbnails = true;
        private bool _automaticRotation;
        private bool _forceJpeg;
        private bool _removeExifData;
        private bool _updateSubdirectories;
        private bool _createSubfolders;
        private bool _addTime;
        private bool _addRaceTime;
        private bool _showDate;
        private bool _showPhotoNumber;
        private bool _shutdownSystem;
        private string _verticalPosition = "Basso";
        private string _horizontalAlignment = "Centro";
        private string _logoHorizontalPosition = "Destra";
        private string _logoVerticalPosition = "Basso";
        private bool _useProgressiveNumbering = true;
        private bool _useFileNumbering;
        private bool _useParallelProcessing = true;
        private bool _useSequentialProcessing;
        private bool _addTimeToThumbnails;
        private bool _showFileNameOnThumbnails;
        private bool _addTextToThumbnails;
        private bool _addRaceTimeToThumbnails;
        private bool _addNumberAndTimeToThumbnails;
        /// <summary>
        /// Single source of truth for the thumbnail overlay. The AddTextToThumbnails,
        /// AddTimeToThumbnails, ShowFileNameOnThumbnails, AddNumberAndTimeToThumbnails and
        /// AddRaceTimeToThumbnails properties are read from it, so at most one of them is true at a
        /// time.
        /// </summary>
        private ThumbnailOptionEnum _thumbnailOption = ThumbnailOptionEnum.None;
        private DateTime _raceStartDate = DateTime.Now;
        private string _timeLabel = "";
        private string _bigPhotoSuffix = "";
        private string _appVersion = string.Empty;


        #endregion

        #region Comandi
        /// <summary>
        /// Command properties assigned once in the constructor. The async ones are AsyncCommand
        /// instances, whose default disables CanExecute while their own delegate is running.
        /// </summary>
        public ICommand TestCommand { get; }
        public ICommand AsyncTestCommand { get; }
        public ICommand AsyncCancelOperationCommand { get; }
        public ICommand ProcessImagesCommand { get; }
        public ICommand SelectSourceFolderCommand { get; }
        public ICommand SelectDestinationFolderCommand { get; }
        public ICommand SelectLogoFileCommand { get; }
        public ICommand SaveSettingsCommand { get; }
        public ICommand LoadSettingsCommand { get; }
        public ICommand SelectColorCommand { get; }
        public ICommand SelectTransparentColorCommand { get; }
        public ICommand SelectModelsFolderCommand { get; }
        public ICommand SelectCsvOutputCommand { get; }
        public ICommand StartAiCommand { get; }
        public ICommand StartFaceEncoderCommand { get; }
        public ICommand StopFaceEncoderCommand { get; }
        public ICommand UploadFaceEncoderOutputCommand { get; }
        public ICommand StartFaceMatcherCommand { get; }
        public ICommand StopFaceMatcherCommand { get; }

        /// <summary>
        /// Filled once at construction from the installed font families. It is empty if enumerating
        /// them throws.
        /// </summary>
        public List<string> AvailableFonts { get; }
        /// <summary>
        /// Choices offered for text placement. The defaults of _verticalPosition and
        /// _horizontalAlignment are entries of these lists.
        /// </summary>
        public List<string> VerticalPositions { get; } = new List<string> { "Alto", "Centro", "Basso" };
        public List<string> HorizontalAlignments { get; } = new List<string> { "Sinistra", "Centro", "Destra" };
        #endregion

        #region Constructor Injection
        /// <summary>
        /// Order in the constructor: the child view models and their handlers exist before any
        /// property is touched, the commands are created before LoadFaceSshUserPreferences raises
        /// AI change events that call RaiseCanExecuteChanged, and the GPU check and executable
        /// probing run last against the values already present.
        /// </summary>
        [CLSCompliant(false)]
        public DataModel(
            ITestService testService,
            ISettingsService settingsService,
            ImageCreationService imageCreationService,
            IAiExtractionService aiExtractionService,
            IImageProcessingCoordinator imageProcessingCoordinator,
            PicSettings picSettings,
            IMapper mapper,
            ILogger<DataModel> logger,
            IVersionProvider? versionProvider = null,
            PickerPreferenceService? pickerPreferenceService = null)
        {
            _testService = testService;
            _logger = logger;
            _settingsService = settingsService;
            _imageCreationService = imageCreationService;
            _aiExtractionService = aiExtractionService;
            _imageProcessingCoordinator = imageProcessingCoordinator;
            // The preference service is optional. The null-forgiving operator only quiets the
            // compiler, and each method that uses the service checks for null first.
            _pickerPreferenceService = pickerPreferenceService!;
            _processing = new ProcessingStateViewModel();
            // After this subscription, every named change in the child is re-raised on this object
            // under the same property name.
            _processing.PropertyChanged += OnProcessingPropertyChanged;
            _paths = new PathSettingsViewModel();
            _paths.PropertyChanged += OnPathsPropertyChanged;
            _ai = new AiSettingsViewModel();
            _ai.PropertyChanged += OnAiPropertyChanged;
            _raceUpload = new RaceUploadSettingsViewModel();
            _raceUpload.PropertyChanged += OnRaceUploadPropertyChanged;
            _visual = new VisualSettingsViewModel();
            _visual.PropertyChanged += OnVisualPropertyChanged;
            _picSettings = picSettings;
            _mapper = mapper;
            // Empty when no version provider is passed.
            AppVersion = versionProvider?.GetVersionString() ?? string.Empty;

            // Inizializza i comandi
            TestCommand = new RelayCommand(Test);
            // AsyncCommand uses its default of no concurrent execution, so a second click while
            // the task is still running is refused by CanExecute.
            AsyncTestCommand = new AsyncCommand(TestAsync);
            AsyncCancelOperationCommand = new AsyncCommand(CancelOperation);
            ProcessImagesCommand = new AsyncCommand(ProcessImages);
            SelectModelsFolderCommand = new RelayCommand(SelectModelsFolder);
            SelectCsvOutputCommand = new RelayCommand(SelectCsvOutput);
            StartAiCommand = new AsyncCommand(StartAiAsync);
            // The face start and stop commands add predicates based on the running flags.
            // OnAiPropertyChanged re-evaluates them whenever the AI view model changes.
            _startFaceEncoderCommand = new AsyncCommand(RunFaceEncoderAsync, CanRunFaceEncoder);
            // AsyncCommand takes a parameterless Func<Task>, so the stop reason is bound in a
            // lambda. The reason becomes FaceStatusMessage while the stop is in progress.
            _stopFaceEncoderCommand = new AsyncCommand(() => StopFaceEncoderAsync("Arresto richiesto dall'utente."), CanStopFaceEncoder);
            _uploadFaceEncoderOutputCommand = new AsyncCommand(UploadFaceEncoderOutputAsync, CanUploadFaceEncoderOutput);
            _startFaceMatcherCommand = new AsyncCommand(RunFaceMatcherAsync, CanRunFaceMatcher);
            _stopFaceMatcherCommand = new AsyncCommand(() => StopFaceMatcherAsync("Arresto richiesto dall'utente."), CanStopFaceMatcher);
            StartFaceEncoderCommand = _startFaceEncoderCommand;
            StopFaceEncoderCommand = _stopFaceEncoderCommand;
            UploadFaceEncoderOutputCommand = _uploadFaceEncoderOutputCommand;
            StartFaceMatcherCommand = _startFaceMatcherCommand;
            StopFaceMatcherCommand = _stopFaceMatcherCommand;
            SelectSourceFolderCommand = new RelayCommand(SelectSourceFolder);
            SelectDestinationFolderCommand = new RelayCommand(SelectDestinationFolder);
            SelectLogoFileCommand = new RelayCommand(SelectLogoFile);
            SaveSettingsCommand = new RelayCommand(SaveSettings);
            LoadSettingsCommand = new RelayCommand(LoadSettings);
            SelectColorCommand = new RelayCommand(SelectColor);
            SelectTransparentColorCommand = new RelayCommand(SelectTransparentColor);
            AvailableFonts = LoadAvailableFonts();
            // Copies remembered SSH and dry-run values into the AI view model. It does nothing
            // without a preference service.
            LoadFaceSshUserPreferences();
            // Starts a background GPU validation for OCR against the configured models folder and
            // returns before it finishes. A folder that is missing or incomplete disables the GPU
            // option at once.
            QueueRefreshNumberAiGpuCapabilities();
            // Probes which encoder builds exist at the configured path. It sets
            // FaceGpuOptionEnabled and may force UseFaceGpu on or off.
            RefreshFaceExecutableCapabilities();
        }

        /// <summary>
        /// UI entry point for OCR. It asks before overwriting an existing CSV, then extracts from
        /// the destination folder recursively. An invalid path only logs and returns, because
        /// failOnInvalidPath stays false. Cancellation and errors end up in NumberAiStatsSummary,
        /// and an error also raises a message.
        /// </summary>
        private async Task StartAiAsync()
        {
            // ConfigureAwait(false) lets the continuations run off the UI thread. That is why
            // every status update below goes through InvokeOnUiThreadAsync.
            if (!await ConfirmAiCsvOverwriteIfNeededAsync().ConfigureAwait(false))
            {
                await InvokeOnUiThreadAsync(() => NumberAiStatsSummary = "OCR annullato.").ConfigureAwait(false);
                return;
            }

            // Published through MainToken so that AsyncCancelOperationCommand can cancel this run.
            // It is reset to null in finally.
            MainToken = new CancellationTokenSource();
            try
            {
                await RunAiExtractionCoreAsync(MainToken.Token, true, true).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await InvokeOnUiThreadAsync(() => NumberAiStatsSummary = "OCR annullato.").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AI extraction failed");
                // A failed run with GPU enabled re-validates the GPU runtime. If the check fails,
                // the option is disabled and UseNumberAiGpu is turned off.
                if (UseNumberAiGpu)
                {
                    QueueRefreshNumberAiGpuCapabilities();
                }
                await InvokeOnUiThreadAsync(() => NumberAiStatsSummary = "Errore OCR: " + ex.GetBaseException().Message).ConfigureAwait(false);
                await ShowErrorMessageAsync("Errore AI", ex.GetBaseException().Message).ConfigureAwait(false);
            }
            finally
            {
                MainToken = null;
            }
        }

        /// <summary>
        /// Shared by StartAiAsync and RunNumberAiAsync. It resets the preview on the UI thread,
        /// then runs the extraction service with two callbacks that marshal each result and each
        /// progress update to the UI. At the end, progress shows 100 when any file was found and 0
        /// otherwise, together with the completion summary.
        /// </summary>
        private async Task RunAiExtractionCoreAsync(CancellationToken token, bool useDestination = false, bool recursive = false, bool failOnInvalidPath = false)
        {
            // With useDestination false the search starts from SourcePath.
            var searchRoot = useDestination ? DestinationPath : SourcePath;

            if (string.IsNullOrWhiteSpace(searchRoot) || !Directory.Exists(searchRoot))
            {
                _logger.LogWarning("AI extraction path invalid: {Path}", searchRoot);
                // RunNumberAiAsync passes true so that its caller gets a
                // DirectoryNotFoundException. StartAiAsync leaves it false and returns quietly.
                if (failOnInvalidPath)
                {
                    throw new DirectoryNotFoundException($"AI extraction path invalid: {searchRoot}");
                }
                return;
            }

            // The preview, progress and idle summary are reset before the service starts, so
            // results from an earlier run do not mix with the new ones.
            await InvokeOnUiThreadAsync(() =>
            {
                PreviewResults.Clear();
                AiProgress = 0;
                NumberAiStatsSummary = BuildNumberAiIdleSummary();
            }).ConfigureAwait(false);

            var summary = await _aiExtractionService.RunAsync(
                new AiExtractionRequest
                {
                    SearchRoot = searchRoot,
                    Recursive = recursive,
                    IncludeThumbnails = IncludeNumberAiThumbnails,
                    ModelsFolderPath = ModelsFolderPath,
                    UseGpu = UseNumberAiGpu,
                    WorkloadLevel = NumberAiWorkloadLevel,
                    CsvOutputPath = CsvOutputPath
                },
                token,
                result => InvokeOnUiThreadAsync(() =>
                {
                    // Results with blank text are not added to the preview list.
                    if (!string.IsNullOrWhiteSpace(result.Text))
                    {
                        PreviewResults.Add(result);
                    }
                }),
                progress => InvokeOnUiThreadAsync(() =>
                {
                    AiProgress = progress.PercentComplete;
                    NumberAiStatsSummary = BuildNumberAiProgressSummary(progress);
                })).ConfigureAwait(false);

            await InvokeOnUiThreadAsync(() =>
            {
                // Example: 0 files found gives AiProgress 0 and "Nessuna immagine trovata per
                // OCR."; 12 files gives 100 and the full completion line.
                AiProgress = summary.TotalFiles > 0 ? 100 : 0;
                NumberAiStatsSummary = BuildNumberAiCompletionSummary(summary);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Set by the host to run an action on its UI thread. When it is null, actions run directly
        /// on the thread-pool thread.
        /// </summary>
        public System.Action<System.Action>? UiInvoker { get; set; }

        /// <summary>
        /// First moves to the thread pool with Task.Run, then hands the action to UiInvoker. The
        /// returned task ends when UiInvoker returns, so it matches the action's completion only if
        /// the invoker runs it synchronously. An exception thrown there faults the returned task.
        /// </summary>
        private Task InvokeOnUiThreadAsync(System.Action action)
            => Task.Run(() =>
            {
                if (UiInvoker != null)
                {
                    UiInvoker(action);
                    return;
                }
                action();
            });


        #endregion

        #endregion

        #region Proprietà
        public AiSettingsViewModel Ai => _ai;
        public RaceUploadSettingsViewModel RaceUpload => _raceUpload;

        public bool ExtractNumbers
        {
            get => _ai.ExtractNumbers;
            set => _ai.ExtractNumbers = value;
        }

        /// <summary>
        /// Every assignment queues a new GPU validation for the new folder, and the version counter
        /// makes any older check's result be ignored.
        /// </summary>
        public string? ModelsFolderPath
        {
            get => _ai.ModelsFolderPath;
            set
            {
                _ai.ModelsFolderPath = value;
                QueueRefreshNumberAiGpuCapabilities();
            }
        }

        public string? CsvOutputPath
        {
            get => _ai.CsvOutputPath;
            set => _ai.CsvOutputPath = value;
        }

        /// <summary>
        /// Host-supplied yes/no dialog taking a title and a message. When none is set,
        /// ConfirmAiCsvOverwriteIfNeededAsync proceeds without asking.
        /// </summary>
        public Func<string, string, Task<bool>>? ConfirmAiCsvOverwriteAsync { get; set; }

        /// <summary>
        /// The setter goes through SetUseNumberAiGpu, which can refuse true while the GPU option is
        /// disabled and no validation is pending.
        /// </summary>
        public bool UseNumberAiGpu
        {
            get => _ai.UseNumberAiGpu;
            set => SetUseNumberAiGpu(value);
        }

        public bool NumberAiGpuOptionEnabled
        {
            get => _ai.NumberAiGpuOptionEnabled;
            private set => _ai.NumberAiGpuOptionEnabled = value;
        }

        public bool IncludeNumberAiThumbnails
        {
            get => _ai.IncludeNumberAiThumbnails;
            set => _ai.IncludeNumberAiThumbnails = value;
        }
        /// <summary>
        /// Values offered to the UI. NormalizeNumberAiWorkloadLevel and NormalizeFaceParallelism
        /// accept the same range 1–5.
        /// </summary>
        public IReadOnlyList<int> NumberAiWorkloadOptions { get; } = [1, 2, 3, 4, 5];
        public IReadOnlyList<int> FaceParallelismOptions { get; } = [1, 2, 3, 4, 5];

        /// <summary>
        /// Out-of-range levels are replaced by 3, not clamped. Both 0 and 7 become 3.
        /// </summary>
        public int NumberAiWorkloadLevel
        {
            get => _ai.NumberAiWorkloadLevel;
            set => _ai.NumberAiWorkloadLevel = NormalizeNumberAiWorkloadLevel(value);
        }

        public string NumberAiStatsSummary
        {
            get => _ai.NumberAiStatsSummary;
            private set => _ai.NumberAiStatsSummary = value;
        }

        /// <summary>
        /// Null becomes empty. Executable capabilities are refreshed even when the value is
        /// unchanged, so re-selecting the same folder picks up encoder builds added since the last
        /// check.
        /// </summary>
        public string FaceExecutablePath
        {
            get => _ai.FaceExecutablePath;
            set
            {
                var normalizedValue = value ?? string.Empty;
                if (string.Equals(_ai.FaceExecutablePath, normalizedValue, StringComparison.Ordinal))
                {
                    RefreshFaceExecutableCapabilities();
                    return;
                }

                _ai.FaceExecutablePath = normalizedValue;
                RefreshFaceExecutableCapabilities();
            }
        }

        public string FaceOutputFolderPath
        {
            get => _ai.FaceOutputFolderPath;
            set => _ai.FaceOutputFolderPath = value;
        }

        /// <summary>
        /// Stored trimmed. IsFaceUploadPathValid is announced here and the upload command is
        /// re-evaluated, so the button follows the regex check as the user types.
        /// </summary>
        public string FaceUploadPath
        {
            get => _ai.FaceUploadPath;
            set
            {
                _ai.FaceUploadPath = value?.Trim() ?? string.Empty;
                NotifyPropertyChanged(nameof(IsFaceUploadPathValid));
                UpdateFaceUploadCommandStates();
            }
        }

        /// <summary>
        /// Persisted under a fixed key as "True" or "False", and read back with bool.TryParse when
        /// preferences are loaded.
        /// </summary>
        public bool FaceUploadDryRun
        {
            get => _ai.FaceUploadDryRun;
            set => SetFaceSshPreferenceBoolValue(
                "FaceAI.Upload.DryRun",
                normalizedValue => _ai.FaceUploadDryRun = normalizedValue,
                value);
        }

        public bool IsFaceUploadPathValid => IsValidFaceUploadPath(FaceUploadPath);

        /// <summary>
        /// The SSH fields are trimmed before storing, except the password, which is kept as typed.
        /// Each one is remembered under its own key on every assignment outside of loading.
        /// </summary>
        public string FaceSshUsername
        {
            get => _ai.FaceSshUsername;
            set => SetFaceSshPreferenceValue(
                "FaceAI.Ssh.Username",
                normalizedValue => _ai.FaceSshUsername = normalizedValue,
                value?.Trim() ?? string.Empty);
        }

        public string FaceSshPassword
        {
            get => _ai.FaceSshPassword;
            set => SetFaceSshPreferenceValue(
                "FaceAI.Ssh.Password",
                normalizedValue => _ai.FaceSshPassword = normalizedValue,
                value ?? string.Empty);
        }

        public string FaceSshAddress
        {
            get => _ai.FaceSshAddress;
            set => SetFaceSshPreferenceValue(
                "FaceAI.Ssh.Address",
                normalizedValue => _ai.FaceSshAddress = normalizedValue,
                value?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Kept as text. TryBuildFaceUploadRequest parses it with the invariant culture and rejects
        /// anything outside 1–65535.
        /// </summary>
        public string FaceSshPort
        {
            get => _ai.FaceSshPort;
            set => SetFaceSshPreferenceValue(
                "FaceAI.Ssh.Port",
                normalizedValue => _ai.FaceSshPort = normalizedValue,
                value?.Trim() ?? string.Empty);
        }

        public string FaceSshPathA
        {
            get => _ai.FaceSshPathA;
            set => SetFaceSshPreferenceValue(
                "FaceAI.Ssh.PathA",
                normalizedValue => _ai.FaceSshPathA = normalizedValue,
                value?.Trim() ?? string.Empty);
        }

        public string FaceSshPathB
        {
            get => _ai.FaceSshPathB;
            set => SetFaceSshPreferenceValue(
                "FaceAI.Ssh.PathB",
                normalizedValue => _ai.FaceSshPathB = normalizedValue,
                value?.Trim() ?? string.Empty);
        }

        public bool IsFaceUploadRunning
        {
            get => _ai.IsFaceUploadRunning;
            private set => _ai.IsFaceUploadRunning = value;
        }

        public bool FaceRecursive
        {
            get => _ai.FaceRecursive;
            set => _ai.FaceRecursive = value;
        }

        public bool FaceIncludeThumbnails
        {
            get => _ai.FaceIncludeThumbnails;
            set => _ai.FaceIncludeThumbnails = value;
        }

        /// <summary>
        /// Stored as given. NormalizeFaceParallelism applies only when the encoder arguments are
        /// built, so a stored 0 runs with 3.
        /// </summary>
        public int FaceParallelism
        {
            get => _ai.FaceParallelism;
            set => _ai.FaceParallelism = value;
        }

        /// <summary>
        /// Stored as given. At run time a value of 0 or less becomes 35.
        /// </summary>
        public int FaceMinSize
        {
            get => _ai.FaceMinSize;
            set => _ai.FaceMinSize = value;
        }

        public bool FaceUpsample
        {
            get => _ai.FaceUpsample;
            set => _ai.FaceUpsample = value;
        }

        /// <summary>
        /// Read-only here. RefreshFaceExecutableCapabilities sets it to true only when both the CPU
        /// and the GPU encoder builds are found.
        /// </summary>
        public bool FaceGpuOptionEnabled => _ai.FaceGpuOptionEnabled;

        /// <summary>
        /// The setter goes through SetUseFaceGpu, which ignores changes while the GPU option is
        /// disabled and may adjust FaceUpsample.
        /// </summary>
        public bool UseFaceGpu
        {
            get => _ai.UseFaceGpu;
            set => SetUseFaceGpu(value);
        }

        public bool IsFaceEncoderRunning
        {
            get => _ai.IsFaceEncoderRunning;
            private set => _ai.IsFaceEncoderRunning = value;
        }

        public string FaceStatusMessage
        {
            get => _ai.FaceStatusMessage;
            private set => _ai.FaceStatusMessage = value;
        }

        public string FaceCommandOutput
        {
            get => _ai.FaceCommandOutput;
            private set => _ai.FaceCommandOutput = value;
        }

        public string FaceMatcherExecutablePath
        {
            get => _ai.FaceMatcherExecutablePath;
            set => _ai.FaceMatcherExecutablePath = value ?? string.Empty;
        }

        public string FaceMatcherEncodingsPath
        {
            get => _ai.FaceMatcherEncodingsPath;
            set => _ai.FaceMatcherEncodingsPath = value ?? string.Empty;
        }

        public string FaceMatcherOutputPath
        {
            get => _ai.FaceMatcherOutputPath;
            set => _ai.FaceMatcherOutputPath = value ?? string.Empty;
        }

        public string FaceMatcherLogPath
        {
            get => _ai.FaceMatcherLogPath;
            set => _ai.FaceMatcherLogPath = value ?? string.Empty;
        }

        /// <summary>
        /// Normalized on every assignment. Example: 0.812 rounds to 0.81 and is clamped to 0.75,
        /// 0.3 becomes 0.35, and NaN or infinity becomes 0.5.
        /// </summary>
        public double FaceMatcherTolerance
        {
            get => _ai.FaceMatcherTolerance;
            set => _ai.FaceMatcherTolerance = NormalizeFaceMatcherTolerance(value);
        }

        public string FaceMatcherSelectedImagePath
        {
            get => _ai.FaceMatcherSelectedImagePath;
            set => _ai.FaceMatcherSelectedImagePath = value ?? string.Empty;
        }

        public bool IsFaceMatcherRunning
        {
            get => _ai.IsFaceMatcherRunning;
            private set => _ai.IsFaceMatcherRunning = value;
        }

        public string FaceMatcherStatusMessage
        {
            get => _ai.FaceMatcherStatusMessage;
            private set => _ai.FaceMatcherStatusMessage = value;
        }

        public string FaceMatcherCommandOutput
        {
            get => _ai.FaceMatcherCommandOutput;
            private set => _ai.FaceMatcherCommandOutput = value;
        }

        public ObservableCollection<FaceMatcherResultItem> FaceMatcherResults => _ai.FaceMatcherResults;

        /// <summary>
        /// Race upload settings pass straight through to RaceUploadSettingsViewModel, and
        /// OnRaceUploadPropertyChanged re-raises their change events here.
        /// </summary>
        public string ApiLogin { get => _raceUpload.ApiLogin; set => _raceUpload.ApiLogin = value; }
        public string ApiPassword { get => _raceUpload.ApiPassword; set => _raceUpload.ApiPassword = value; }
        public string ApiRaceDescription { get => _raceUpload.ApiRaceDescription; set => _raceUpload.ApiRaceDescription = value; }
        public string ApiRaceTypeId { get => _raceUpload.ApiRaceTypeId; set => _raceUpload.ApiRaceTypeId = value; }
        public DateTime ApiRaceStartDate { get => _raceUpload.ApiRaceStartDate; set => _raceUpload.ApiRaceStartDate = value; }
        public DateTime ApiRaceEndDate { get => _raceUpload.ApiRaceEndDate; set => _raceUpload.ApiRaceEndDate = value; }
        public string ApiPathBase { get => _raceUpload.ApiPathBase; set => _raceUpload.ApiPathBase = value; }
        public string ApiLocalita { get => _raceUpload.ApiLocalita; set => _raceUpload.ApiLocalita = value; }
        public int ApiEventoInLineaIndex { get => _raceUpload.ApiEventoInLineaIndex; set => _raceUpload.ApiEventoInLineaIndex = value; }
        public int ApiTipoIndexValue { get => _raceUpload.ApiTipoIndexValue; set => _raceUpload.ApiTipoIndexValue = value; }
        public int ApiFreeEventIndex { get => _raceUpload.ApiFreeEventIndex; set => _raceUpload.ApiFreeEventIndex = value; }
        public string ApiRaceId { get => _raceUpload.ApiRaceId; set => _raceUpload.ApiRaceId = value; }
        public string ApiRemoteProcessedBasePath { get => _raceUpload.ApiRemoteProcessedBasePath; set => _raceUpload.ApiRemoteProcessedBasePath = value; }

        public ObservableCollection<AiResultItem> PreviewResults => _ai.PreviewResults;

        public double AiProgress
        {
            get => _ai.AiProgress;
            set => _ai.AiProgress = value;
        }

        /// <summary>
        /// Idle text shown before a run. Example: GPU off, level 3, on a machine with 2 processors
        /// gives min(3, 2) = 2, so the text shows "Carico 3/5, 2 worker".
        /// </summary>
        private string BuildNumberAiIdleSummary()
        {
            var workerCount = ResolveNumberAiWorkerCount(UseNumberAiGpu, NumberAiWorkloadLevel);
            var pipelineLabel = UseNumberAiGpu ? "batch" : "worker";
            return $"In attesa. Carico {NumberAiWorkloadLevel}/5, {workerCount} {pipelineLabel}, 0.00 img/s.";
        }

        /// <summary>
        /// Built from the service's own progress values, so the worker count and pipeline label
        /// reflect what the run actually uses, not the current UI settings.
        /// </summary>
        private static string BuildNumberAiProgressSummary(AiExtractionProgressUpdate progress)
        {
            var pipelineLabel = progress.UseGpu ? "batch" : "worker";
            return $"{progress.ProcessedFiles}/{progress.TotalFiles} immagini, media {progress.AverageImagesPerSecond:F2} img/s, carico {progress.WorkloadLevel}/5, {progress.WorkerCount} {pipelineLabel}.";
        }

        /// <summary>
        /// A run that finds no files gets a dedicated message instead of a line of zero statistics.
        /// </summary>
        private static string BuildNumberAiCompletionSummary(AiExtractionRunSummary summary)
        {
            if (summary.TotalFiles == 0)
            {
                return "Nessuna immagine trovata per OCR.";
            }

            var pipelineLabel = summary.UseGpu ? "batch" : "worker";
            return $"Completato: {summary.ProcessedFiles}/{summary.TotalFiles} immagini, media finale {summary.AverageImagesPerSecond:F2} img/s, errori {summary.FailedFiles}, carico {summary.WorkloadLevel}/5, {summary.WorkerCount} {pipelineLabel}.";
        }

        /// <summary>
        /// Font names are de-duplicated case-insensitively and sorted by the current culture. Any
        /// failure reading system fonts gives an empty list instead of failing construction.
        /// </summary>
        private List<string> LoadAvailableFonts()
        {
            try
            {
                return SixLabors.Fonts.SystemFonts.Collection.Families
                    .Select(f => f.Name)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Raises a change event on every assignment, including null, so bindings can follow
        /// whether a run is cancellable.
        /// </summary>
        public CancellationTokenSource? MainToken
        {
            get => _mainToken;
            set
            {
                _mainToken = value;
                NotifyPropertyChanged(nameof(MainToken));
            }
        }
        // Properties delegate process/path/visual state into dedicated view models to keep the model focused on orchestration.
        public string SourcePath
        {
            get => _paths.SourcePath;
            set => _paths.SourcePath = value;
        }

        public string DestinationPath
        {
            get => _paths.DestinationPath;
            set => _paths.DestinationPath = value;
        }

        public string HorizontalText
        {
            get => _visual.HorizontalText;
            set => _visual.HorizontalText = value;
        }

        public string VerticalText
        {
            get => _visual.VerticalText;
            set => _visual.VerticalText = value;
        }

        public bool OverwriteImages
        {
            get => _visual.OverwriteImages;
            set => _visual.OverwriteImages = value;
        }

        /// <summary>
        /// Announces UiDisabled as well, because that property is computed from the same field and
        /// has no setter of its own.
        /// </summary>
        public bool UiEnabled
        {
            get => _uiEnabled;
            set
            {
                _uiEnabled = value;
                NotifyPropertyChanged(nameof(UiEnabled));
                NotifyPropertyChanged(nameof(UiDisabled));
            }
        }

        public bool UiDisabled => !_uiEnabled;
        public ProcessingStateViewModel Processing => _processing;
        public PathSettingsViewModel Paths => _paths;
        public VisualSettingsViewModel Visual => _visual;

        /// <summary>
        /// Names that are null or blank are not forwarded, because NotifyPropertyChanged is given a
        /// single property name.
        /// </summary>
        private void OnProcessingPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.PropertyName))
            {
                return;
            }

            NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// A change of destination renames the OCR CSV after the new destination folder before the
        /// change itself is forwarded.
        /// </summary>
        private void OnPathsPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.PropertyName))
            {
                return;
            }

            if (string.Equals(e.PropertyName, nameof(PathSettingsViewModel.DestinationPath), StringComparison.Ordinal))
            {
                UpdateAiCsvOutputPathForDestination();
            }

            NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Every AI change re-evaluates all five face command predicates, because running flags,
        /// paths and upload state all live in the AI view model. IsFaceUploadPathValid is computed,
        /// so it is announced by hand.
        /// </summary>
        private void OnAiPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.PropertyName))
            {
                return;
            }

            NotifyPropertyChanged(e.PropertyName);
            if (string.Equals(e.PropertyName, nameof(AiSettingsViewModel.FaceUploadPath), StringComparison.Ordinal))
            {
                NotifyPropertyChanged(nameof(IsFaceUploadPathValid));
            }

            UpdateFaceEncoderCommandStates();
            UpdateFaceUploadCommandStates();
            UpdateFaceMatcherCommandStates();
        }

        private void OnRaceUploadPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.PropertyName))
            {
                return;
            }

            NotifyPropertyChanged(e.PropertyName);
        }

        private void OnVisualPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.PropertyName))
            {
                return;
            }

            NotifyPropertyChanged(e.PropertyName);
        }

        public string SpeedCounter
        {
            get => _processing.SpeedCounter;
            set => _processing.SpeedCounter = value;
        }

        public int ChunkSize
        {
            get => _chunkSize;
            set { _chunkSize = value; NotifyPropertyChanged(nameof(ChunkSize)); }
        }

        public int ThreadsCount
        {
            get => _threadsCount;
            set { _threadsCount = value; NotifyPropertyChanged(nameof(ThreadsCount)); }
        }

        public string ThumbnailPrefix
        {
            get => _visual.ThumbnailPrefix;
            set => _visual.ThumbnailPrefix = value;
        }

        public int ThumbnailHeight
        {
            get => _visual.ThumbnailHeight;
            set => _visual.ThumbnailHeight = value;
        }

        public int ThumbnailWidth
        {
            get => _visual.ThumbnailWidth;
            set => _visual.ThumbnailWidth = value;
        }
        public int PhotoBigHeight
        {
            get => _visual.PhotoBigHeight;
            set => _visual.PhotoBigHeight = value;
        }

        public int PhotoBigWidth
        {
            get => _visual.PhotoBigWidth;
            set => _visual.PhotoBigWidth = value;
        }

        public int FontSize
        {
            get => _visual.FontSize;
            set => _visual.FontSize = value;
        }

        public int FontSizeThumbnail
        {
            get => _visual.FontSizeThumbnail;
            set => _visual.FontSizeThumbnail = value;
        }

        public string FontName
        {
            get => _visual.FontName;
            set => _visual.FontName = value;
        }

        public bool FontBold
        {
            get => _visual.FontBold;
            set => _visual.FontBold = value;
        }

        public int TextTransparency
        {
            get => _visual.TextTransparency;
            set => _visual.TextTransparency = value;
        }

        public int TextMargin
        {
            get => _visual.TextMargin;
            set => _visual.TextMargin = value;
        }

        public string TextColorRGB
        {
            get => _visual.TextColorRGB;
            set => _visual.TextColorRGB = value;
        }

        public string TransparentColor
        {
            get => _visual.TransparentColor;
            set => _visual.TransparentColor = value;
        }

        public bool UseTransparentColor
        {
            get => _visual.UseTransparentColor;
            set => _visual.UseTransparentColor = value;
        }

        public string LogoFile
        {
            get => _visual.LogoFile;
            set => _visual.LogoFile = value;
        }

        public int LogoHeight
        {
            get => _visual.LogoHeight;
            set => _visual.LogoHeight = value;
        }

        public int LogoWidth
        {
            get => _visual.LogoWidth;
            set => _visual.LogoWidth = value;
        }

        public int LogoMargin
        {
            get => _visual.LogoMargin;
            set => _visual.LogoMargin = value;
        }

        public int LogoTransparency
        {
            get => _visual.LogoTransparency;
            set => _visual.LogoTransparency = value;
        }

        /// <summary>
        /// Default of 99 files per subfolder when CreateSubfolders is on. It is passed to the
        /// coordinator as FilePerCartella.
        /// </summary>
        public int FilesPerFolder
        {
            get => _filesPerFolder;
            set { _filesPerFolder = value; NotifyPropertyChanged(nameof(FilesPerFolder)); }
        }

        public string FolderSuffix
        {
            get => _folderSuffix;
            set { _folderSuffix = value; NotifyPropertyChanged(nameof(FolderSuffix)); }
        }

        /// <summary>
        /// Number of digits of the folder counter, passed to the coordinator as CifreContatore.
        /// </summary>
        public int CounterDigits
        {
            get => _counterDigits;
            set { _counterDigits = value; NotifyPropertyChanged(nameof(CounterDigits)); }
        }

        public int VerticalTextSize
        {
            get => _visual.VerticalTextSize;
            set => _visual.VerticalTextSize = value;
        }

        public int VerticalTextMargin
        {
            get => _visual.VerticalTextMargin;
            set => _visual.VerticalTextMargin = value;
        }

        public int JpegQuality
        {
            get => _visual.JpegQuality;
            set => _visual.JpegQuality = value;
        }

        public int JpegQualityThumbnail
        {
            get => _visual.JpegQualityThumbnail;
            set => _visual.JpegQualityThumbnail = value;
        }

        public bool CreateThumbnails
        {
            get => _createThumbnails;
            set { _createThumbnails = value; NotifyPropertyChanged(nameof(CreateThumbnails)); }
        }

        public bool AutomaticRotation
        {
            get => _automaticRotation;
            set { _automaticRotation = value; NotifyPropertyChanged(nameof(AutomaticRotation)); }
        }

        public bool ForceJpeg
        {
            get => _forceJpeg;
            set { _forceJpeg = value; NotifyPropertyChanged(nameof(ForceJpeg)); }
        }

        public bool RemoveExifData
        {
            get => _removeExifData;
            set { _removeExifData = value; NotifyPropertyChanged(nameof(RemoveExifData)); }
        }

        public bool UpdateSubdirectories
        {
            get => _updateSubdirectories;
            set { _updateSubdirectories = value; NotifyPropertyChanged(nameof(UpdateSubdirectories)); }
        }

        public bool CreateSubfolders
        {
            get => _createSubfolders;
            set { _createSubfolders = value; NotifyPropertyChanged(nameof(CreateSubfolders)); }
        }

        public bool AddTime
        {
            get => _addTime;
            set { _addTime = value; NotifyPropertyChanged(nameof(AddTime)); }
        }

        public bool AddRaceTime
        {
            get => _addRaceTime;
            set { _addRaceTime = value; NotifyPropertyChanged(nameof(AddRaceTime)); }
        }

        public bool AddLogo
        {
            get => _visual.AddLogo;
            set => _visual.AddLogo = value;
        }

        public bool KeepOriginalDimensions
        {
            get => _visual.KeepOriginalDimensions;
            set => _visual.KeepOriginalDimensions = value;
        }

        public bool ShowDate
        {
            get => _showDate;
            set { _showDate = value; NotifyPropertyChanged(nameof(ShowDate)); }
        }

        /// <summary>
        /// Turning this on sets ThumbnailOption to None, so no other thumbnail overlay stays
        /// applied; turning it off restores nothing.
        /// </summary>
        public bool ShowPhotoNumber
        {
            get => _showPhotoNumber;
            set
            {
                if (_showPhotoNumber == value)
                {
                    return;
                }

                _showPhotoNumber = value;

                if (value)
                {
                    // These backing fields are cleared directly. The public flags are read from
                    // _thumbnailOption, which the next line sets to None, and that setter raises
                    // its own events as well.
                    _addTimeToThumbnails = false;
                    _addTextToThumbnails = false;
                    _addNumberAndTimeToThumbnails = false;
                    _addRaceTimeToThumbnails = false;
                    ThumbnailOption = ThumbnailOptionEnum.None;
                    NotifyPropertyChanged(nameof(AddTimeToThumbnails));
                    NotifyPropertyChanged(nameof(AddTextToThumbnails));
                    NotifyPropertyChanged(nameof(AddNumberAndTimeToThumbnails));
                    NotifyPropertyChanged(nameof(AddRaceTimeToThumbnails));
                }

                NotifyPropertyChanged(nameof(ShowPhotoNumber));
                NotifyPropertyChanged(nameof(ThumbnailMode));
            }
        }

        public bool ShutdownSystem
        {
            get => _shutdownSystem;
            set { _shutdownSystem = value; NotifyPropertyChanged(nameof(ShutdownSystem)); }
        }

        public string VerticalPosition
        {
            get => _verticalPosition;
            set { _verticalPosition = value; NotifyPropertyChanged(nameof(VerticalPosition)); }
        }

        public string HorizontalAlignment
        {
            get => _horizontalAlignment;
            set { _horizontalAlignment = value; NotifyPropertyChanged(nameof(HorizontalAlignment)); }
        }

        public string LogoHorizontalPosition
        {
            get => _logoHorizontalPosition;
            set { _logoHorizontalPosition = value; NotifyPropertyChanged(nameof(LogoHorizontalPosition)); }
        }

        public string LogoVerticalPosition
        {
            get => _logoVerticalPosition;
            set { _logoVerticalPosition = value; NotifyPropertyChanged(nameof(LogoVerticalPosition)); }
        }

        public bool UseProgressiveNumbering
        {
            get => _useProgressiveNumbering;
            set { _useProgressiveNumbering = value; NotifyPropertyChanged(nameof(UseProgressiveNumbering)); }
        }

        public bool UseFileNumbering
        {
            get => _useFileNumbering;
            set { _useFileNumbering = value; NotifyPropertyChanged(nameof(UseFileNumbering)); }
        }

        public bool UseParallelProcessing
        {
            get => _useParallelProcessing;
            set { _useParallelProcessing = value; NotifyPropertyChanged(nameof(UseParallelProcessing)); }
        }

        public bool UseSequentialProcessing
        {
            get => _useSequentialProcessing;
            set { _useSequentialProcessing = value; NotifyPropertyChanged(nameof(UseSequentialProcessing)); }
        }

        /// <summary>
        /// Setting true selects Time and so replaces any other overlay. Setting false clears the
        /// option only when Time is the current one, so unticking one box never clears another.
        /// Example: option Text plus AddTimeToThumbnails = false leaves Text.
        /// </summary>
        public bool AddTimeToThumbnails
        {
            get => _thumbnailOption == ThumbnailOptionEnum.Time;
            set
            {
                if (value)
                {
                    ThumbnailOption = ThumbnailOptionEnum.Time;
                }
                else if (_thumbnailOption == ThumbnailOptionEnum.Time)
                {
                    ThumbnailOption = ThumbnailOptionEnum.None;
                }

                NotifyPropertyChanged(nameof(AddTimeToThumbnails));
            }
        }

        /// <summary>
        /// Same rule as AddTimeToThumbnails, for the FileName option.
        /// </summary>
        public bool ShowFileNameOnThumbnails
        {
            get => _thumbnailOption == ThumbnailOptionEnum.FileName;
            set
            {
                if (value)
                {
                    ThumbnailOption = ThumbnailOptionEnum.FileName;
                }
                else if (_thumbnailOption == ThumbnailOptionEnum.FileName)
                {
                    ThumbnailOption = ThumbnailOptionEnum.None;
                }

                NotifyPropertyChanged(nameof(ShowFileNameOnThumbnails));
            }
        }
        public DateTime RaceStartDate
        {
            get => _raceStartDate;
            set { _raceStartDate = value; NotifyPropertyChanged(nameof(RaceStartDate)); }
        }

        public string TimeLabel
        {
            get => _timeLabel;
            set { _timeLabel = value; NotifyPropertyChanged(nameof(TimeLabel)); }
        }

        public string BigPhotoSuffix
        {
            get => _bigPhotoSuffix;
            set { _bigPhotoSuffix = value; NotifyPropertyChanged(nameof(BigPhotoSuffix)); }
        }

        /// <summary>
        /// Same rule as AddTimeToThumbnails, for the Text option.
        /// </summary>
        public bool AddTextToThumbnails
        {
            get => _thumbnailOption == ThumbnailOptionEnum.Text;
            set
            {
                if (value)
                {
                    ThumbnailOption = ThumbnailOptionEnum.Text;
                }
                else if (_thumbnailOption == ThumbnailOptionEnum.Text)
                {
                    ThumbnailOption = ThumbnailOptionEnum.None;
                }

                NotifyPropertyChanged(nameof(AddTextToThumbnails));
            }
        }

        /// <summary>
        /// Same rule as AddTimeToThumbnails, for the RaceTime option.
        /// </summary>
        public bool AddRaceTimeToThumbnails
        {
            get => _thumbnailOption == ThumbnailOptionEnum.RaceTime;
            set
            {
                if (value)
                {
                    ThumbnailOption = ThumbnailOptionEnum.RaceTime;
                }
                else if (_thumbnailOption == ThumbnailOptionEnum.RaceTime)
                {
                    ThumbnailOption = ThumbnailOptionEnum.None;
                }

                NotifyPropertyChanged(nameof(AddRaceTimeToThumbnails));
            }
        }

        /// <summary>
        /// Same rule as AddTimeToThumbnails, for the FileNameAndTime option.
        /// </summary>
        public bool AddNumberAndTimeToThumbnails
        {
            get => _thumbnailOption == ThumbnailOptionEnum.FileNameAndTime;
            set
            {
                if (value)
                {
                    ThumbnailOption = ThumbnailOptionEnum.FileNameAndTime;
                }
                else if (_thumbnailOption == ThumbnailOptionEnum.FileNameAndTime)
                {
                    ThumbnailOption = ThumbnailOptionEnum.None;
                }

                NotifyPropertyChanged(nameof(AddNumberAndTimeToThumbnails));
            }
        }

        /// <summary>
        /// Every derived property is announced on a change, because all of them are read from this
        /// one value. An equal value returns early and raises no events.
        /// </summary>
        public ThumbnailOptionEnum ThumbnailOption
        {
            get => _thumbnailOption;
            set
            {
                if (_thumbnailOption == value)
                {
                    return;
                }

                _thumbnailOption = value;
                NotifyPropertyChanged(nameof(ThumbnailOption));
                NotifyPropertyChanged(nameof(ThumbnailOptionIndex));
                NotifyPropertyChanged(nameof(AddTextToThumbnails));
                NotifyPropertyChanged(nameof(AddTimeToThumbnails));
                NotifyPropertyChanged(nameof(ShowPhotoNumber));
                NotifyPropertyChanged(nameof(AddNumberAndTimeToThumbnails));
                NotifyPropertyChanged(nameof(AddRaceTimeToThumbnails));
                NotifyPropertyChanged(nameof(ShowFileNameOnThumbnails));
                NotifyPropertyChanged(nameof(ThumbnailMode));
            }
        }

        /// <summary>
        /// Casts directly to the enum, so list position n selects the member with value n. An index
        /// outside 0–5 is stored as an unnamed value, which makes every flag false and
        /// ThumbnailMode report "None".
        /// </summary>
        public int ThumbnailOptionIndex
        {
            get => (int)ThumbnailOption;
            set
            {
                var newValue = (ThumbnailOptionEnum)value;
                if (newValue == ThumbnailOption)
                {
                    return;
                }

                ThumbnailOption = newValue;
                NotifyPropertyChanged(nameof(ThumbnailOptionIndex));
            }
        }

        /// <summary>
        /// The setter is case-insensitive and maps null or unknown text to None. Example:
        /// "NumberAndTime" gives FileNameAndTime, while "numbers" gives None.
        /// </summary>
        public string ThumbnailMode
        {
            get => _thumbnailOption switch
            {
                ThumbnailOptionEnum.Text => "Text",
                ThumbnailOptionEnum.Time => "Time",
                ThumbnailOptionEnum.FileName => "Number",
                ThumbnailOptionEnum.FileNameAndTime => "NumberAndTime",
                ThumbnailOptionEnum.RaceTime => "RaceTime",
                _ => "None"
            };
            set
            {
                switch ((value ?? string.Empty).ToLowerInvariant())
                {
                    case "text":
                        ThumbnailOption = ThumbnailOptionEnum.Text;
                        break;
                    case "time":
                        ThumbnailOption = ThumbnailOptionEnum.Time;
                        break;
                    case "number":
                        ThumbnailOption = ThumbnailOptionEnum.FileName;
                        break;
                    case "numberandtime":
                        ThumbnailOption = ThumbnailOptionEnum.FileNameAndTime;
                        break;
                    case "racetime":
                        ThumbnailOption = ThumbnailOptionEnum.RaceTime;
                        break;
                    default:
                        ThumbnailOption = ThumbnailOptionEnum.None;
                        break;
                }
            }
        }


        /// <summary>
        /// The numeric values double as ThumbnailOptionIndex positions, so renumbering members
        /// changes what each index selects.
        /// </summary>
        public enum ThumbnailOptionEnum
        {
            None = 0,
            Text = 1,
            FileName = 2,
            Time = 3,
            FileNameAndTime = 4,
            RaceTime = 5
        }

        public string ProcessingStatus
        {
            get => _processing.ProcessingStatus;
            set => _processing.ProcessingStatus = value;
        }

        public int ProcessedImagesCount
        {
            get => _processing.ProcessedImagesCount;
            set => _processing.ProcessedImagesCount = value;
        }

        public int TotalImagesCount
        {
            get => _processing.TotalImagesCount;
            set => _processing.TotalImagesCount = value;
        }

        public int ProgressBarValue
        {
            get => _processing.ProgressBarValue;
            set => _processing.ProgressBarValue = value;
        }

        public int ProgressBarMaximum
        {
            get => _processing.ProgressBarMaximum;
            set => _processing.ProgressBarMaximum = value;
        }
        #endregion

        #region Logica Applicativa
        /// <summary>
        /// Toggles UiEnabled, for use by TestCommand.
        /// </summary>
        private void Test(object? parameter)
        {
            UiEnabled = !UiEnabled;
        }

        private async Task TestAsync()
        {
        }

        /// <summary>
        /// Cancels the current run, if any, and re-enables the UI at once, before the run has
        /// actually stopped. An exception from Cancel is logged and not passed on.
        /// </summary>
        private async Task CancelOperation()
        {
            try
            {
                MainToken?.Cancel();
                UiEnabled = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error canceling the token");
                _logger.LogInformation("Ignora questo errore");
            }
        }

        /// <summary>
        /// Copies UI state into the shared PicSettings and runs the coordinator. The UI is
        /// re-enabled after every outcome; the status is set to "Finito" after a finished or
        /// cancelled run, while an error is shown and rethrown.
        /// </summary>
        public async Task ProcessImages()
        {
            _logger.LogInformation("Avvio elaborazione...");
            UiEnabled = false;

            // Disposes a source left over from an earlier run before replacing it.
            MainToken?.Dispose();
            MainToken = new CancellationTokenSource();
            var token = MainToken.Token;

            // Paths are normalized before the mapper copies this object's properties into
            // _picSettings, so the mapped values are the normalized ones.
            _paths.NormalizePaths();

            // Counters and status are reset before the first progress update arrives, so the new
            // run does not start from the last run's numbers.
            _processing.ResetForRun();
            // AutoMapper maps this view model onto the injected PicSettings instance in place. The
            // thumbnail fields are then set explicitly from the current values.
            _mapper.Map(this, _picSettings);

            try
            {
                _picSettings.AggiungiScritteMiniature = AddTextToThumbnails;
                _picSettings.UsaOrarioMiniatura = AddTimeToThumbnails;
                _picSettings.AggNumTempMin = AddNumberAndTimeToThumbnails;
                _picSettings.AggTempoGaraMin = AddRaceTimeToThumbnails;
                _picSettings.CreaMiniature = CreateThumbnails;
                _picSettings.LarghezzaSmall = ThumbnailWidth;
                _picSettings.AltezzaSmall = ThumbnailHeight;
                _picSettings.DimMin = FontSizeThumbnail;
                _picSettings.JpegQualityMin = JpegQualityThumbnail;
            }
            catch
            {
                // In caso di errore con boolean, continua con i valori del TextBox
            }

            // Delego l'execution path al coordinator per mantenere DataModel focalizzato su UI state e command orchestration.
            var options = new ImageCreationService.Options
            {
                AggiornaSottodirectory = UpdateSubdirectories,
                CreaSottocartelle = CreateSubfolders,
                FilePerCartella = FilesPerFolder,
                SuffissoCartelle = FolderSuffix,
                CifreContatore = CounterDigits,
                NumerazioneType = UseProgressiveNumbering ? NumerazioneType.Progressiva : NumerazioneType.Files,
                SourcePath = SourcePath,
                DestinationPath = DestinationPath,
                MaxThreads = ThreadsCount,
                ChunksSize = ChunkSize,
                LinearExecution = UseSequentialProcessing
            };

            try
            {
                // Each update copies the processed and total counts into both the counters and the
                // progress bar, so the bar's maximum follows the total as it becomes known. The
                // speed callback updates SpeedCounter as the run goes.
                var result = await _imageProcessingCoordinator.RunAsync(
                    new ImageProcessingRunRequest
                    {
                        Options = options
                    },
                    token,
                    update =>
                    {
                        ProcessedImagesCount = update.Processed;
                        TotalImagesCount = update.Total;
                        ProgressBarMaximum = update.Total;
                        ProgressBarValue = update.Processed;
                        ProcessingStatus = update.Status;
                    },
                    speed => SpeedCounter = speed).ConfigureAwait(false);
                // Replaces the last streamed speed with the final figure reported by the
                // coordinator.
                SpeedCounter = result.FinalSpeedCounter;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not treated as an error. Execution continues after finally to
                // the "Finito" status and re-enables the UI.
                _logger.LogInformation("Operazione Cancellata");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Errore durante l'elaborazione delle immagini");
                ProcessingStatus = $"Errore: {ex.Message}";
                // A photo that fails ends the run; the error stays shown and reaches the caller,
                // so the command line exits with 1.
                UiEnabled = true;
                throw;
            }
            finally
            {
                // Runs on every path, including the rethrow, so MainToken is null once the run
                // ends and CancelOperation then has nothing to cancel.
                MainToken?.Dispose();
                MainToken = null;
            }

            // Reached after a finished or cancelled run, not after an error.
            ProcessingStatus = "Finito";
            UiEnabled = true;
        }

        /// <summary>
        /// Non-interactive OCR: always the destination folder, recursive, and it throws on a bad
        /// path. It skips the CSV overwrite question and does not publish a MainToken.
        /// </summary>
        public Task RunNumberAiAsync(CancellationToken token)
            => RunAiExtractionCoreAsync(token, true, true, true);

        /// <summary>
        /// Runs the encoder in the same way as the start command. The registration lives until the
        /// run returns, so cancelling the token during the run asks the encoder to stop.
        /// </summary>
        public async Task RunFaceAiAsync(CancellationToken token)
        {
            // The stop task is discarded. It uses waitForExit true, so after 5 seconds without an
            // exit it kills the process tree, and the awaited run then returns once the process is
            // gone.
            using var registration = token.Register(() => _ = StopFaceEncoderAsync("Arresto face encoder richiesto dalla CLI."));
            await RunFaceEncoderAsync().ConfigureAwait(false);
        }

        private bool CanRunFaceEncoder() => !IsFaceEncoderRunning;

        private bool CanStopFaceEncoder() => IsFaceEncoderRunning;

        /// <summary>
        /// Raises CanExecuteChanged so bound buttons re-query CanRunFaceEncoder and
        /// CanStopFaceEncoder.
        /// </summary>
        private void UpdateFaceEncoderCommandStates()
        {
            _startFaceEncoderCommand?.RaiseCanExecuteChanged();
            _stopFaceEncoderCommand?.RaiseCanExecuteChanged();
        }

        private void UpdateFaceUploadCommandStates()
        {
            _uploadFaceEncoderOutputCommand?.RaiseCanExecuteChanged();
        }

        private void UpdateFaceMatcherCommandStates()
        {
            _startFaceMatcherCommand?.RaiseCanExecuteChanged();
            _stopFaceMatcherCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Validates the paths, builds timestamped output and log names, starts the CPU or GPU
        /// encoder with redirected output, and waits for it to exit. While it runs, the process is
        /// tracked for the stop command and the watcher. Stdout, stderr and, for GPU, the log file
        /// feed a live transcript in FaceCommandOutput, and a summary is appended at exit. Errors
        /// are shown, not thrown.
        /// </summary>
        private async Task RunFaceEncoderAsync()
        {
            // Returns early without error if another run is active. The command's CanExecute
            // normally prevents this, but RunFaceAiAsync calls the method directly.
            if (IsFaceEncoderRunning)
            {
                FaceStatusMessage = "Face encoder gia in esecuzione.";
                return;
            }

            // The configured value can be a file or a folder. Which executable is resolved from it
            // depends on UseFaceGpu.
            var configuredExecutablePath = NormalizeFilePathArgument(FaceExecutablePath);
            var outputFolderPath = NormalizeDirectoryPathArgument(FaceOutputFolderPath);
            var imagesFolderPath = NormalizeDirectoryPathArgument(DestinationPath);
            var executablePath = ResolveConfiguredFaceEncoderExecutablePath(configuredExecutablePath, UseFaceGpu);

            if (string.IsNullOrWhiteSpace(configuredExecutablePath))
            {
                FaceStatusMessage = "Percorso cartella face encoder non valido.";
                return;
            }

            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                FaceStatusMessage = UseFaceGpu
                    ? "Impossibile trovare face_encoder_gpu.exe nella cartella selezionata."
                    : "Impossibile trovare face_encoder_cpu.exe nella cartella selezionata.";
                return;
            }

            // Images are read from DestinationPath, the output of photo processing, not from
            // SourcePath.
            if (string.IsNullOrWhiteSpace(imagesFolderPath) || !Directory.Exists(imagesFolderPath))
            {
                FaceStatusMessage = "Cartella Destinazione non valida.";
                return;
            }

            if (string.IsNullOrWhiteSpace(outputFolderPath))
            {
                FaceStatusMessage = "Inserisci la cartella di output per encodings e log.";
                return;
            }

            try
            {
                // Creates the output folder and any missing parents. An existing folder is not an
                // error.
                Directory.CreateDirectory(outputFolderPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to create face output directory: {OutputFolderPath}", outputFolderPath);
                FaceStatusMessage = "Impossibile creare la cartella di output.";
                return;
            }

            // Example: FaceParallelism 9 becomes 3, and FaceMinSize 0 becomes 35.
            var parallelism = NormalizeFaceParallelism(FaceParallelism);
            var minSize = NormalizeFaceMinSize(FaceMinSize);
            // Both names carry a second-resolution timestamp and the safe race name. Two starts
            // for the same destination within the same second therefore get the same file names.
            var paths = BuildFaceEncoderOutputPaths(outputFolderPath, imagesFolderPath, DateTime.Now);
            _lastFaceEncoderOutputFilePath = paths.OutputFilePath;

            // Writes the normalized values back. The FaceExecutablePath setter also re-probes
            // which encoder builds exist.
            FaceExecutablePath = configuredExecutablePath;
            FaceOutputFolderPath = outputFolderPath;
            FaceCommandOutput = string.Empty;
            FaceStatusMessage = "Esecuzione face encoder in corso...";

            var transcriptLines = new StringBuilder();
            var outputLines = new StringBuilder();
            var errorLines = new StringBuilder();

            try
            {
                var outputFile = paths.OutputFilePath;
                var logFile = paths.LogFilePath;

                using var process = new Process();

                // UseShellExecute must be false for stdout and stderr to be redirected. The
                // working directory is the executable's folder.
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath)
                        ?? Environment.CurrentDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = false,
                    CreateNoWindow = false
                };

                // ArgumentList passes each element as a separate argument, so paths with spaces
                // need no manual quoting.
                process.StartInfo.ArgumentList.Add("--images");
                process.StartInfo.ArgumentList.Add(imagesFolderPath);
                process.StartInfo.ArgumentList.Add("--out");
                process.StartInfo.ArgumentList.Add(outputFile);
                process.StartInfo.ArgumentList.Add("--log");
                process.StartInfo.ArgumentList.Add(logFile);
                if (FaceRecursive)
                {
                    process.StartInfo.ArgumentList.Add("--recursive");
                }
                if (FaceIncludeThumbnails)
                {
                    process.StartInfo.ArgumentList.Add("--include-tn");
                }

                // GPU builds take --multiprocess and CPU builds take --multicore, each followed by
                // the normalized count. Example: GPU with FaceParallelism 4 gives "--multiprocess
                // 4".
                process.StartInfo.ArgumentList.Add(UseFaceGpu ? "--multiprocess" : "--multicore");
                process.StartInfo.ArgumentList.Add(parallelism.ToString());
                process.StartInfo.ArgumentList.Add("--min-size");
                process.StartInfo.ArgumentList.Add(minSize.ToString());
                if (FaceUpsample)
                {
                    process.StartInfo.ArgumentList.Add("--upsample");
                }

                // Without EnableRaisingEvents the Exited event below is not raised.
                process.EnableRaisingEvents = true;
                process.OutputDataReceived += (_, args) => AppendFaceProcessOutput(outputLines, transcriptLines, args.Data, isError: false);
                process.ErrorDataReceived += (_, args) => AppendFaceProcessOutput(errorLines, transcriptLines, args.Data, isError: true);
                // On exit, GetTrackedFaceEncoderProcess drops the exited process. The flag
                // therefore clears unless another live copy of the configured executable is found.
                process.Exited += (_, _) => InvokeOnUiThreadAsync(() =>
                {
                    if (!ComputeIsFaceEncoderRunning())
                    {
                        IsFaceEncoderRunning = false;
                    }
                });

                // A false result throws, and the catch below turns that into an error status.
                if (!process.Start())
                {
                    throw new InvalidOperationException("Avvio face encoder fallito.");
                }

                // Set only after a successful start. From then on the watcher and
                // ComputeIsFaceEncoderRunning also scan for matching processes.
                _hasStartedFaceEncoderInSession = true;
                // The first run starts the session watcher, and later runs find it already
                // started.
                EnsureFaceEncoderWatcherStarted();
                TrackFaceEncoderProcess(process);
                await InvokeOnUiThreadAsync(() => IsFaceEncoderRunning = true).ConfigureAwait(false);
                if (UseFaceGpu)
                {
                    // Only the GPU build's log file is tailed. Its lines go into the same output
                    // buffer and transcript as stdout.
                    StartFaceEncoderLogWatcher(logFile, outputLines, transcriptLines);
                }
                // Asynchronous reading starts after the handlers, tracking and log tailer are in
                // place. Lines then arrive on thread-pool threads through AppendFaceProcessOutput.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                await process.WaitForExitAsync().ConfigureAwait(false);

                var summary = BuildFaceEncoderSummary(
                    process.ExitCode,
                    process.StartInfo,
                    outputFile,
                    logFile,
                    outputLines,
                    errorLines);

                await InvokeOnUiThreadAsync(() =>
                {
                    // The summary is appended after the live transcript instead of replacing it.
                    FaceCommandOutput = string.IsNullOrWhiteSpace(FaceCommandOutput)
                        ? summary
                        : FaceCommandOutput.TrimEnd() + Environment.NewLine + Environment.NewLine + summary;
                    FaceStatusMessage = process.ExitCode == 0
                        ? "Face encoder completato."
                        : $"Face encoder terminato con errore (code {process.ExitCode}).";
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception also goes to the error console, so runs without a UI still show
                // it.
                Console.Error.WriteLine(ex);
                _logger.LogError(ex, "Face encoder execution failed.");

                await InvokeOnUiThreadAsync(() =>
                {
                    FaceCommandOutput = ex.ToString();
                    FaceStatusMessage = "Errore durante esecuzione face encoder.";
                }).ConfigureAwait(false);
            }
            finally
            {
                // The tailer is cancelled and awaited before tracking is cleared. The flag is then
                // recomputed, so it stays true if another matching encoder process is still found.
                await StopFaceEncoderLogWatcherAsync().ConfigureAwait(false);
                ClearTrackedFaceEncoderProcess();
                await InvokeOnUiThreadAsync(() => IsFaceEncoderRunning = ComputeIsFaceEncoderRunning()).ConfigureAwait(false);
            }
        }

        private bool CanRunFaceMatcher() => !IsFaceMatcherRunning;

        /// <summary>
        /// Uploading needs a path that matches the regex and no upload already running.
        /// </summary>
        private bool CanUploadFaceEncoderOutput()
            => IsFaceUploadPathValid && !IsFaceUploadRunning;

        /// <summary>
        /// Checks the relative path and builds a request from the newest matching .pkl and the SSH
        /// fields. It then either shows the scp command (dry run) or runs it through PowerShell.
        /// The running flag disables the upload button meanwhile and is reset in finally on every
        /// path, including the dry-run return.
        /// </summary>
        private async Task UploadFaceEncoderOutputAsync()
        {
            // Checked again here because the method is also reachable through the command even if
            // a binding skipped CanExecute.
            if (!IsValidFaceUploadPath(FaceUploadPath))
            {
                FaceStatusMessage = "Percorso upload non valido.";
                return;
            }

            // Validation failures are shown both in the status line and in a message.
            if (!TryBuildFaceUploadRequest(out var request, out var validationMessage))
            {
                FaceStatusMessage = validationMessage;
                await ShowErrorMessageAsync("Upload Face AI", validationMessage).ConfigureAwait(false);
                return;
            }

            IsFaceUploadRunning = true;
            UpdateFaceUploadCommandStates();
            FaceStatusMessage = "Upload face encoder in corso...";

            try
            {
                // A dry run shows the exact command text that a real upload would execute, and
                // copies nothing.
                if (FaceUploadDryRun)
                {
                    var preview = BuildFaceUploadDryRunPreview(request);
                    await ShowMessageAsync("Upload Face AI (dry run)", preview).ConfigureAwait(false);
                    await InvokeOnUiThreadAsync(() => FaceStatusMessage = "Dry run: comando mostrato nel popup.").ConfigureAwait(false);
                    return;
                }

                var result = await RunFaceUploadPowerShellAsync(request).ConfigureAwait(false);
                await InvokeOnUiThreadAsync(() =>
                {
                    FaceCommandOutput = string.IsNullOrWhiteSpace(FaceCommandOutput)
                        ? result
                        : FaceCommandOutput.TrimEnd() + Environment.NewLine + Environment.NewLine + result;
                    FaceStatusMessage = "Upload completato.";
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost message, such as the exit-code hint from
                // RunFaceUploadPowerShellAsync.
                var userMessage = ex.GetBaseException().Message;
                _logger.LogError(ex, "Face encoder upload failed.");
                await InvokeOnUiThreadAsync(() => FaceStatusMessage = "Errore durante upload face encoder.").ConfigureAwait(false);
                await ShowErrorMessageAsync("Upload Face AI", userMessage).ConfigureAwait(false);
            }
            finally
            {
                await InvokeOnUiThreadAsync(() =>
                {
                    IsFaceUploadRunning = false;
                    UpdateFaceUploadCommandStates();
                }).ConfigureAwait(false);
            }
        }

        private bool CanStopFaceMatcher() => IsFaceMatcherRunning;

        /// <summary>
        /// Resolves the matcher executable (falling back to the encoder's folder), the encodings
        /// file and the output and log paths. It runs the matcher without redirection, tails its
        /// log, and after exit parses the result CSV into FaceMatcherResults, locating each photo
        /// under DestinationPath. Exit code 1 counts as a completed run when the log says no face
        /// was found.
        /// </summary>
        private async Task RunFaceMatcherAsync()
        {
            if (IsFaceMatcherRunning)
            {
                FaceMatcherStatusMessage = "Face matcher gia in esecuzione.";
                return;
            }

            var configuredExecutablePath = NormalizeFilePathArgument(FaceMatcherExecutablePath);
            var configuredEncodingsPath = NormalizeFilePathArgument(FaceMatcherEncodingsPath);
            var fallbackFaceOutputFolderPath = NormalizeDirectoryPathArgument(FaceOutputFolderPath);
            // With no configured matcher, face_matcher.exe is looked for beside or inside the
            // encoder path.
            var executablePath = ResolveConfiguredFaceMatcherExecutablePath(configuredExecutablePath, NormalizeFilePathArgument(FaceExecutablePath));
            // A configured folder resolves to its newest .pkl, and with nothing configured the
            // face output folder is searched.
            var encodingsPath = ResolveConfiguredFaceMatcherEncodingsPath(configuredEncodingsPath, fallbackFaceOutputFolderPath);
            var searchImagePath = NormalizeFilePathArgument(FaceMatcherSelectedImagePath);
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                FaceMatcherStatusMessage = "Percorso face_matcher.exe non valido.";
                return;
            }

            if (string.IsNullOrWhiteSpace(searchImagePath) || !File.Exists(searchImagePath))
            {
                FaceMatcherStatusMessage = "Seleziona un'immagine valida per il match.";
                return;
            }

            if (string.IsNullOrWhiteSpace(encodingsPath) || !File.Exists(encodingsPath))
            {
                FaceMatcherStatusMessage = "File encodings .pkl non trovato.";
                return;
            }

            var configuredMatcherOutputPath = NormalizeFilePathArgument(FaceMatcherOutputPath);
            var configuredMatcherLogPath = NormalizeFilePathArgument(FaceMatcherLogPath);
            var fallbackRootPath = ResolveFaceMatcherFallbackOutputRoot(
                configuredMatcherOutputPath,
                configuredMatcherLogPath,
                fallbackFaceOutputFolderPath,
                executablePath);
            // The raw settings are passed here, because ResolveFaceMatcherOutputFilePath
            // normalizes them itself.
            var outputPaths = ResolveFaceMatcherOutputPaths(
                FaceMatcherOutputPath,
                FaceMatcherLogPath,
                fallbackRootPath,
                searchImagePath,
                DateTime.Now);
            try
            {
                // Path.GetDirectoryName returns null for a root path, and fallbackRootPath is used
                // in that case.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPaths.CsvPath) ?? fallbackRootPath);
                Directory.CreateDirectory(Path.GetDirectoryName(outputPaths.LogPath) ?? fallbackRootPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to create face matcher output directory.");
                FaceMatcherStatusMessage = "Impossibile creare cartelle output/log del matcher.";
                return;
            }

            var tolerance = NormalizeFaceMatcherTolerance(FaceMatcherTolerance);
            // The resolved paths are written back. A later run therefore reuses the same CSV and
            // log file names unless the user clears or changes them.
            FaceMatcherExecutablePath = executablePath;
            FaceMatcherEncodingsPath = encodingsPath;
            FaceMatcherOutputPath = outputPaths.CsvPath;
            FaceMatcherLogPath = outputPaths.LogPath;

            // Results and output are cleared on the UI thread before the process starts, so a
            // failed start does not leave the previous matches on screen.
            await InvokeOnUiThreadAsync(() =>
            {
                FaceMatcherResults.Clear();
                FaceMatcherCommandOutput = string.Empty;
                FaceMatcherStatusMessage = "Esecuzione face matcher in corso...";
            }).ConfigureAwait(false);

            var transcriptLines = new StringBuilder();
            var outputLines = new StringBuilder();
            var errorLines = new StringBuilder();

            try
            {
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath)
                        ?? Environment.CurrentDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    RedirectStandardInput = false,
                    CreateNoWindow = true
                };
                // These environment variables make a Python runtime use UTF-8 for its files and
                // console, and they are harmless for other executables.
                process.StartInfo.Environment["PYTHONUTF8"] = "1";
                process.StartInfo.Environment["PYTHONIOENCODING"] = "utf-8";
                process.StartInfo.ArgumentList.Add("--image");
                process.StartInfo.ArgumentList.Add(searchImagePath);
                process.StartInfo.ArgumentList.Add("--encodings");
                process.StartInfo.ArgumentList.Add(encodingsPath);
                process.StartInfo.ArgumentList.Add("--out");
                process.StartInfo.ArgumentList.Add(outputPaths.CsvPath);
                process.StartInfo.ArgumentList.Add("--log");
                process.StartInfo.ArgumentList.Add(outputPaths.LogPath);
                process.StartInfo.ArgumentList.Add("--tolerance");
                // Invariant culture with up to two decimals. Example: 0.5 is passed as "0.5" and
                // 0.35 as "0.35", always with a dot.
                process.StartInfo.ArgumentList.Add(tolerance.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));

                // Required for the Exited handler below to run.
                process.EnableRaisingEvents = true;
                process.Exited += (_, _) => InvokeOnUiThreadAsync(() =>
                {
                    if (!ComputeIsFaceMatcherRunning())
                    {
                        IsFaceMatcherRunning = false;
                    }
                });

                if (!process.Start())
                {
                    throw new InvalidOperationException("Avvio face matcher fallito.");
                }

                // From here the watcher and ComputeIsFaceMatcherRunning also look for untracked
                // matcher processes.
                _hasStartedFaceMatcherInSession = true;
                EnsureFaceMatcherWatcherStarted();
                TrackFaceMatcherProcess(process);
                await InvokeOnUiThreadAsync(() => IsFaceMatcherRunning = true).ConfigureAwait(false);

                // Output is not redirected, so tailing the log is the only source of the live
                // transcript and of outputLines. errorLines stays empty for the matcher.
                StartFaceMatcherLogWatcher(outputPaths.LogPath, outputLines, transcriptLines);

                await process.WaitForExitAsync().ConfigureAwait(false);
                // Short-circuit: the log is read only when the exit code is 1.
                var isNoFacesRun = process.ExitCode == 1
                    && await LogIndicatesNoFacesAsync(outputPaths.LogPath).ConfigureAwait(false);

                if (process.ExitCode == 0 || isNoFacesRun)
                {
                    // Log scores are read as well, to fill rows whose CSV line has no numeric
                    // cell.
                    var parsedRows = await ParseFaceMatcherCsvAsync(outputPaths.CsvPath, outputPaths.LogPath).ConfigureAwait(false);
                    // A single recursive scan of the destination finds the local copy of every
                    // photo named in the results.
                    var resolvedPaths = ResolveDestinationImagesByFileName(
                        DestinationPath,
                        parsedRows.Select(row => row.PhotoId));

                    await InvokeOnUiThreadAsync(() =>
                    {
                        FaceMatcherResults.Clear();
                        foreach (var parsedRow in parsedRows)
                        {
                            // A missing key leaves resolved null, which is replaced by an empty
                            // list so CandidateCount is 0 and the path is empty. With several
                            // same-named files, the first one found is shown and CandidateCount
                            // gives the total.
                            resolvedPaths.TryGetValue(parsedRow.PhotoId, out var resolved);
                            resolved ??= [];
                            FaceMatcherResults.Add(new FaceMatcherResultItem
                            {
                                PhotoId = parsedRow.PhotoId,
                                Score = parsedRow.Score,
                                ResolvedImagePath = resolved.FirstOrDefault() ?? string.Empty,
                                CandidateCount = resolved.Count,
                                RawRow = parsedRow.RawRow,
                                DebugSummary = parsedRow.DebugSummary,
                                SearchImagePath = searchImagePath,
                                CsvPath = outputPaths.CsvPath,
                                LogPath = outputPaths.LogPath
                            });
                        }
                    }).ConfigureAwait(false);
                }

                var summary = BuildFaceMatcherSummary(
                    process.ExitCode,
                    process.StartInfo,
                    outputPaths.CsvPath,
                    outputPaths.LogPath,
                    outputLines,
                    errorLines,
                    FaceMatcherResults.Count);

                await InvokeOnUiThreadAsync(() =>
                {
                    FaceMatcherCommandOutput = string.IsNullOrWhiteSpace(FaceMatcherCommandOutput)
                        ? summary
                        : FaceMatcherCommandOutput.TrimEnd() + Environment.NewLine + Environment.NewLine + summary;
                    // 0 with matches, 0 without, 1 with a no-face log, or any other code each get
                    // their own status text.
                    FaceMatcherStatusMessage = process.ExitCode switch
                    {
                        0 when FaceMatcherResults.Count > 0 => $"Face matcher completato: {FaceMatcherResults.Count} match.",
                        0 => "Face matcher completato senza match.",
                        1 when isNoFacesRun => "Face matcher completato: nessun volto rilevato nell'immagine di ricerca.",
                        _ => $"Face matcher terminato con errore (code {process.ExitCode})."
                    };
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                _logger.LogError(ex, "Face matcher execution failed.");

                await InvokeOnUiThreadAsync(() =>
                {
                    FaceMatcherCommandOutput = ex.ToString();
                    FaceMatcherStatusMessage = "Errore durante esecuzione face matcher.";
                }).ConfigureAwait(false);
            }
            finally
            {
                // Same cleanup order as the encoder run: the log tailer, then tracking, then
                // recomputing the flag.
                await StopFaceMatcherLogWatcherAsync().ConfigureAwait(false);
                ClearTrackedFaceMatcherProcess();
                await InvokeOnUiThreadAsync(() => IsFaceMatcherRunning = ComputeIsFaceMatcherRunning()).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Stops the tracked encoder or, if none is tracked, any live process whose path matches
        /// the configured build. It asks for a graceful close, waits up to 5 seconds, then kills
        /// the whole tree and waits 5 more. With waitForExit false it only sends the close request
        /// and leaves the flag as it was. A process found by search is disposed here, while the
        /// tracked one belongs to RunFaceEncoderAsync.
        /// </summary>
        public async Task StopFaceEncoderAsync(string reason, bool waitForExit = true)
        {
            var trackedProcess = GetTrackedFaceEncoderProcess();
            var ownsProcess = false;
            var process = trackedProcess;
            if (process == null)
            {
                // The search only runs when nothing is tracked, and unlike the matcher it does not
                // depend on a start in this session.
                process = FindConfiguredFaceEncoderProcess();
                ownsProcess = process != null;
            }

            if (process == null)
            {
                await InvokeOnUiThreadAsync(() =>
                {
                    IsFaceEncoderRunning = false;
                    FaceStatusMessage = "Face encoder non in esecuzione.";
                }).ConfigureAwait(false);

                return;
            }

            try
            {
                await InvokeOnUiThreadAsync(() => FaceStatusMessage = reason).ConfigureAwait(false);

                // Returns true for a process that has already exited. Otherwise it returns the
                // result of CloseMainWindow, which is false when the process has no main window.
                var gracefulStopRequested = TryRequestFaceEncoderStop(process);
                var exited = true;
                if (waitForExit)
                {
                    exited = await WaitForProcessExitAsync(process, TimeSpan.FromSeconds(5)).ConfigureAwait(false);

                    if (!exited)
                    {
                        try
                        {
                            // entireProcessTree also ends child processes started by the encoder,
                            // such as the workers started for --multiprocess.
                            process.Kill(entireProcessTree: true);
                            exited = await WaitForProcessExitAsync(process, TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Unable to terminate face encoder process {ProcessId}", process.Id);
                        }
                    }

                    await InvokeOnUiThreadAsync(() =>
                    {
                        // The flag stays true only when the process is still alive after both
                        // waits. The status separates a confirmed stop, a sent close request and a
                        // forced kill.
                        IsFaceEncoderRunning = !exited && IsProcessAlive(process);
                        FaceStatusMessage = exited
                            ? "Face encoder arrestato."
                            : gracefulStopRequested
                                ? "Segnale di arresto inviato al face encoder."
                                : "Arresto forzato del face encoder richiesto.";
                    }).ConfigureAwait(false);
                }
            }
            finally
            {
                if (ownsProcess)
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Like the encoder stop, a found process is disposed here and the tracked one stays with
        /// RunFaceMatcherAsync; untracked instances are searched only if a matcher was started in
        /// this session.
        /// </summary>
        public async Task StopFaceMatcherAsync(string reason, bool waitForExit = true)
        {
            var trackedProcess = GetTrackedFaceMatcherProcess();
            Process? process = null;
            if (trackedProcess != null)
            {
                process = trackedProcess;
            }
            else if (_hasStartedFaceMatcherInSession)
            {
                // Il watcher puo' aggiornare IsFaceMatcherRunning per riconciliare processi avviati
                // fuori dal tracking diretto; in quel caso recuperiamo il process live per fare stop davvero.
                process = FindConfiguredFaceMatcherProcess();
            }
            if (process == null)
            {
                await StopFaceMatcherLogWatcherAsync().ConfigureAwait(false);
                await InvokeOnUiThreadAsync(() =>
                {
                    IsFaceMatcherRunning = false;
                    FaceMatcherStatusMessage = "Face matcher non in esecuzione.";
                }).ConfigureAwait(false);
                return;
            }

            // A using statement on a null resource is valid C# and disposes nothing. Only a
            // process found by search is disposed here.
            using (process == trackedProcess ? null : process)
            {
                var gracefulStopRequested = TryRequestFaceMatcherStop(process);
                // Checked after the close request. Unlike the encoder version, a matcher still
                // alive with waitForExit false is killed at once.
                var exited = !IsProcessAlive(process);
                if (!exited && waitForExit)
                {
                    exited = await WaitForProcessExitAsync(process, TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                }

                if (!exited)
                {
                    try
                    {
                        // There is no wait after the kill, so exited stays false. The status then
                        // reports a requested forced stop, and the flag follows whether the
                        // process is still alive.
                        process.Kill(entireProcessTree: true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Unable to terminate face matcher process {ProcessId}", process.Id);
                    }
                }

                // Stopping the tailer and clearing tracking here also covers stops made outside a
                // run. The run's finally then finds both already cleared and returns at once.
                await StopFaceMatcherLogWatcherAsync().ConfigureAwait(false);
                ClearTrackedFaceMatcherProcess();
                await InvokeOnUiThreadAsync(() =>
                {
                    IsFaceMatcherRunning = !exited && IsProcessAlive(process);
                    FaceMatcherStatusMessage = exited
                        ? "Face matcher arrestato."
                        : gracefulStopRequested
                            ? "Segnale di arresto inviato al face matcher."
                            : "Arresto forzato del face matcher richiesto.";
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Polls once a second for the life of the object. After the first start in this session it
        /// recomputes the running flag and pushes it to the UI only when it differs, which also
        /// picks up matching processes that were started or ended without going through the tracked
        /// Process.
        /// </summary>
        private async Task WatchFaceEncoderProcessAsync(CancellationToken token)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

            try
            {
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    if (!_hasStartedFaceEncoderInSession)
                    {
                        continue;
                    }

                    var isRunning = ComputeIsFaceEncoderRunning();
                    // Compared before marshalling, so an unchanged state costs no UI round trip.
                    if (isRunning != IsFaceEncoderRunning)
                    {
                        await InvokeOnUiThreadAsync(() => IsFaceEncoderRunning = isRunning).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown path when the watcher is disposed.
            }
        }

        /// <summary>
        /// Same polling logic as the encoder watcher, for the matcher flag.
        /// </summary>
        private async Task WatchFaceMatcherProcessAsync(CancellationToken token)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

            try
            {
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    if (!_hasStartedFaceMatcherInSession)
                    {
                        continue;
                    }

                    var isRunning = ComputeIsFaceMatcherRunning();
                    if (isRunning != IsFaceMatcherRunning)
                    {
                        await InvokeOnUiThreadAsync(() => IsFaceMatcherRunning = isRunning).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown path when the watcher is disposed.
            }
        }

        /// <summary>
        /// The task reference check starts at most one watcher per object. Later calls return at
        /// once.
        /// </summary>
        private void EnsureFaceEncoderWatcherStarted()
        {
            if (_faceEncoderWatcherTask != null)
            {
                return;
            }

            _faceEncoderWatcherTokenSource = new CancellationTokenSource();
            _faceEncoderWatcherTask = WatchFaceEncoderProcessAsync(_faceEncoderWatcherTokenSource.Token);
        }

        private void EnsureFaceMatcherWatcherStarted()
        {
            if (_faceMatcherWatcherTask != null)
            {
                return;
            }

            _faceMatcherWatcherTokenSource = new CancellationTokenSource();
            _faceMatcherWatcherTask = WatchFaceMatcherProcessAsync(_faceMatcherWatcherTokenSource.Token);
        }

        /// <summary>
        /// Cancels and disposes any previous token source before starting a new tailer. The
        /// previous task is not awaited here.
        /// </summary>
        private void StartFaceEncoderLogWatcher(string logFilePath, StringBuilder outputLines, StringBuilder transcriptLines)
        {
            _faceEncoderLogWatcherTokenSource?.Cancel();
            _faceEncoderLogWatcherTokenSource?.Dispose();
            _faceEncoderLogWatcherTokenSource = new CancellationTokenSource();
            _faceEncoderLogWatcherTask = WatchFaceEncoderLogFileAsync(
                logFilePath,
                outputLines,
                transcriptLines,
                _faceEncoderLogWatcherTokenSource.Token);
        }

        private void StartFaceMatcherLogWatcher(string logFilePath, StringBuilder outputLines, StringBuilder transcriptLines)
        {
            _faceMatcherLogWatcherTokenSource?.Cancel();
            _faceMatcherLogWatcherTokenSource?.Dispose();
            _faceMatcherLogWatcherTokenSource = new CancellationTokenSource();
            _faceMatcherLogWatcherTask = WatchFaceMatcherLogFileAsync(
                logFilePath,
                outputLines,
                transcriptLines,
                _faceMatcherLogWatcherTokenSource.Token);
        }

        /// <summary>
        /// The fields are swapped to null before awaiting, so a second call, for example from a
        /// stop and then the run's finally, returns at once. Cancellation surfaces from the awaited
        /// task as OperationCanceledException and is swallowed.
        /// </summary>
        private async Task StopFaceEncoderLogWatcherAsync()
        {
            var tokenSource = _faceEncoderLogWatcherTokenSource;
            var watcherTask = _faceEncoderLogWatcherTask;
            _faceEncoderLogWatcherTokenSource = null;
            _faceEncoderLogWatcherTask = null;

            if (tokenSource == null)
            {
                return;
            }

            try
            {
                await tokenSource.CancelAsync().ConfigureAwait(false);
                if (watcherTask != null)
                {
                    await watcherTask.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                tokenSource.Dispose();
            }
        }

        private async Task StopFaceMatcherLogWatcherAsync()
        {
            var tokenSource = _faceMatcherLogWatcherTokenSource;
            var watcherTask = _faceMatcherLogWatcherTask;
            _faceMatcherLogWatcherTokenSource = null;
            _faceMatcherLogWatcherTask = null;

            if (tokenSource == null)
            {
                return;
            }

            try
            {
                await tokenSource.CancelAsync().ConfigureAwait(false);
                if (watcherTask != null)
                {
                    await watcherTask.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                tokenSource.Dispose();
            }
        }

        /// <summary>
        /// Tails a log file by reopening it every 250 ms, seeking to the last read position and
        /// reading to the end. A file shorter than that position is read again from the start.
        /// Example: position 4000 and a file now 1200 bytes long restart reading at 0. A missing
        /// file is waited for.
        /// </summary>
        private async Task WatchFaceEncoderLogFileAsync(
            string logFilePath,
            StringBuilder outputLines,
            StringBuilder transcriptLines,
            CancellationToken token)
        {
            var filePosition = 0L;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (File.Exists(logFilePath))
                    {
                        // FileShare.ReadWrite | FileShare.Delete lets the writing process keep
                        // writing, replace or delete the file while it is open here.
                        using var stream = new FileStream(
                            logFilePath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete);

                        if (filePosition > stream.Length)
                        {
                            filePosition = 0;
                        }

                        stream.Seek(filePosition, SeekOrigin.Begin);
                        using var reader = new StreamReader(stream);
                        while (!reader.EndOfStream)
                        {
                            var line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                            AppendFaceProcessOutput(outputLines, transcriptLines, line, isError: false);
                        }

                        // The position is taken after reading to the end, so the next poll starts
                        // where this one stopped.
                        filePosition = stream.Position;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Passed on so the loop ends and StopFaceEncoderLogWatcherAsync can await the
                    // task.
                    throw;
                }
                catch (IOException)
                {
                    // Python may rotate or finalize the log file on shutdown; retry on the next poll.
                }
                catch (UnauthorizedAccessException)
                {
                    // Si puo' verificare per breve tempo mentre il file viene sostituito;
                    // continua il polling senza interrompere il watcher.
                }

                // The delay also observes the token, so a stop during the wait ends the loop with
                // OperationCanceledException.
                await Task.Delay(TimeSpan.FromMilliseconds(250), token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same tailing logic as WatchFaceEncoderLogFileAsync, feeding the matcher's transcript
        /// instead.
        /// </summary>
        private async Task WatchFaceMatcherLogFileAsync(
            string logFilePath,
            StringBuilder outputLines,
            StringBuilder transcriptLines,
            CancellationToken token)
        {
            var filePosition = 0L;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (File.Exists(logFilePath))
                    {
                        using var stream = new FileStream(
                            logFilePath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete);

                        if (filePosition > stream.Length)
                        {
                            filePosition = 0;
                        }

                        stream.Seek(filePosition, SeekOrigin.Begin);
                        using var reader = new StreamReader(stream);
                        while (!reader.EndOfStream)
                        {
                            var line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                            AppendFaceMatcherProcessOutput(outputLines, transcriptLines, line, isError: false);
                        }

                        filePosition = stream.Position;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (IOException)
                {
                    // Python may rotate or finalize the log file on shutdown; retry on the next poll.
                }
                catch (UnauthorizedAccessException)
                {
                    // Si puo' verificare per breve tempo mentre il file viene sostituito;
                    // continua il polling senza interrompere il watcher.
                }

                await Task.Delay(TimeSpan.FromMilliseconds(250), token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The GPU choice is offered only when both builds resolve. Only a GPU build forces GPU on,
        /// and a missing GPU build forces it off. With both present the user's choice stays. These
        /// writes go to _ai directly, bypassing SetUseFaceGpu and its upsample adjustment.
        /// </summary>
        private void RefreshFaceExecutableCapabilities()
        {
            var configuredPath = NormalizeFilePathArgument(_ai.FaceExecutablePath);
            var hasCpuExecutable = !string.IsNullOrWhiteSpace(ResolveConfiguredFaceEncoderExecutablePath(configuredPath, useGpu: false));
            var hasGpuExecutable = !string.IsNullOrWhiteSpace(ResolveConfiguredFaceEncoderExecutablePath(configuredPath, useGpu: true));

            _ai.FaceGpuOptionEnabled = hasCpuExecutable && hasGpuExecutable;

            if (hasGpuExecutable && !hasCpuExecutable)
            {
                _ai.UseFaceGpu = true;
            }
            else if (!hasGpuExecutable)
            {
                _ai.UseFaceGpu = false;
            }
        }

        /// <summary>
        /// Without a models folder holding all four model files, the GPU option is turned off
        /// synchronously. Otherwise a background validation starts under a new version number and
        /// is not awaited.
        /// </summary>
        private void QueueRefreshNumberAiGpuCapabilities()
        {
            if (!TryBuildNumberAiModelConfiguration(out var configuration))
            {
                _numberAiGpuValidationPending = false;
                NumberAiGpuOptionEnabled = false;
                _ai.UseNumberAiGpu = false;
                return;
            }

            _numberAiGpuValidationPending = true;
            var requestVersion = Interlocked.Increment(ref _numberAiGpuRefreshVersion);
            _ = RefreshNumberAiGpuCapabilitiesAsync(configuration!, requestVersion);
        }

        private async Task RefreshNumberAiGpuCapabilitiesAsync(ObraBex.Core.ModelConfiguration configuration, int requestVersion)
        {
            try
            {
                // The validation runs on the thread pool because it can be slow. Its out value is
                // discarded.
                var gpuAvailable = await Task.Run(() => NumberRecognitionEngine.TryValidateGpuRuntime(
                    configuration,
                    _logger,
                    out _)).ConfigureAwait(false);

                // Checked before and again inside the UI callback, since a newer request can be
                // queued while this one waits for the UI thread.
                if (requestVersion != Volatile.Read(ref _numberAiGpuRefreshVersion))
                {
                    return;
                }

                await InvokeOnUiThreadAsync(() =>
                {
                    if (requestVersion != Volatile.Read(ref _numberAiGpuRefreshVersion))
                    {
                        return;
                    }

                    _numberAiGpuValidationPending = false;
                    NumberAiGpuOptionEnabled = gpuAvailable;
                    if (!gpuAvailable)
                    {
                        _ai.UseNumberAiGpu = false;
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures follow the same version rule. Only the latest check may disable the
                // option.
                if (requestVersion != Volatile.Read(ref _numberAiGpuRefreshVersion))
                {
                    return;
                }

                _logger.LogWarning(ex, "Failed to refresh OCR GPU capabilities.");
                await InvokeOnUiThreadAsync(() =>
                {
                    if (requestVersion != Volatile.Read(ref _numberAiGpuRefreshVersion))
                    {
                        return;
                    }

                    _numberAiGpuValidationPending = false;
                    NumberAiGpuOptionEnabled = false;
                    _ai.UseNumberAiGpu = false;
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Turning GPU off is always accepted. Turning it on is accepted when the option is enabled
        /// or while a validation is pending. Example: GPU is ticked right after a models folder is
        /// chosen, and the tick holds until the check ends, which resets it to false if the GPU is
        /// unavailable.
        /// </summary>
        private void SetUseNumberAiGpu(bool value)
        {
            if (!value)
            {
                _ai.UseNumberAiGpu = false;
                return;
            }

            if (!NumberAiGpuOptionEnabled)
            {
                if (!_numberAiGpuValidationPending)
                {
                    _ai.UseNumberAiGpu = false;
                    return;
                }
            }

            _ai.UseNumberAiGpu = true;
        }

        /// <summary>
        /// Expects detection.cfg, detection.weights, recognition.cfg and recognition.weights in the
        /// folder, after trimming spaces and quotes and making the path absolute. configuration is
        /// set even when a file is missing, so only a true result means it is usable.
        /// </summary>
        private bool TryBuildNumberAiModelConfiguration(out ObraBex.Core.ModelConfiguration? configuration)
        {
            configuration = null;
            if (string.IsNullOrWhiteSpace(ModelsFolderPath))
            {
                return false;
            }

            var modelsFolder = Path.GetFullPath(ModelsFolderPath.Trim().Trim('"'));
            if (!Directory.Exists(modelsFolder))
            {
                return false;
            }

            configuration = new ObraBex.Core.ModelConfiguration
            {
                DetectionCfg = Path.Combine(modelsFolder, "detection.cfg"),
                DetectionWeights = Path.Combine(modelsFolder, "detection.weights"),
                RecognitionCfg = Path.Combine(modelsFolder, "recognition.cfg"),
                RecognitionWeights = Path.Combine(modelsFolder, "recognition.weights"),
                UseGpu = true
            };

            return File.Exists(configuration.DetectionCfg)
                && File.Exists(configuration.DetectionWeights)
                && File.Exists(configuration.RecognitionCfg)
                && File.Exists(configuration.RecognitionWeights);
        }

        /// <summary>
        /// Raises ShowMessageRequested through the UI path with the tuple (title, message, 0).
        /// ShowErrorMessageAsync uses the same event and values.
        /// </summary>
        private Task ShowMessageAsync(string title, string message)
        {
            return InvokeOnUiThreadAsync(() => ShowMessageRequested?.Invoke(this, Tuple.Create(title, message, 0)));
        }

        private Task ShowErrorMessageAsync(string title, string message)
            => ShowMessageAsync(title, message);

        /// <summary>
        /// Returns true, meaning go ahead, when there is no CSV path, the file does not exist, or
        /// no confirmation handler is set. Otherwise it returns the handler's answer.
        /// </summary>
        internal async Task<bool> ConfirmAiCsvOverwriteIfNeededAsync()
        {
            var csvPath = NormalizeFilePathArgument(CsvOutputPath);
            if (string.IsNullOrWhiteSpace(csvPath) || !File.Exists(csvPath))
            {
                return true;
            }

            var confirmation = ConfirmAiCsvOverwriteAsync;
            if (confirmation is null)
            {
                return true;
            }

            var message = $"Il file CSV esiste gia:{Environment.NewLine}{csvPath}{Environment.NewLine}{Environment.NewLine}Vuoi sovrascriverlo? Se scegli Annulla l'operazione OCR non verra avviata.";
            return await confirmation(AiCsvOverwriteDialogTitle, message).ConfigureAwait(false);
        }

        /// <summary>
        /// Assigns only when the path changes, so an unchanged destination raises no event.
        /// </summary>
        internal void UpdateAiCsvOutputPathForDestination()
        {
            var updatedPath = BuildAiCsvOutputPathForDestination(CsvOutputPath, DestinationPath);
            if (string.Equals(updatedPath, CsvOutputPath, StringComparison.Ordinal))
            {
                return;
            }

            CsvOutputPath = updatedPath;
        }

        /// <summary>
        /// Keeps the CSV's folder and extension and names the file after the destination's last
        /// folder, with invalid file-name characters replaced by '_'. Example: C:\out\ocr.csv and
        /// destination D:\Races\Spring Run\ give C:\out\Spring Run.csv. A blank current path is
        /// returned as given, and a blank or root destination leaves the trimmed current path.
        /// </summary>
        internal static string BuildAiCsvOutputPathForDestination(string? currentCsvOutputPath, string? destinationPath)
        {
            var normalizedCurrentCsvPath = NormalizeFilePathArgument(currentCsvOutputPath);
            if (string.IsNullOrWhiteSpace(normalizedCurrentCsvPath))
            {
                return currentCsvOutputPath!;
            }

            var currentDirectory = Path.GetDirectoryName(normalizedCurrentCsvPath);
            var destinationFolderName = GetDestinationFolderName(destinationPath);
            if (string.IsNullOrWhiteSpace(destinationFolderName))
            {
                return normalizedCurrentCsvPath;
            }

            var extension = Path.GetExtension(normalizedCurrentCsvPath);
            // A CSV path without an extension gets ".csv" once renamed.
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".csv";
            }

            var fileName = SanitizeFileName(destinationFolderName) + extension;
            return string.IsNullOrWhiteSpace(currentDirectory)
                ? fileName
                : Path.Combine(currentDirectory, fileName);
        }

        /// <summary>
        /// Returns the last folder name, or empty for blank paths and for roots such as C:\, whose
        /// trimmed form equals its own root.
        /// </summary>
        private static string GetDestinationFolderName(string? destinationPath)
        {
            var normalizedDestinationPath = NormalizeDirectoryPathArgument(destinationPath);
            if (string.IsNullOrWhiteSpace(normalizedDestinationPath))
            {
                return string.Empty;
            }

            var trimmedDestinationPath = normalizedDestinationPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(trimmedDestinationPath))
            {
                return string.Empty;
            }

            var pathRoot = Path.GetPathRoot(trimmedDestinationPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.IsNullOrWhiteSpace(pathRoot)
                && string.Equals(trimmedDestinationPath, pathRoot, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return Path.GetFileName(trimmedDestinationPath);
        }

        /// <summary>
        /// Replaces each invalid character with '_', one for one. Unlike
        /// BuildSafeFaceEncoderRaceName it keeps whitespace and does not merge runs of replaced
        /// characters.
        /// </summary>
        private static string SanitizeFileName(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(value.Length);
            foreach (var character in value)
            {
                builder.Append(Array.IndexOf(invalidChars, character) >= 0 ? '_' : character);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Ignored unless both builds exist. On a real change, FaceUpsample follows the
        /// recommendation for the new mode only if it still held the old mode's recommended value.
        /// Example: CPU with upsample on switches to GPU with upsample off, while CPU with upsample
        /// off stays off.
        /// </summary>
        private void SetUseFaceGpu(bool value)
        {
            var previousValue = _ai.UseFaceGpu;
            if (!FaceGpuOptionEnabled)
            {
                return;
            }

            if (previousValue == value)
            {
                return;
            }

            _ai.UseFaceGpu = value;
            var previousRecommendedUpsample = GetRecommendedFaceUpsample(previousValue);
            if (_ai.FaceUpsample == previousRecommendedUpsample)
            {
                _ai.FaceUpsample = GetRecommendedFaceUpsample(value);
            }
        }

        private void TrackFaceEncoderProcess(Process process)
        {
            lock (_faceEncoderProcessLock)
            {
                _faceEncoderProcess = process;
            }
        }

        private void TrackFaceMatcherProcess(Process process)
        {
            lock (_faceMatcherProcessLock)
            {
                _faceMatcherProcess = process;
            }
        }

        /// <summary>
        /// Both branches clear the field; the process object is disposed by its owner, not here,
        /// and may already be disposed (the run's using ends before its finally), so it is only
        /// read through IsProcessAlive.
        /// </summary>
        private void ClearTrackedFaceEncoderProcess()
        {
            lock (_faceEncoderProcessLock)
            {
                if (_faceEncoderProcess is not null && !IsProcessAlive(_faceEncoderProcess))
                {
                    _faceEncoderProcess = null;
                }
                else
                {
                    _faceEncoderProcess = null;
                }
            }
        }

        private void ClearTrackedFaceMatcherProcess()
        {
            lock (_faceMatcherProcessLock)
            {
                if (_faceMatcherProcess is not null && !IsProcessAlive(_faceMatcherProcess))
                {
                    _faceMatcherProcess = null;
                }
                else
                {
                    _faceMatcherProcess = null;
                }
            }
        }

        /// <summary>
        /// Returns the tracked process only while HasExited is false. An exited process is cleared
        /// so that later calls fall back to scanning.
        /// </summary>
        private Process? GetTrackedFaceEncoderProcess()
        {
            lock (_faceEncoderProcessLock)
            {
                if (_faceEncoderProcess is null)
                {
                    return null;
                }

                if (_faceEncoderProcess.HasExited)
                {
                    _faceEncoderProcess = null;
                    return null;
                }

                return _faceEncoderProcess;
            }
        }

        private Process? GetTrackedFaceMatcherProcess()
        {
            lock (_faceMatcherProcessLock)
            {
                if (_faceMatcherProcess is null)
                {
                    return null;
                }

                if (_faceMatcherProcess.HasExited)
                {
                    _faceMatcherProcess = null;
                    return null;
                }

                return _faceMatcherProcess;
            }
        }

        /// <summary>
        /// Looks up processes by the executable's name without extension. It returns the first live
        /// one whose main module path equals the resolved path, case-insensitively, and disposes
        /// every other candidate. Only the build for the current UseFaceGpu choice is searched, and
        /// the caller must dispose the result.
        /// </summary>
        private Process? FindConfiguredFaceEncoderProcess()
        {
            var executablePath = ResolveConfiguredFaceEncoderExecutablePath(FaceExecutablePath, UseFaceGpu);
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return null;
            }

            foreach (var candidate in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath)))
            {
                if (!IsProcessAlive(candidate))
                {
                    candidate.Dispose();
                    continue;
                }

                if (IsMatchingProcessPath(candidate, executablePath))
                {
                    return candidate;
                }

                candidate.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Same search as the encoder version, for the resolved face_matcher.exe.
        /// </summary>
        private Process? FindConfiguredFaceMatcherProcess()
        {
            var executablePath = ResolveConfiguredFaceMatcherExecutablePath(FaceMatcherExecutablePath, FaceExecutablePath);
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return null;
            }

            foreach (var candidate in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath)))
            {
                if (!IsProcessAlive(candidate))
                {
                    candidate.Dispose();
                    continue;
                }

                if (IsMatchingProcessPath(candidate, executablePath))
                {
                    return candidate;
                }

                candidate.Dispose();
            }

            return null;
        }

        /// <summary>
        /// True if a tracked process is alive. Otherwise, after a start in this session, true if a
        /// matching process is found by scanning. The process found is disposed immediately because
        /// only its existence matters.
        /// </summary>
        private bool ComputeIsFaceEncoderRunning()
        {
            if (GetTrackedFaceEncoderProcess() != null)
            {
                return true;
            }

            if (!_hasStartedFaceEncoderInSession)
            {
                return false;
            }

            using var detectedProcess = FindConfiguredFaceEncoderProcess();
            return detectedProcess != null;
        }

        private bool ComputeIsFaceMatcherRunning()
        {
            if (GetTrackedFaceMatcherProcess() != null)
            {
                return true;
            }

            if (!_hasStartedFaceMatcherInSession)
            {
                return false;
            }

            using var detectedProcess = FindConfiguredFaceMatcherProcess();
            return detectedProcess != null;
        }

        /// <summary>
        /// Any exception, for example from a Process that was never started or can no longer be
        /// queried, counts as not alive.
        /// </summary>
        private static bool IsProcessAlive(Process process)
        {
            try
            {
                return !process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reading MainModule can throw for processes that cannot be inspected, such as those of
        /// another user, and those count as no match.
        /// </summary>
        private static bool IsMatchingProcessPath(Process process, string configuredExecutablePath)
        {
            try
            {
                var processFileName = process.MainModule?.FileName;
                return !string.IsNullOrWhiteSpace(processFileName)
                    && string.Equals(
                        Path.GetFullPath(processFileName),
                        Path.GetFullPath(configuredExecutablePath),
                        StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true for a process that has already exited, and otherwise the result of
        /// CloseMainWindow. Exceptions are logged and reported as false, which makes the caller's
        /// status say a forced stop was requested.
        /// </summary>
        private bool TryRequestFaceEncoderStop(Process process)
        {
            if (!IsProcessAlive(process))
            {
                return true;
            }

            try
            {
                return process.CloseMainWindow();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to request graceful stop for face encoder process {ProcessId}", process.Id);
                return false;
            }
        }

        private bool TryRequestFaceMatcherStop(Process process)
        {
            if (!IsProcessAlive(process))
            {
                return true;
            }

            try
            {
                return process.CloseMainWindow();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to request graceful stop for face matcher process {ProcessId}", process.Id);
                return false;
            }
        }

        /// <summary>
        /// Returns true if the process ends within the timeout. On timeout it checks once more, so
        /// an exit right at the deadline still counts. Example: with a 5 s timeout, an exit at 3 s
        /// gives true, and a process still running at 5 s gives false.
        /// </summary>
        private static async Task<bool> WaitForProcessExitAsync(Process process, TimeSpan timeout)
        {
            if (!IsProcessAlive(process))
            {
                return true;
            }

            using var timeoutSource = new CancellationTokenSource(timeout);
            try
            {
                await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                return !IsProcessAlive(process);
            }
        }

        /// <summary>
        /// Called concurrently from stdout, stderr and the log tailer, so each buffer is locked
        /// while written. Blank lines are dropped. The whole transcript is copied under its lock
        /// and pushed to FaceCommandOutput without awaiting, so the UI shows all output so far,
        /// with stderr lines prefixed "[stderr] ".
        /// </summary>
        private void AppendFaceProcessOutput(StringBuilder builder, StringBuilder transcriptBuilder, string? line, bool isError)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            lock (builder)
            {
                builder.AppendLine(line);
            }

            if (isError)
            {
                Console.Error.WriteLine(line);
            }
            else
            {
                Console.WriteLine(line);
            }

            string transcript;
            lock (transcriptBuilder)
            {
                if (isError)
                {
                    transcriptBuilder.Append("[stderr] ");
                }

                transcriptBuilder.AppendLine(line);
                transcript = transcriptBuilder.ToString();
            }

            _ = InvokeOnUiThreadAsync(() => FaceCommandOutput = transcript);
        }

        /// <summary>
        /// Same logic as AppendFaceProcessOutput, updating FaceMatcherCommandOutput.
        /// </summary>
        private void AppendFaceMatcherProcessOutput(StringBuilder builder, StringBuilder transcriptBuilder, string? line, bool isError)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            lock (builder)
            {
                builder.AppendLine(line);
            }

            if (isError)
            {
                Console.Error.WriteLine(line);
            }
            else
            {
                Console.WriteLine(line);
            }

            string transcript;
            lock (transcriptBuilder)
            {
                if (isError)
                {
                    transcriptBuilder.Append("[stderr] ");
                }

                transcriptBuilder.AppendLine(line);
                transcript = transcriptBuilder.ToString();
            }

            _ = InvokeOnUiThreadAsync(() => FaceMatcherCommandOutput = transcript);
        }

        /// <summary>
        /// Returns the first existing candidate from EnumerateFaceMatcherExecutableCandidates, or
        /// null when none exists.
        /// </summary>
        internal static string? ResolveConfiguredFaceMatcherExecutablePath(string? configuredPath, string? fallbackEncoderPath)
        {
            foreach (var candidate in EnumerateFaceMatcherExecutableCandidates(configuredPath, fallbackEncoderPath))
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the configured file if it exists. For a folder it takes its newest top-level .pkl
        /// by last write time. Otherwise it takes the newest .pkl in the face output folder, or
        /// returns null. A configured folder without a .pkl falls through to the output folder.
        /// </summary>
        internal static string? ResolveConfiguredFaceMatcherEncodingsPath(string? configuredPath, string? fallbackOutputFolderPath)
        {
            var normalizedConfiguredPath = NormalizeFilePathArgument(configuredPath);
            if (File.Exists(normalizedConfiguredPath))
            {
                return normalizedConfiguredPath;
            }

            if (Directory.Exists(normalizedConfiguredPath))
            {
                var latestPkl = new DirectoryInfo(normalizedConfiguredPath)
                    .EnumerateFiles("*.pkl", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (latestPkl is not null)
                {
                    return latestPkl.FullName;
                }
            }

            var normalizedFallbackPath = NormalizeDirectoryPathArgument(fallbackOutputFolderPath);
            if (Directory.Exists(normalizedFallbackPath))
            {
                return new DirectoryInfo(normalizedFallbackPath)
                    .EnumerateFiles("*.pkl", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .FirstOrDefault()?.FullName;
            }

            return null;
        }

        /// <summary>
        /// Returns the first existing candidate for the requested build, or null. A null result for
        /// either build is what RefreshFaceExecutableCapabilities reads as that build missing.
        /// </summary>
        internal static string? ResolveConfiguredFaceEncoderExecutablePath(string? configuredPath, bool useGpu)
        {
            var variant = useGpu ? "gpu" : "cpu";
            foreach (var candidate in EnumerateFaceEncoderExecutableCandidates(configuredPath, variant))
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Both names share one timestamp token and the safe race name. Example: destination
        /// ...\Spring Run gives face_encodings_&lt;token&gt;_Spring_Run.pkl and
        /// encoder_log_&lt;token&gt;_Spring_Run.txt.
        /// </summary>
        internal static (string OutputFilePath, string LogFilePath) BuildFaceEncoderOutputPaths(
            string outputFolderPath,
            string imagesFolderPath,
            DateTime timestamp)
        {
            var raceName = BuildSafeFaceEncoderRaceName(imagesFolderPath);
            // The token is sortable (year, month, day, then time), so file names sort in creation
            // order.
            var timestampToken = timestamp.ToString("yyyyMMdd_HHmmss");
            return (
                Path.Combine(outputFolderPath, $"face_encodings_{timestampToken}_{raceName}.pkl"),
                Path.Combine(outputFolderPath, $"encoder_log_{timestampToken}_{raceName}.txt"));
        }

        internal static bool IsValidFaceUploadPath(string? value)
            => FaceUploadPathRegex.IsMatch((value ?? string.Empty).Trim());

        /// <summary>
        /// Converts backslashes to '/', drops trailing slashes from the base and slashes at both
        /// ends of the relative part, then joins them with one '/'. Example: "/srv/data/" and
        /// "\1234/05.a/b\" give "/srv/data/1234/05.a/b". A blank side returns the other side.
        /// </summary>
        internal static string CombineRemoteUploadPath(string? basePath, string? relativePath)
        {
            var normalizedBasePath = (basePath ?? string.Empty).Trim().Replace('\\', '/').TrimEnd('/');
            var normalizedRelativePath = (relativePath ?? string.Empty).Trim().Replace('\\', '/').Trim('/');

            if (string.IsNullOrWhiteSpace(normalizedBasePath))
            {
                return normalizedRelativePath;
            }

            return string.IsNullOrWhiteSpace(normalizedRelativePath)
                ? normalizedBasePath
                : $"{normalizedBasePath}/{normalizedRelativePath}";
        }

        /// <summary>
        /// Username, address, port and the two remote paths are read with GetRememberedValue, while
        /// the password and the dry-run flag use the raw variant. The port falls back to "22". The
        /// values are written to _ai directly while the loading flag is set.
        /// </summary>
        private void LoadFaceSshUserPreferences()
        {
            if (_pickerPreferenceService is null)
            {
                return;
            }

            _isLoadingFaceSshUserPreferences = true;
            try
            {
                _ai.FaceSshUsername = _pickerPreferenceService.GetRememberedValue("FaceAI.Ssh.Username") ?? string.Empty;
                _ai.FaceSshPassword = _pickerPreferenceService.GetRememberedRawValue("FaceAI.Ssh.Password") ?? string.Empty;
                _ai.FaceSshAddress = _pickerPreferenceService.GetRememberedValue("FaceAI.Ssh.Address") ?? string.Empty;
                _ai.FaceSshPort = _pickerPreferenceService.GetRememberedValue("FaceAI.Ssh.Port") ?? "22";
                _ai.FaceSshPathA = _pickerPreferenceService.GetRememberedValue("FaceAI.Ssh.PathA") ?? string.Empty;
                _ai.FaceSshPathB = _pickerPreferenceService.GetRememberedValue("FaceAI.Ssh.PathB") ?? string.Empty;
                _ai.FaceUploadDryRun = TryGetRememberedBoolPreference("FaceAI.Upload.DryRun");
            }
            finally
            {
                _isLoadingFaceSshUserPreferences = false;
            }
        }

        /// <summary>
        /// Updates the view model first, then stores the value unless loading is in progress.
        /// Without a preference service nothing is stored.
        /// </summary>
        private void SetFaceSshPreferenceValue(string preferenceKey, Action<string> setValue, string value)
        {
            setValue(value);
            if (_isLoadingFaceSshUserPreferences)
            {
                return;
            }

            _pickerPreferenceService?.RememberRawValue(preferenceKey, value);
        }

        private void SetFaceSshPreferenceBoolValue(string preferenceKey, Action<bool> setValue, bool value)
        {
            setValue(value);
            if (_isLoadingFaceSshUserPreferences)
            {
                return;
            }

            _pickerPreferenceService?.RememberRawValue(preferenceKey, value ? bool.TrueString : bool.FalseString);
        }

        /// <summary>
        /// A missing or unparsable value counts as false.
        /// </summary>
        private bool TryGetRememberedBoolPreference(string preferenceKey)
        {
            var rawValue = _pickerPreferenceService?.GetRememberedRawValue(preferenceKey);
            return bool.TryParse(rawValue, out var result) && result;
        }

        /// <summary>
        /// Validation order: local .pkl, then username and address, then port, then both remote
        /// paths. Each remote base is joined with FaceUploadPath, and the file name is added later
        /// when the command is built. Example: A "/a", B "/b" and path "1234/05.x/y" give
        /// "/a/1234/05.x/y" and "/b/1234/05.x/y".
        /// </summary>
        private bool TryBuildFaceUploadRequest(out FaceUploadRequest request, out string validationMessage)
        {
            request = null!;
            validationMessage = string.Empty;

            var localFilePath = ResolveFaceEncoderUploadSourceFile();
            if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
            {
                validationMessage = "File .pkl face encoder non trovato nella cartella output.";
                return false;
            }

            var userName = FaceSshUsername.Trim();
            var password = FaceSshPassword;
            var serverAddress = FaceSshAddress.Trim();

            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(serverAddress))
            {
                validationMessage = "Inserisci username e indirizzo SSH.";
                return false;
            }

            if (!int.TryParse(FaceSshPort.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var port)
                || port is < 1 or > 65535)
            {
                validationMessage = "Porta SSH non valida.";
                return false;
            }

            var remoteBasePaths = new[]
            {
                FaceSshPathA.Trim(),
                FaceSshPathB.Trim()
            }.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();

            // Both A and B must be non-blank. With only one of them filled the request is refused.
            if (remoteBasePaths.Length != 2)
            {
                validationMessage = "Inserisci path SSH A e path SSH B.";
                return false;
            }

            var relativeUploadPath = FaceUploadPath.Trim();
            var remoteDirectories = remoteBasePaths
                .Select(path => CombineRemoteUploadPath(path, relativeUploadPath))
                .ToArray();

            request = new FaceUploadRequest(
                localFilePath,
                userName,
                password,
                serverAddress,
                port,
                remoteDirectories);

            return true;
        }

        /// <summary>
        /// Returns null when the output folder does not exist. Otherwise it looks for encodings of
        /// the current destination only.
        /// </summary>
        private string? ResolveFaceEncoderUploadSourceFile()
        {
            var outputFolderPath = NormalizeDirectoryPathArgument(FaceOutputFolderPath);
            if (!Directory.Exists(outputFolderPath))
            {
                return null;
            }

            return ResolveLatestFaceUploadSourceFile(outputFolderPath, NormalizeDirectoryPathArgument(DestinationPath));
        }

        /// <summary>
        /// Picks the newest face_encodings_&lt;yyyyMMdd_HHmmss&gt;_&lt;race&gt;.pkl for this
        /// destination's race name, with the name as tie-breaker; encodings from other destinations
        /// in the same folder, such as a race whose name ends with this one, are ignored.
        /// </summary>
        internal static string? ResolveLatestFaceUploadSourceFile(string? outputFolderPath, string? imagesFolderPath)
        {
            var normalizedOutputFolderPath = NormalizeDirectoryPathArgument(outputFolderPath);
            if (!Directory.Exists(normalizedOutputFolderPath))
            {
                return null;
            }

            var raceName = BuildSafeFaceEncoderRaceName(NormalizeDirectoryPathArgument(imagesFolderPath));
            // Built from the same race-name rule as BuildFaceEncoderOutputPaths, so it matches the
            // names the encoder run gives for this destination.
            var searchPattern = $"face_encodings_????????_??????_{raceName}.pkl";

            return new DirectoryInfo(normalizedOutputFolderPath)
                .EnumerateFiles(searchPattern, SearchOption.TopDirectoryOnly)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ThenByDescending(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault()?
                .FullName;
        }

        /// <summary>
        /// Runs all scp commands in one PowerShell process with its own window and no redirection.
        /// A non-zero exit throws with a hint about SSH authentication, and success returns a text
        /// summary of the command, the file and the destinations.
        /// </summary>
        private async Task<string> RunFaceUploadPowerShellAsync(FaceUploadRequest request)
        {
            var commandLine = BuildFaceUploadPowerShellCommand(request);
            var startInfo = CreateFaceUploadProcessStartInfo(commandLine);

            using var process = new Process { StartInfo = startInfo };
            if (!process.Start())
            {
                throw new InvalidOperationException("Avvio PowerShell per upload fallito.");
            }

            await process.WaitForExitAsync().ConfigureAwait(false);

            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"Upload fallito (exit code {process.ExitCode}). Verifica autenticazione SSH o inserisci la password nel terminale se richiesta.");
            }

            var result = new StringBuilder();
            result.AppendLine("Upload Face AI completato.");
            result.AppendLine($"Command: {commandLine}");
            result.AppendLine($"File: {request.LocalPath}");
            foreach (var remoteDirectory in request.RemoteDirectories)
            {
                result.AppendLine($"Destinazione: {remoteDirectory}");
            }

            return result.ToString();
        }

        /// <summary>
        /// -NoProfile skips profile scripts, and -ExecutionPolicy Bypass keeps script policy from
        /// blocking the command. The whole command line is passed as the single argument after
        /// -Command.
        /// </summary>
        private static ProcessStartInfo CreateFaceUploadProcessStartInfo(string commandLine)
        {
            return new ProcessStartInfo
            {
                FileName = ResolvePowerShellExecutable(),
                UseShellExecute = false,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
                RedirectStandardInput = false,
                CreateNoWindow = false,
                ArgumentList =
                {
                    "-NoProfile",
                    "-ExecutionPolicy",
                    "Bypass",
                    "-Command",
                    commandLine
                }
            };
        }

        /// <summary>
        /// The preview is the exact string a real upload would run.
        /// </summary>
        private static string BuildFaceUploadDryRunPreview(FaceUploadRequest request)
        {
            return BuildFaceUploadPowerShellCommand(request);
        }

        /// <summary>
        /// One scp command per remote directory, each ending in the .pkl file name and joined with
        /// "; " so PowerShell runs them one after another.
        /// </summary>
        private static string BuildFaceUploadPowerShellCommand(FaceUploadRequest request)
        {
            var fileName = Path.GetFileName(request.LocalPath);
            var commands = request.RemoteDirectories
                .Select(remoteDirectory =>
                    BuildFaceUploadCopyCommand(request, CombineRemoteUploadPath(remoteDirectory, fileName)))
                .ToArray();

            return string.Join("; ", commands);
        }

        /// <summary>
        /// Windows PowerShell on Windows, PowerShell 7 (pwsh) elsewhere.
        /// </summary>
        private static string ResolvePowerShellExecutable()
        {
            return OperatingSystem.IsWindows()
                ? "powershell.exe"
                : "pwsh";
        }

        private static string BuildFaceUploadCopyCommand(FaceUploadRequest request, string remoteFilePath)
        {
            return BuildScpCommand(request, remoteFilePath);
        }

        /// <summary>
        /// Example: port 2222 gives scp -P 2222 'C:\out\x.pkl' 'user@host:/a/1234/05.x/y/x.pkl'.
        /// </summary>
        private static string BuildScpCommand(FaceUploadRequest request, string remoteFilePath)
        {
            var destinationPath = $"{request.UserName}@{request.ServerAddress}:{remoteFilePath}";
            // Outer single quotes protect the arguments from PowerShell; the remote path is not
            // quoted again, as OpenSSH 9's scp (SFTP mode) takes it literally, with no remote shell.
            return $"scp -P {request.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)} {QuotePowerShellString(request.LocalPath)} {QuotePowerShellString(destinationPath)}";
        }

        /// <summary>
        /// Builds a single-quoted PowerShell literal with embedded single quotes doubled, so it's
        /// becomes 'it''s'. Null gives ''.
        /// </summary>
        private static string QuotePowerShellString(string value)
            => $"'{(value ?? string.Empty).Replace("'", "''", StringComparison.Ordinal)}'";

        /// <summary>
        /// Takes the leaf folder name and turns each run of whitespace or invalid characters into a
        /// single '_', trimming '_' from both ends. It falls back to "race" if nothing remains.
        /// Example: "Spring  Run" gives "Spring_Run".
        /// </summary>
        internal static string BuildSafeFaceEncoderRaceName(string imagesFolderPath)
        {
            var leafName = new DirectoryInfo(imagesFolderPath).Name;
            if (string.IsNullOrWhiteSpace(leafName))
            {
                return "race";
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(leafName.Length);
            var previousUnderscore = false;

            foreach (var character in leafName)
            {
                if (char.IsWhiteSpace(character) || invalidChars.Contains(character))
                {
                    if (!previousUnderscore)
                    {
                        builder.Append('_');
                        previousUnderscore = true;
                    }

                    continue;
                }

                builder.Append(character);
                previousUnderscore = false;
            }

            var normalized = builder.ToString().Trim('_');
            return string.IsNullOrWhiteSpace(normalized) ? "race" : normalized;
        }

        /// <summary>
        /// Default names are result_&lt;token&gt;_&lt;image&gt;.csv and
        /// matcher_log_&lt;token&gt;_&lt;image&gt;.txt. Configured values override them as
        /// ResolveFaceMatcherOutputFilePath decides.
        /// </summary>
        internal static (string CsvPath, string LogPath) ResolveFaceMatcherOutputPaths(
            string configuredCsvPath,
            string configuredLogPath,
            string fallbackRootPath,
            string imagePath,
            DateTime timestamp)
        {
            var imageName = BuildSafeFaceMatcherImageName(imagePath);
            var timestampToken = timestamp.ToString("yyyyMMdd_HHmmss");

            var csvPath = ResolveFaceMatcherOutputFilePath(
                configuredCsvPath,
                fallbackRootPath,
                $"result_{timestampToken}_{imageName}.csv");
            var logPath = ResolveFaceMatcherOutputFilePath(
                configuredLogPath,
                fallbackRootPath,
                $"matcher_log_{timestampToken}_{imageName}.txt");

            return (csvPath, logPath);
        }

        /// <summary>
        /// Unlike the race name, each whitespace or invalid character becomes its own '_', with no
        /// merging. Example: "my photo 1.jpg" gives "my_photo_1", and an empty result gives
        /// "image".
        /// </summary>
        internal static string BuildSafeFaceMatcherImageName(string imagePath)
        {
            var baseName = Path.GetFileNameWithoutExtension(imagePath);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                return "image";
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(baseName.Length);
            foreach (var character in baseName)
            {
                builder.Append(invalidChars.Contains(character) || char.IsWhiteSpace(character) ? '_' : character);
            }

            var normalized = builder.ToString().Trim('_');
            return string.IsNullOrWhiteSpace(normalized) ? "image" : normalized;
        }

        /// <summary>
        /// For a file: face_encoder_&lt;variant&gt;.exe beside it, then in a
        /// face_encoder_&lt;variant&gt; folder next to its folder, then the file itself. For a
        /// folder: the exe inside it, inside its face_encoder_&lt;variant&gt; subfolder, and, when
        /// the folder is itself face_encoder_cpu or face_encoder_gpu, in the sibling folder for the
        /// requested build.
        /// </summary>
        private static IEnumerable<string> EnumerateFaceEncoderExecutableCandidates(string? configuredPath, string variant)
        {
            var normalizedPath = NormalizeFilePathArgument(configuredPath);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                yield break;
            }

            var executableName = $"face_encoder_{variant}.exe";
            if (File.Exists(normalizedPath))
            {
                var fileDirectory = Path.GetDirectoryName(normalizedPath);
                if (!string.IsNullOrWhiteSpace(fileDirectory))
                {
                    yield return Path.Combine(fileDirectory, executableName);

                    var parentDirectory = Directory.GetParent(fileDirectory)?.FullName;
                    if (!string.IsNullOrWhiteSpace(parentDirectory))
                    {
                        yield return Path.Combine(parentDirectory, $"face_encoder_{variant}", executableName);
                    }
                }

                // Because the configured file is the last candidate for both builds, a selected
                // existing file always resolves for CPU and GPU alike.
                yield return normalizedPath;
                yield break;
            }

            yield return Path.Combine(normalizedPath, executableName);
            yield return Path.Combine(normalizedPath, $"face_encoder_{variant}", executableName);

            // Example: folder ...\face_encoder_cpu with variant gpu also yields
            // ...\face_encoder_gpu\face_encoder_gpu.exe.
            var leafFolderName = Path.GetFileName(normalizedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (leafFolderName.Equals("face_encoder_cpu", StringComparison.OrdinalIgnoreCase)
                || leafFolderName.Equals("face_encoder_gpu", StringComparison.OrdinalIgnoreCase))
            {
                var siblingParent = Directory.GetParent(normalizedPath)?.FullName;
                if (!string.IsNullOrWhiteSpace(siblingParent))
                {
                    yield return Path.Combine(siblingParent, $"face_encoder_{variant}", executableName);
                }
            }
        }

        /// <summary>
        /// Order: the configured path as a file, face_matcher.exe inside it, then face_matcher.exe
        /// beside the encoder file, then inside the encoder folder. Blank inputs add no candidates.
        /// </summary>
        private static IEnumerable<string> EnumerateFaceMatcherExecutableCandidates(string? configuredPath, string? fallbackEncoderPath)
        {
            var normalizedPath = NormalizeFilePathArgument(configuredPath);
            if (!string.IsNullOrWhiteSpace(normalizedPath))
            {
                if (File.Exists(normalizedPath))
                {
                    yield return normalizedPath;
                }

                yield return Path.Combine(normalizedPath, "face_matcher.exe");
            }

            var fallbackPath = NormalizeFilePathArgument(fallbackEncoderPath);
            if (!string.IsNullOrWhiteSpace(fallbackPath))
            {
                if (File.Exists(fallbackPath))
                {
                    var fileDirectory = Path.GetDirectoryName(fallbackPath);
                    if (!string.IsNullOrWhiteSpace(fileDirectory))
                    {
                        yield return Path.Combine(fileDirectory, "face_matcher.exe");
                    }
                }

                yield return Path.Combine(fallbackPath, "face_matcher.exe");
            }
        }

        /// <summary>
        /// Values outside 1–5 become 3.
        /// </summary>
        private static int NormalizeFaceParallelism(int value)
        {
            return value is >= 1 and <= 5 ? value : 3;
        }

        /// <summary>
        /// NaN or infinity becomes 0.5. Otherwise the value is rounded to two decimals and clamped
        /// to 0.35–0.75.
        /// </summary>
        private static double NormalizeFaceMatcherTolerance(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0.5;
            }

            return Math.Clamp(Math.Round(value, 2), 0.35, 0.75);
        }

        private static int NormalizeNumberAiWorkloadLevel(int value)
        {
            return value is >= 1 and <= 5 ? value : 3;
        }

        /// <summary>
        /// GPU levels 1–5 map to 4, 8, 16, 24 and 32 with no processor cap. On CPU, level n gives n
        /// workers, capped at the processor count. Example: CPU level 5 on 4 processors gives 4.
        /// </summary>
        private static int ResolveNumberAiWorkerCount(bool useGpu, int workloadLevel)
        {
            var normalizedLevel = NormalizeNumberAiWorkloadLevel(workloadLevel);
            var processorCount = Math.Max(1, Environment.ProcessorCount);
            var maxWorkers = useGpu
                ? normalizedLevel switch
                {
                    1 => 4,
                    2 => 8,
                    3 => 16,
                    4 => 24,
                    _ => 32
                }
                : normalizedLevel switch
                {
                    1 => 1,
                    2 => 2,
                    3 => 3,
                    4 => 4,
                    _ => 5
                };

            return useGpu ? maxWorkers : Math.Min(maxWorkers, processorCount);
        }

        /// <summary>
        /// Zero or negative sizes become 35.
        /// </summary>
        private static int NormalizeFaceMinSize(int value)
        {
            return value > 0 ? value : 35;
        }

        /// <summary>
        /// Upsampling is recommended for the CPU build and not for the GPU build. SetUseFaceGpu
        /// uses this recommendation to decide whether to switch FaceUpsample.
        /// </summary>
        private static bool GetRecommendedFaceUpsample(bool useGpu)
        {
            return !useGpu;
        }

        /// <summary>
        /// The command line shown is the file name plus arguments joined with spaces and no
        /// quoting, so it is meant for reading. The buffers are read under the same locks their
        /// writers use.
        /// </summary>
        private static string BuildFaceEncoderSummary(
            int exitCode,
            ProcessStartInfo startInfo,
            string outputFilePath,
            string logFilePath,
            StringBuilder outputLines,
            StringBuilder errorLines)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"Exit code: {exitCode}");
            builder.AppendLine($"Command: {startInfo.FileName} {string.Join(" ", startInfo.ArgumentList)}");
            builder.AppendLine($"Output file: {outputFilePath}");
            builder.AppendLine($"Log file: {logFilePath}");

            lock (outputLines)
            {
                if (outputLines.Length > 0)
                {
                    builder.AppendLine();
                    builder.AppendLine("STDOUT:");
                    builder.Append(outputLines);
                }
            }

            lock (errorLines)
            {
                if (errorLines.Length > 0)
                {
                    builder.AppendLine();
                    builder.AppendLine("STDERR:");
                    builder.Append(errorLines);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Same layout as the encoder summary, with the CSV path and the match count added.
        /// </summary>
        private static string BuildFaceMatcherSummary(
            int exitCode,
            ProcessStartInfo startInfo,
            string csvPath,
            string logFilePath,
            StringBuilder outputLines,
            StringBuilder errorLines,
            int matchCount)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"Exit code: {exitCode}");
            builder.AppendLine($"Command: {startInfo.FileName} {string.Join(" ", startInfo.ArgumentList)}");
            builder.AppendLine($"Result CSV: {csvPath}");
            builder.AppendLine($"Log file: {logFilePath}");
            builder.AppendLine($"Match count: {matchCount}");

            lock (outputLines)
            {
                if (outputLines.Length > 0)
                {
                    builder.AppendLine();
                    builder.AppendLine("STDOUT:");
                    builder.Append(outputLines);
                }
            }

            lock (errorLines)
            {
                if (errorLines.Length > 0)
                {
                    builder.AppendLine();
                    builder.AppendLine("STDERR:");
                    builder.Append(errorLines);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Takes the first usable candidate among the configured CSV path, the configured log path
        /// and the face output folder: an existing folder is returned as is, otherwise its parent.
        /// If none applies, an "output" folder next to the matcher is used. Example: CSV
        /// D:\m\res.csv gives D:\m.
        /// </summary>
        private static string ResolveFaceMatcherFallbackOutputRoot(
            string? configuredCsvPath,
            string? configuredLogPath,
            string? faceOutputFolderPath,
            string executablePath)
        {
            foreach (var candidate in new[]
                     {
                         NormalizeFilePathArgument(configuredCsvPath),
                         NormalizeFilePathArgument(configuredLogPath),
                         NormalizeDirectoryPathArgument(faceOutputFolderPath)
                     })
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                if (Directory.Exists(candidate))
                {
                    return candidate;
                }

                var parentDirectory = Path.GetDirectoryName(candidate);
                if (!string.IsNullOrWhiteSpace(parentDirectory))
                {
                    return parentDirectory;
                }
            }

            return Path.Combine(Path.GetDirectoryName(executablePath) ?? Environment.CurrentDirectory, "output");
        }

        /// <summary>
        /// Blank gives the fallback root plus the default name. An existing folder, or a path
        /// without an extension, gets the default name appended. Anything else is used as the file
        /// path. Example: D:\m\logs gives D:\m\logs\matcher_log_...txt.
        /// </summary>
        private static string ResolveFaceMatcherOutputFilePath(string? configuredPath, string fallbackRootPath, string defaultFileName)
        {
            var normalizedConfiguredPath = NormalizeFilePathArgument(configuredPath);
            if (string.IsNullOrWhiteSpace(normalizedConfiguredPath))
            {
                return Path.Combine(fallbackRootPath, defaultFileName);
            }

            if (Directory.Exists(normalizedConfiguredPath) || string.IsNullOrWhiteSpace(Path.GetExtension(normalizedConfiguredPath)))
            {
                return Path.Combine(normalizedConfiguredPath, defaultFileName);
            }

            return normalizedConfiguredPath;
        }

        /// <summary>
        /// Searches the whole log, case-insensitively, for any of three phrases. A missing or
        /// unreadable log counts as false.
        /// </summary>
        private async Task<bool> LogIndicatesNoFacesAsync(string logPath)
        {
            try
            {
                if (!File.Exists(logPath))
                {
                    return false;
                }

                var content = await File.ReadAllTextAsync(logPath).ConfigureAwait(false);
                return content.Contains("nessun volt", StringComparison.OrdinalIgnoreCase)
                    || content.Contains("no face", StringComparison.OrdinalIgnoreCase)
                    || content.Contains("0 faces", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Drops blank lines. The first line is a header when any cell mentions file, image, score,
        /// distance or confidence. Each row's first cell gives PhotoId as a file name only. The
        /// score is the first later cell that parses as an invariant number, else the best log
        /// score for that file. Example: header "file,distance" and row "C:\x\IMG_1.JPG,0.42" give
        /// IMG_1.JPG, 0.42 and "distance: 0.42 | score: 0.42".
        /// </summary>
        internal static async Task<List<ParsedFaceMatcherRow>> ParseFaceMatcherCsvAsync(string csvPath, string logPath)
        {
            var parsedRows = new List<ParsedFaceMatcherRow>();
            if (!File.Exists(csvPath))
            {
                return parsedRows;
            }

            var logScores = await ParseFaceMatcherScoresFromLogAsync(logPath).ConfigureAwait(false);

            var lines = (await File.ReadAllLinesAsync(csvPath).ConfigureAwait(false))
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToArray();
            if (lines.Length == 0)
            {
                return parsedRows;
            }

            string[]? header = null;
            var firstRecord = ParseCsvLine(lines[0]);
            // A first line whose cells contain none of these words is treated as data, so
            // headerless files keep their first row.
            var hasHeader = firstRecord.Any(cell =>
                cell.Contains("file", StringComparison.OrdinalIgnoreCase) ||
                cell.Contains("image", StringComparison.OrdinalIgnoreCase) ||
                cell.Contains("score", StringComparison.OrdinalIgnoreCase) ||
                cell.Contains("distance", StringComparison.OrdinalIgnoreCase) ||
                cell.Contains("confidence", StringComparison.OrdinalIgnoreCase));

            int dataStartIndex = 0;
            if (hasHeader)
            {
                header = firstRecord;
                dataStartIndex = 1;
            }

            for (var lineIndex = dataStartIndex; lineIndex < lines.Length; lineIndex++)
            {
                var line = lines[lineIndex].Trim();
                var values = ParseCsvLine(line);
                if (values.Length == 0 || string.IsNullOrWhiteSpace(values[0]))
                {
                    continue;
                }

                // Only the file name is kept, because photos are matched by name under
                // DestinationPath, not by the path the matcher saw.
                var photoId = Path.GetFileName(values[0]);
                double? score = null;
                for (var index = 1; index < values.Length; index++)
                {
                    if (double.TryParse(values[index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var numericValue))
                    {
                        score = numericValue;
                        break;
                    }
                }

                if (score is null && logScores.TryGetValue(photoId, out var logScore))
                {
                    score = logScore;
                }

                var debugSegments = new List<string>();
                for (var index = 1; index < values.Length; index++)
                {
                    var value = values[index];
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    // Cells past the header's length, or all cells when there is no header, are
                    // labelled col<n>, counting from 1.
                    var label = header is not null && index < header.Length
                        ? header[index]
                        : $"col{index + 1}";
                    debugSegments.Add($"{label}: {value}");
                }

                if (score is not null)
                {
                    debugSegments.Add($"score: {score.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
                }

                var debugSummary = string.Join(" | ", debugSegments);
                parsedRows.Add(new ParsedFaceMatcherRow(photoId, score, line, debugSummary));
            }

            return parsedRows;
        }

        /// <summary>
        /// Keeps the highest percentage for each file name, case-insensitively, and accepts either
        /// a comma or a dot as decimal separator. Example: two lines for IMG_1.JPG with 87,5% and
        /// 90% give 90.
        /// </summary>
        private static async Task<Dictionary<string, double>> ParseFaceMatcherScoresFromLogAsync(string logPath)
        {
            var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(logPath))
            {
                return scores;
            }

            var lines = await File.ReadAllLinesAsync(logPath).ConfigureAwait(false);
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Example: "... in X:/Race/Foto_16_01_2026/IMG_2945.JPG - [Somiglianza: 100%] ..."
                var match = Regex.Match(
                    line,
                    @"in\s+(?<path>.+?)\s+-\s+\[Somiglianza:\s*(?<score>[0-9]+(?:[\.,][0-9]+)?)%\]",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                if (!match.Success)
                {
                    continue;
                }

                var fileName = Path.GetFileName(match.Groups["path"].Value.Trim());
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }

                var raw = match.Groups["score"].Value.Replace(',', '.');
                if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var score))
                {
                    continue;
                }

                if (!scores.TryGetValue(fileName, out var currentScore) || score > currentScore)
                {
                    scores[fileName] = score;
                }
            }

            return scores;
        }

        /// <summary>
        /// A minimal CSV split: a double quote toggles quoted mode and is dropped, commas inside
        /// quotes are kept, and each cell is trimmed. A doubled quote toggles twice and disappears.
        /// Example: a,"b,c", d gives a, b,c and d.
        /// </summary>
        private static string[] ParseCsvLine(string line)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            var inQuotes = false;

            foreach (var character in line)
            {
                if (character == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                if (character == ',' && !inQuotes)
                {
                    result.Add(current.ToString().Trim());
                    current.Clear();
                    continue;
                }

                current.Append(character);
            }

            result.Add(current.ToString().Trim());
            return result.ToArray();
        }

        /// <summary>
        /// Walks every file under the destination once and groups full paths by requested file
        /// name, case-insensitively. Names that are not found are absent from the map. An empty or
        /// missing root, or no names, gives an empty map without scanning.
        /// </summary>
        private static Dictionary<string, List<string>> ResolveDestinationImagesByFileName(
            string? destinationRoot,
            IEnumerable<string> fileNames)
        {
            var resolved = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var normalizedDestinationRoot = NormalizeDirectoryPathArgument(destinationRoot);
            if (string.IsNullOrWhiteSpace(normalizedDestinationRoot) || !Directory.Exists(normalizedDestinationRoot))
            {
                return resolved;
            }

            var requestedFileNames = new HashSet<string>(
                fileNames.Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => Path.GetFileName(name)),
                StringComparer.OrdinalIgnoreCase);

            if (requestedFileNames.Count == 0)
            {
                return resolved;
            }

            foreach (var filePath in Directory.EnumerateFiles(normalizedDestinationRoot, "*", SearchOption.AllDirectories))
            {
                var fileName = Path.GetFileName(filePath);
                if (!requestedFileNames.Contains(fileName))
                {
                    continue;
                }

                if (!resolved.TryGetValue(fileName, out var list))
                {
                    list = new List<string>();
                    resolved[fileName] = list;
                }

                list.Add(filePath);
            }

            return resolved;
        }

        /// <summary>
        /// Trims spaces and surrounding quotes, then trailing separators, but only when the path is
        /// longer than its root. Example: "C:\Photos\" in quotes gives C:\Photos, while C:\ stays
        /// C:\. A relative path has an empty root, so it keeps its trailing separator.
        /// </summary>
        private static string NormalizeDirectoryPathArgument(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var candidate = value.Trim().Trim('"');
            var root = Path.GetPathRoot(candidate);
            if (!string.IsNullOrEmpty(root) && candidate.Length > root.Length)
            {
                candidate = candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            return candidate;
        }

        /// <summary>
        /// Trims spaces and surrounding double quotes, as left by pasting a quoted path. Null or
        /// blank gives empty.
        /// </summary>
        private static string NormalizeFilePathArgument(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Trim().Trim('"');
        }
        #endregion
        #region Eventi per azioni che richiedono dialoghi
        /// <summary>
        /// Raised by the command methods below through ?.Invoke, so nothing happens when no handler
        /// is attached.
        /// </summary>
        public event EventHandler? SelectSourceFolderRequested;
        public event EventHandler? SelectDestinationFolderRequested;
        public event EventHandler? SelectLogoFileRequested;
        public event EventHandler? SelectModelsFolderRequested;
        public event EventHandler? SelectCsvOutputRequested;
        public event EventHandler<string>? SaveSettingsRequested;
        public event EventHandler<string>? LoadSettingsRequested;
        public event EventHandler? SelectColorRequested;
        /// <summary>
        /// The tuple carries title, message and a number. ShowMessageAsync, the only place in this
        /// class that raises the event, passes 0.
        /// </summary>
        public event EventHandler<Tuple<string, string, int>>? ShowMessageRequested;
        public event EventHandler? SelectTransparentColorRequested;
        #endregion

        #region Metodi per i Comandi
        private void SelectSourceFolder(object? parameter)
        {
            // Richiedi alla PageView di mostrare il dialogo
            SelectSourceFolderRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SelectDestinationFolder(object? parameter)
        {
            // Richiedi alla PageView di mostrare il dialogo
            SelectDestinationFolderRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SelectLogoFile(object? parameter)
        {
            SelectLogoFileRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SelectModelsFolder(object? parameter)
        {
            SelectModelsFolderRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SelectCsvOutput(object? parameter)
        {
            SelectCsvOutputRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SaveSettings(object? parameter)
        {
            SaveSettingsRequested?.Invoke(this, string.Empty);
        }

        private void LoadSettings(object? parameter)
        {
            LoadSettingsRequested?.Invoke(this, string.Empty);
        }

        private void SelectColor(object? parameter)
        {
            SelectColorRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SelectTransparentColor(object? parameter)
        {
            SelectTransparentColorRequested?.Invoke(this, EventArgs.Empty);
        }
        #endregion
        #region Metodi per operazioni I/O (su istruzioni View)
        /// <summary>
        /// Passes this object to the settings service, which reads or writes its properties. Change
        /// events then flow through the normal setters.
        /// </summary>
        public async Task SaveSettingsToFileAsync(string filePath)
        {
            await _settingsService.SaveSettingsAsync(filePath, this);
        }

        public async Task LoadSettingsFromFileAsync(string filePath)
        {
            await _settingsService.LoadSettingsAsync(filePath, this);
        }
        #endregion

        public string AppVersion
        {
            get => _appVersion;
            set { _appVersion = value; NotifyPropertyChanged(nameof(AppVersion)); }
        }

        /// <summary>
        /// Score is null when neither the CSV row nor the log provides a number. RawRow is the
        /// trimmed CSV line.
        /// </summary>
        internal sealed record ParsedFaceMatcherRow(
            string PhotoId,
            double? Score,
            string RawRow,
            string DebugSummary);

        /// <summary>
        /// RemoteDirectories already include the relative upload path. The file name is added when
        /// the scp command is built.
        /// </summary>
        private sealed record FaceUploadRequest(
            string LocalPath,
            string UserName,
            string Password,
            string ServerAddress,
            int Port,
            IReadOnlyList<string> RemoteDirectories);

    }
}
