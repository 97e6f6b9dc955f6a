/*
 * Holds the settings, status text and results for the number-extraction AI, the face encoder and
 * upload step, and the face matcher, all as bindable properties. Every setter stores the value and
 * raises PropertyChanged without comparing it to the old value or validating it. Range checks,
 * parsing and path checks therefore belong to whatever code reads these values. Property
 * notifications go through ViewModelBase, while the two result collections are get-only and raise
 * their own collection events.
 */
using ImageCatalog_2.Models;
using System.Collections.ObjectModel;

namespace ImageCatalog_2.ViewModels
{
    public class AiSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// String fields start as empty strings rather than null, so unset paths can be read with
        /// string methods until a setter assigns something else.
        /// </summary>
        private bool _extractNumbers;
        private string _modelsFolderPath = string.Empty;
        private string _csvOutputPath = string.Empty;
        private bool _useNumberAiGpu;
        private bool _numberAiGpuOptionEnabled;
        private bool _includeNumberAiThumbnails;
        /// <summary>
        /// Starts at 3. The setter accepts any int, including zero or negative values.
        /// </summary>
        private int _numberAiWorkloadLevel = 3;
        private string _numberAiStatsSummary = string.Empty; // Statistics summary
        
        // Face AI Properties
        private string _faceExecutablePath = string.Empty;
        private string _faceOutputFolderPath = string.Empty;
        private string _faceUploadPath = string.Empty;
        /// <summary>
        /// The running flags and the dry-run flag start false and change only through their
        /// setters; nothing in this class sets them.
        /// </summary>
        private bool _faceUploadDryRun = false;
        private string _faceSshUsername = string.Empty;
        private string _faceSshPassword = string.Empty;
        private string _faceSshAddress = string.Empty;
        /// <summary>
        /// The port is kept as text with default "22". Nothing here parses it, so a non-numeric
        /// entry is stored unchanged.
        /// </summary>
        private string _faceSshPort = "22";
        private string _faceSshPathA = string.Empty;
        private string _faceSshPathB = string.Empty;
        private bool _isFaceUploadRunning = false;
        private bool _faceRecursive = false;
        private bool _faceIncludeThumbnails = false;
        /// <summary>
        /// Defaults are parallelism 3, minimum size 35 and upsampling on. No bounds are applied to
        /// any of them.
        /// </summary>
        private int _faceParallelism = 3;
        private int _faceMinSize = 35;
        private bool _faceUpsample = true;
        /// <summary>
        /// Both face GPU flags start false, and this class does not link them, so either can be set
        /// without the other.
        /// </summary>
        private bool _faceGpuOptionEnabled = false;
        private bool _useFaceGpu = false;
        private bool _isFaceEncoderRunning = false;
        private string _faceStatusMessage = string.Empty;
        private string _faceCommandOutput = string.Empty;

        // FaceMatcher Properties
        private string _faceMatcherExecutablePath = string.Empty;
        private string _faceMatcherEncodingsPath = string.Empty;
        private string _faceMatcherOutputPath = string.Empty;
        private string _faceMatcherLogPath = string.Empty;
        /// <summary>
        /// A double with default 0.5 and no bounds, so negative values or NaN can be stored.
        /// </summary>
        private double _faceMatcherTolerance = 0.5;
        private string _faceMatcherSelectedImagePath = string.Empty;
        private bool _isFaceMatcherRunning = false;
        private string _faceMatcherStatusMessage = string.Empty;
        private string _faceMatcherCommandOutput = string.Empty;
        /// <summary>
        /// Starts at 0; the class fixes no scale for it.
        /// </summary>
        private double _aiProgress;

        /// <summary>
        /// Like every setter here, this raises PropertyChanged even when the same value is assigned
        /// again.
        /// </summary>
        public bool ExtractNumbers
        {
            get => _extractNumbers;
            set
            {
                _extractNumbers = value;
                NotifyPropertyChanged(nameof(ExtractNumbers));
            }
        }

        public string ModelsFolderPath
        {
            get => _modelsFolderPath;
            set
            {
                _modelsFolderPath = value;
                NotifyPropertyChanged(nameof(ModelsFolderPath));
            }
        }

        public string CsvOutputPath
        {
            get => _csvOutputPath;
            set
            {
                _csvOutputPath = value;
                NotifyPropertyChanged(nameof(CsvOutputPath));
            }
        }

        /// <summary>
        /// Independent of NumberAiGpuOptionEnabled; setting one never changes the other.
        /// </summary>
        public bool UseNumberAiGpu
        {
            get => _useNumberAiGpu;
            set
            {
                _useNumberAiGpu = value;
                NotifyPropertyChanged(nameof(UseNumberAiGpu));
            }
        }

