/*
 * Holds the source and destination folders and can rewrite both into one form: trimmed, unquoted,
 * using the platform separator, with exactly one trailing separator.
 */
using System;
using System.IO;

namespace ImageCatalog_2.ViewModels
{
    // VM per le impostazioni dei percorsi
    public class PathSettingsViewModel : ViewModelBase
    {
        private string _sourcePath = string.Empty;
        private string _destinationPath = string.Empty;

        public string SourcePath
        {
            get => _sourcePath;
            set
            {
                _sourcePath = value;
                NotifyPropertyChanged(nameof(SourcePath));
            }
        }

        public string DestinationPath
        {
            get => _destinationPath;
            set
            {
                _destinationPath = value;
                NotifyPropertyChanged(nameof(DestinationPath));
            }
        }

        /// <summary>
        /// Assigns through the setters, so both paths raise a notification even when nothing
        /// changes.
        /// </summary>
        public void NormalizePaths()
        {
            SourcePath = NormalizePath(SourcePath);
            DestinationPath = NormalizePath(DestinationPath);
        }

        /// <summary>
        /// On Windows, ' "C:/photos\raw\\" ' becomes C:\photos\raw\ through trimming spaces, then
        /// quotes, unifying separators, removing trailing separators and adding one. On Unix, "/"
        /// becomes "/". Null or whitespace gives an empty string with no separator.
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;

            path = path.Trim().Trim('"');
            path = path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            return path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
    }
}
