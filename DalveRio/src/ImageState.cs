/*
 * Holds the mutable state for one photo: source and destination directories, the working file,
 * overlay texts, sizes, dates, vertical offsets and orientation. Every member is an auto-property
 * with no validation, so whoever fills it must keep the values consistent before passing it to
 * CreateImageAsync.
 */
using System;
using System.IO;
namespace DalveRio
{
    public class ImageState
    {
        public bool FotoRuotaADestra { get; set; }
        public bool FotoRuotaASinistra { get; set; }
        public string NomeFileChild { get; set; }
        public DirectoryInfo SourceDir { get; set; }
        public DirectoryInfo DestDirStart { get; set; }
        public DirectoryInfo DestDir { get; set; }
        public FileInfo WorkFile { get; set; }
        public string TestoFirma { get; set; }
        public string TestoFirmaV { get; set; }
        public int AlphaScelta { get; set; }
        public int DimensioneStandard { get; set; }
        public int DimensioneStandardMiniatura { get; set; }
        public DateTime DataFoto { get; set; }
        public DateTime DataPartenzaI { get; set; }
        public string TestoOrario { get; set; }
        public string TestoFirmaPiccola { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null, unlike the other strings here, so it can be
        /// appended to without a null check.
        /// </summary>
        public string TempMinText { get; set; } = "";
        public string NomeFileSmall { get; set; }
        public string NomeFileBig { get; set; }
        public string NomeFileBig2 { get; set; }
        public float YPosFromBottom { get; set; }
        public float YPosFromBottom1 { get; set; }
        public float YPosFromBottom2 { get; set; }
        public float YPosFromBottom3 { get; set; }
        public float YPosFromBottom4 { get; set; }
        /// <summary>
        /// Defaults to 0, which matches no Orientations member because the enum starts at 1.
        /// </summary>
        public Orientations Orientation { get; set; }
        /// <summary>
        /// Nullable, unlike DataFoto, so a missing date can be told apart from DateTime.MinValue.
        /// </summary>
        public DateTime? CreationDate { get; set; }
    }
}
