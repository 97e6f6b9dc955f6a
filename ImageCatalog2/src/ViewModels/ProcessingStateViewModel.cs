/*
 * Bindable progress state for an image-processing run: status text, processed and total counts,
 * progress-bar value and maximum, and a speed label. ResetForRun restores the start-of-run values
 * through the setters, so each property raises its own notification.
 */
namespace ImageCatalog_2.ViewModels
{
    // VM per lo stato dell'elaborazione
    public class ProcessingStateViewModel : ViewModelBase
    {
        private string _processingStatus = string.Empty;
        private int _processedImagesCount;
        private int _totalImagesCount;
        private int _progressBarValue;
        /// <summary>
        /// Starts at 100, so the bar has a non-zero range from construction.
        /// </summary>
        private int _progressBarMaximum = 100;
        /// <summary>
        /// Starts as "-", but ResetForRun sets "-f/s", so a model that has never run and one just
        /// reset show different text.
        /// </summary>
        private string _speedCounter = "-";

        public string ProcessingStatus
        {
            get => _processingStatus;
            set
            {
                _processingStatus = value;
                NotifyPropertyChanged(nameof(ProcessingStatus));
            }
        }
        public int ProcessedImagesCount
        {
            get => _processedImagesCount;
            set
            {
                _processedImagesCount = value;
                NotifyPropertyChanged(nameof(ProcessedImagesCount));
            }
        }
        public int TotalImagesCount
        {
            get => _totalImagesCount;
            set
            {
                _totalImagesCount = value;
                NotifyPropertyChanged(nameof(TotalImagesCount));
            }
        }
        public int ProgressBarValue
        {
            get => _progressBarValue;
            set
            {
                _progressBarValue = value;
                NotifyPropertyChanged(nameof(ProgressBarValue));
            }
        }
        public int ProgressBarMaximum
        {
            get => _progressBarMaximum;
            set
            {
                _progressBarMaximum = value;
                NotifyPropertyChanged(nameof(ProgressBarMaximum));
            }
        }
        public string SpeedCounter
        {
            get => _speedCounter;
            set
            {
                _speedCounter = value;
                NotifyPropertyChanged(nameof(SpeedCounter));
            }
        }

        /// <summary>
        /// Makes six assignments and raises six PropertyChanged events in this order; the total
        /// count is zeroed before the processed count.
        /// </summary>
        public void ResetForRun()
        {
            ProcessingStatus = "Elaborazione in corso...";
            TotalImagesCount = 0;
            ProcessedImagesCount = 0;
            SpeedCounter = "-f/s";
            ProgressBarValue = 0;
            ProgressBarMaximum = 100;
        }
    }
}