        public bool NumberAiGpuOptionEnabled
        {
            get => _numberAiGpuOptionEnabled;
            set
            {
                _numberAiGpuOptionEnabled = value;
                NotifyPropertyChanged(nameof(NumberAiGpuOptionEnabled));
            }
        }

        public bool IncludeNumberAiThumbnails
        {
            get => _includeNumberAiThumbnails;
            set
            {
                _includeNumberAiThumbnails = value;
                NotifyPropertyChanged(nameof(IncludeNumberAiThumbnails));
            }
        }

        /// <summary>
        /// Repeated assignments of the same level still notify, so listeners may see duplicate
        /// events.
        /// </summary>
        public int NumberAiWorkloadLevel
        {
            get => _numberAiWorkloadLevel;
            set
            {
                _numberAiWorkloadLevel = value;
                NotifyPropertyChanged(nameof(NumberAiWorkloadLevel));
            }
        }

        /// <summary>
        /// Replaced as a whole on each set.
        /// </summary>
        public string NumberAiStatsSummary
        {
            get => _numberAiStatsSummary;
            set
            {
                _numberAiStatsSummary = value;
                NotifyPropertyChanged(nameof(NumberAiStatsSummary));
            }
        }

        // Face AI Properties
        public string FaceExecutablePath
        {
            get => _faceExecutablePath;
            set
            {
                _faceExecutablePath = value;
                NotifyPropertyChanged(nameof(FaceExecutablePath));
            }
        }

        public string FaceOutputFolderPath
        {
            get => _faceOutputFolderPath;
            set
            {
                _faceOutputFolderPath = value;
                NotifyPropertyChanged(nameof(FaceOutputFolderPath));
            }
        }

        public string FaceUploadPath
        {
            get => _faceUploadPath;
            set
            {
                _faceUploadPath = value;
                NotifyPropertyChanged(nameof(FaceUploadPath));
            }
        }

        /// <summary>
        /// Only stores the flag; any behaviour it controls lives in the code that reads it.
        /// </summary>
        public bool FaceUploadDryRun
        {
            get => _faceUploadDryRun;
            set
            {
                _faceUploadDryRun = value;
                NotifyPropertyChanged(nameof(FaceUploadDryRun));
            }
        }

        public string FaceSshUsername
        {
            get => _faceSshUsername;
            set
            {
                _faceSshUsername = value;
                NotifyPropertyChanged(nameof(FaceSshUsername));
            }
        }

        /// <summary>
        /// Kept as a plain string and raised through PropertyChanged like any other property, so
        /// anything bound to it receives the text.
        /// </summary>
        public string FaceSshPassword
        {
            get => _faceSshPassword;
            set
            {
                _faceSshPassword = value;
                NotifyPropertyChanged(nameof(FaceSshPassword));
            }
        }

        public string FaceSshAddress
        {
            get => _faceSshAddress;
            set
            {
                _faceSshAddress = value;
                NotifyPropertyChanged(nameof(FaceSshAddress));
            }
        }

        /// <summary>
        /// Holds whatever text is assigned; the default comes from the field.
        /// </summary>
        public string FaceSshPort
        {
            get => _faceSshPort;
            set
            {
                _faceSshPort = value;
                NotifyPropertyChanged(nameof(FaceSshPort));
            }
        }

        public string FaceSshPathA
        {
            get => _faceSshPathA;
            set
            {
                _faceSshPathA = value;
                NotifyPropertyChanged(nameof(FaceSshPathA));
            }
        }

        public string FaceSshPathB
        {
            get => _faceSshPathB;
            set
            {
                _faceSshPathB = value;
                NotifyPropertyChanged(nameof(FaceSshPathB));
            }
        }

        public bool IsFaceUploadRunning
        {
            get => _isFaceUploadRunning;
            set
            {
                _isFaceUploadRunning = value;
                NotifyPropertyChanged(nameof(IsFaceUploadRunning));
            }
        }

        public bool FaceRecursive
        {
            get => _faceRecursive;
            set
            {
                _faceRecursive = value;
                NotifyPropertyChanged(nameof(FaceRecursive));
            }
        }

        public bool FaceIncludeThumbnails
        {
            get => _faceIncludeThumbnails;
            set
            {
                _faceIncludeThumbnails = value;
                NotifyPropertyChanged(nameof(FaceIncludeThumbnails));
            }
        }

        /// <summary>
        /// No minimum is enforced, so zero or a negative value reaches the consumer unchanged.
        /// </summary>
        public int FaceParallelism
        {
            get => _faceParallelism;
            set
            {
                _faceParallelism = value;
                NotifyPropertyChanged(nameof(FaceParallelism));
            }
        }

        /// <summary>
        /// Starts at 35; any int is accepted.
        /// </summary>
        public int FaceMinSize
        {
            get => _faceMinSize;
            set
            {
                _faceMinSize = value;
                NotifyPropertyChanged(nameof(FaceMinSize));
            }
        }

