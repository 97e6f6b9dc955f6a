/*
 * Bindable fields for logging in to the race upload API and describing a race: credentials,
 * description, type id, start and end dates, base paths, location, several index selections, the
 * race id and a remote base path for processed files. As in the other view models, each setter
 * stores the value and notifies without validating or comparing it.
 */
using System;

namespace ImageCatalog_2.ViewModels
{
    public class RaceUploadSettingsViewModel : ViewModelBase
    {
        private string _apiLogin = string.Empty;
        private string _apiPassword = string.Empty;
        private string _apiRaceDescription = string.Empty;
        /// <summary>
        /// The type id is text defaulting to "1". It is separate from the integer
        /// ApiTipoIndexValue, which also defaults to 1, and no link between the two is kept here.
        /// </summary>
        private string _apiRaceTypeId = "1";
        /// <summary>
        /// DateTime.Today is read once at construction, giving local midnight of that day, so both
        /// dates start equal. The class also accepts an end date earlier than the start date.
        /// </summary>
        private DateTime _apiRaceStartDate = DateTime.Today;
        private DateTime _apiRaceEndDate = DateTime.Today;
        private string _apiPathBase = string.Empty;
        private string _apiLocalita = string.Empty;
        /// <summary>
        /// Index fields default to 0, except ApiTipoIndexValue, which defaults to 1. Any int is
        /// accepted, including negatives.
        /// </summary>
        private int _apiEventoInLineaIndex = 0;
        private int _apiTipoIndexValue = 1;
        private int _apiFreeEventIndex = 0;
        private string _apiRaceId = string.Empty;
        private string _apiRemoteProcessedBasePath = string.Empty;

        public string ApiLogin
        {
            get => _apiLogin;
            set
            {
                _apiLogin = value;
                NotifyPropertyChanged(nameof(ApiLogin));
            }
        }

        /// <summary>
        /// Stored as given and raised like any other property.
        /// </summary>
        public string ApiPassword
        {
            get => _apiPassword;
            set
            {
                _apiPassword = value;
                NotifyPropertyChanged(nameof(ApiPassword));
            }
        }

        public string ApiRaceDescription
        {
            get => _apiRaceDescription;
            set
            {
                _apiRaceDescription = value;
                NotifyPropertyChanged(nameof(ApiRaceDescription));
            }
        }

        public string ApiRaceTypeId
        {
            get => _apiRaceTypeId;
            set
            {
                _apiRaceTypeId = value;
                NotifyPropertyChanged(nameof(ApiRaceTypeId));
            }
        }

        public DateTime ApiRaceStartDate
        {
            get => _apiRaceStartDate;
            set
            {
                _apiRaceStartDate = value;
                NotifyPropertyChanged(nameof(ApiRaceStartDate));
            }
        }

        /// <summary>
        /// No link to ApiRaceStartDate is kept; each date changes only through its own setter.
        /// </summary>
        public DateTime ApiRaceEndDate
        {
            get => _apiRaceEndDate;
            set
            {
                _apiRaceEndDate = value;
                NotifyPropertyChanged(nameof(ApiRaceEndDate));
            }
        }

        public string ApiPathBase
        {
            get => _apiPathBase;
            set
            {
                _apiPathBase = value;
                NotifyPropertyChanged(nameof(ApiPathBase));
            }
        }

        public string ApiLocalita
        {
            get => _apiLocalita;
            set
            {
                _apiLocalita = value;
                NotifyPropertyChanged(nameof(ApiLocalita));
            }
        }

        public int ApiEventoInLineaIndex
        {
            get => _apiEventoInLineaIndex;
            set
            {
                _apiEventoInLineaIndex = value;
                NotifyPropertyChanged(nameof(ApiEventoInLineaIndex));
            }
        }

        public int ApiTipoIndexValue
        {
            get => _apiTipoIndexValue;
            set
            {
                _apiTipoIndexValue = value;
                NotifyPropertyChanged(nameof(ApiTipoIndexValue));
            }
        }

        public int ApiFreeEventIndex
        {
            get => _apiFreeEventIndex;
            set
            {
                _apiFreeEventIndex = value;
                NotifyPropertyChanged(nameof(ApiFreeEventIndex));
            }
        }

        /// <summary>
        /// Empty until a setter assigns it; nothing here fills it in.
        /// </summary>
        public string ApiRaceId
        {
            get => _apiRaceId;
            set
            {
                _apiRaceId = value;
                NotifyPropertyChanged(nameof(ApiRaceId));
            }
        }

        /// <summary>
        /// Stored as entered, with no normalisation, unlike the paths in PathSettingsViewModel.
        /// </summary>
        public string ApiRemoteProcessedBasePath
        {
            get => _apiRemoteProcessedBasePath;
            set
            {
                _apiRemoteProcessedBasePath = value;
                NotifyPropertyChanged(nameof(ApiRemoteProcessedBasePath));
            }
        }
    }
}
