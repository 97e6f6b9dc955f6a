/*
 * Carries the processing options as plain settable properties: directories, signature texts,
 * sizes, logo placement, font and colour, transparency key, JPEG qualities and on/off flags. Most
 * properties keep C# defaults such as null, 0 and false, while a few strings and the font colour
 * get explicit initial values. TransparentColor and UseTransparentColor store nothing of their
 * own: they read and write TransparentColorHex and UseTransparentColorKey, so setting either name
 * changes the same value.
 */
using SixLabors.ImageSharp.PixelFormats;
using System.IO;

namespace DalveRio
{
    public class PicSettings
    {
        public string DirectorySorgente { get; set; }
        public string DirectoryDestinazione { get; set; }
        public string TestoFirmaStart { get; set; }
        public string TestoFirmaStartV { get; set; }
        public byte[] LogoData { get; set; }
        public System.DateTime DataPartenza { get; set; }
        public string TestoOrario { get; set; }
        public int DimStandard { get; set; }
        public int DimStandardMiniatura { get; set; }
        public bool NomeData { get; set; }
        public bool TestoNome { get; set; }
        public bool UsaOrarioMiniatura { get; set; }
        public bool UsaOrarioTestoApplicare { get; set; }
        public bool UsaTempoGaraTestoApplicare { get; set; }
        public bool UsaRotazioneAutomatica { get; set; }
        public bool UsaForzaJpg { get; set; }
        public bool RemoveExifData { get; set; }
        public int LarghezzaSmall { get; set; }
        public int AltezzaSmall { get; set; }
        public bool CreaMiniature { get; set; }
        public bool AggiungiScritteMiniature { get; set; }
        public string Suffisso { get; set; }
        public string Codice { get; set; }
        public int Trasparenza { get; set; }
        public string IlFont { get; set; }
        public bool Grassetto { get; set; }
        /// <summary>
        /// Opaque by default, because the three-argument Rgba32 constructor sets alpha to 255,
        /// giving full red and green with no blue.
        /// </summary>
        public Rgba32 FontColoreRGB { get; set; } = new Rgba32(0xFF, 0xFF, 0x00);
        public string Posizione { get; set; }
        public string Allineamento { get; set; }
        public int Margine { get; set; }
        public string LogoNomeFile { get; set; } = string.Empty;
        /// <summary>
        /// Logo transparency and margin are held as strings with numeric defaults, so any consumer
        /// has to parse them.
        /// </summary>
        public string LogoTrasparenza { get; set; } = "100";
        public string LogoMargine { get; set; } = "0";
        public int LogoAltezza { get; set; }
        public int LogoLarghezza { get; set; }
        public bool LogoAggiungi { get; set; }
        public string LogoPosizioneH { get; set; }
        public string LogoPosizioneV { get; set; }
        public bool UseTransparentColorKey { get; set; }
        /// <summary>
        /// Colour kept as hex text, white by default; nothing here checks its format.
        /// </summary>
        public string TransparentColorHex { get; set; } = "#FFFFFF";
        /// <summary>
        /// These two aliases exist alongside the backing properties, so serializing both names can
        /// write the same value twice.
        /// </summary>
        public string TransparentColor { get => TransparentColorHex; set => TransparentColorHex = value; }
        public bool UseTransparentColor { get => UseTransparentColorKey; set => UseTransparentColorKey = value; }
        public bool FotoGrandeDimOrigina { get; set; }
        public int AltezzaBig { get; set; }
        public int LarghezzaBig { get; set; }
        /// <summary>
        /// Independent of DirectoryDestinazione: setting one does not update the other.
        /// </summary>
        public DirectoryInfo DestDir { get; set; }
        public int DimVert { get; set; }
        public int MargVert { get; set; }
        public bool TestoMin { get; set; }
        public int DimMin { get; set; }
        /// <summary>
        /// Starts empty rather than null, like the field of the same name in ImageState.
        /// </summary>
        public string TempMinText { get; set; } = string.Empty;
        public bool SecretDefault { get; set; }
        public bool SecretBig { get; set; }
        public bool SecretSmall { get; set; }
        public string SecretPathSmall { get; set; }
        public string SecretPathBig { get; set; }
        public bool AggTempoGaraMin { get; set; }
        public bool AggNumTempMin { get; set; }
        /// <summary>
        /// Both qualities are long and default to 0; no range is enforced here.
        /// </summary>
        public long JpegQuality { get; set; }
        public long JpegQualityMin { get; set; }
        public bool FotoRuotaADestra { get; set; }
        public bool FotoRuotaASinistra { get; set; }
        public bool OverwriteFiles { get; set; }
    }
}