        public bool FaceUpsample
        {
            get => _faceUpsample;
            set
            {
                _faceUpsample = value;
                NotifyPropertyChanged(nameof(FaceUpsample));
            }
        }

        public bool FaceGpuOptionEnabled
        {
            get => _faceGpuOptionEnabled;
            set
            {
                _faceGpuOptionEnabled = value;
                NotifyPropertyChanged(nameof(FaceGpuOptionEnabled));
            }
        }

        public bool UseFaceGpu
        {
            get => _useFaceGpu;
            set
            {
                _useFaceGpu = value;
                NotifyPropertyChanged(nameof(UseFaceGpu));
            }
        }

        public bool IsFaceEncoderRunning
        {
            get => _isFaceEncoderRunning;
            set
            {
                _isFaceEncoderRunning = value;
                NotifyPropertyChanged(nameof(IsFaceEncoderRunning));
            }
        }

        public string FaceStatusMessage
        {
            get => _faceStatusMessage;
            set
            {
                _faceStatusMessage = value;
                NotifyPropertyChanged(nameof(FaceStatusMessage));
            }
        }

        /// <summary>
        /// Each set replaces the whole text. Appending a line means reading, concatenating and
        /// assigning, which raises one notification per append.
        /// </summary>
        public string FaceCommandOutput
        {
            get => _faceCommandOutput;
            set
            {
                _faceCommandOutput = value;
                NotifyPropertyChanged(nameof(FaceCommandOutput));
            }
        }

        public string FaceMatcherExecutablePath
        {
            get => _faceMatcherExecutablePath;
            set
            {
                _faceMatcherExecutablePath = value;
                NotifyPropertyChanged(nameof(FaceMatcherExecutablePath));
            }
        }

        public string FaceMatcherEncodingsPath
        {
            get => _faceMatcherEncodingsPath;
            set
            {
                _faceMatcherEncodingsPath = value;
                NotifyPropertyChanged(nameof(FaceMatcherEncodingsPath));
            }
        }

        public string FaceMatcherOutputPath
        {
            get => _faceMatcherOutputPath;
            set
            {
                _faceMatcherOutputPath = value;
                NotifyPropertyChanged(nameof(FaceMatcherOutputPath));
            }
        }

        public string FaceMatcherLogPath
        {
            get => _faceMatcherLogPath;
            set
            {
                _faceMatcherLogPath = value;
                NotifyPropertyChanged(nameof(FaceMatcherLogPath));
            }
        }

        /// <summary>
        /// No range is enforced here; the 0.5 default comes from the field.
        /// </summary>
        public double FaceMatcherTolerance
        {
            get => _faceMatcherTolerance;
            set
            {
                _faceMatcherTolerance = value;
                NotifyPropertyChanged(nameof(FaceMatcherTolerance));
            }
        }

        public string FaceMatcherSelectedImagePath
        {
            get => _faceMatcherSelectedImagePath;
            set
            {
                _faceMatcherSelectedImagePath = value;
                NotifyPropertyChanged(nameof(FaceMatcherSelectedImagePath));
            }
        }

        /// <summary>
        /// The same instance for the whole life of the view model, so bindings never need a
        /// property notification for it; items change in place. Its CollectionChanged events fire
        /// on whichever thread changes it, because ViewModelBase marshals only PropertyChanged.
        /// </summary>
        public ObservableCollection<AiResultItem> PreviewResults { get; } = new();

        /// <summary>
        /// A fixed instance updated in place, the same as PreviewResults.
        /// </summary>
        public ObservableCollection<FaceMatcherResultItem> FaceMatcherResults { get; } = new();

        public bool IsFaceMatcherRunning
        {
            get => _isFaceMatcherRunning;
            set
            {
                _isFaceMatcherRunning = value;
                NotifyPropertyChanged(nameof(IsFaceMatcherRunning));
            }
        }

        public string FaceMatcherStatusMessage
        {
            get => _faceMatcherStatusMessage;
            set
            {
                _faceMatcherStatusMessage = value;
                NotifyPropertyChanged(nameof(FaceMatcherStatusMessage));
            }
        }

        public string FaceMatcherCommandOutput
        {
            // Replaced wholesale on each set, like FaceCommandOutput.
            get => _faceMatcherCommandOutput;
            set
            {
                _faceMatcherCommandOutput = value;
                NotifyPropertyChanged(nameof(FaceMatcherCommandOutput));
            }
        }

        /// <summary>
        /// Every update raises one notification, so frequent updates mean frequent UI callbacks.
        /// </summary>
        public double AiProgress
        {
            get => _aiProgress;
            set
            {
                _aiProgress = value;
                NotifyPropertyChanged(nameof(AiProgress));
            }
        }
    }
}
