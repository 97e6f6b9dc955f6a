/*
 * Lists every persisted application setting as one flat object that SettingsService moves between
 * a view model and a settings file. Each property has two names: a JSON name equal to its C# name,
 * and an XmlElement name that the service uses as the key when it reads or writes that setting.
 * The service also matches view-model properties by the C# name. Renaming a property therefore
 * breaks its view-model link, while changing an XmlElement name changes its stored key.
 * Initializers are the starting values on load, because the loader builds a fresh instance and
 * reads each key over it.
 */
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using System;

namespace ImageCatalog_2.Models;

/// <summary>
/// Every public instance property takes part in both copy passes of SettingsService. One without an
/// XmlElement attribute would still be copied to and from the view model but never saved or loaded.
/// Property types here are limited to string, bool, int, double, DateTime and the nested enum,
/// which are exactly the types the loader has branches for; any other type would be skipped on
/// load.
/// </summary>
public class SettingsDto
{
    /// <summary>
    /// On load, a stored value is first parsed by member name, ignoring case. Only when that fails
    /// is it read as an int and converted with Enum.ToObject.
    /// </summary>
    public enum ThumbnailOptionDto
    {
        /// <summary>
        /// Explicit numbers keep stored integers stable: through the int fallback, 4 maps to
        /// FileNameAndTime, so renumbering members would change what existing files load as.
        /// Enum.ToObject also accepts numbers outside this list, so 9 becomes an unnamed value.
        /// </summary>
        None = 0,
        Text = 1,
        FileName = 2,
        Time = 3,
        FileNameAndTime = 4,
        RaceTime = 5
    }

    // Thumbnail settings
    [JsonPropertyName("CreateThumbnails")]
    [XmlElement("MiniatureCrea")]
    public bool CreateThumbnails { get; set; } = true;

    /// <summary>
    /// With no initializer, a new DTO starts at None (0), which is also the starting number the int
    /// fallback receives.
    /// </summary>
    [JsonPropertyName("ThumbnailOption")]
    [XmlElement("MiniatureModalita")]
    public ThumbnailOptionDto ThumbnailOption { get; set; }

    /// <summary>
    /// A string read from the file replaces this default. If what comes back is empty,
    /// DtoToViewModel skips it whenever the view model already holds a non-empty value.
    /// </summary>
    [JsonPropertyName("ThumbnailPrefix")]
    [XmlElement("MiniatureSuffisso")]
    public string ThumbnailPrefix { get; set; } = "tn_";

    /// <summary>
    /// A fresh DTO hands this 350 to the int read as its current value when loading; the width
    /// below works the same way.
    /// </summary>
    [JsonPropertyName("ThumbnailHeight")]
    [XmlElement("MiniatureAltezza")]
    public int ThumbnailHeight { get; set; } = 350;

    [JsonPropertyName("ThumbnailWidth")]
    [XmlElement("MiniatureLarghezza")]
    public int ThumbnailWidth { get; set; } = 350;

    [JsonPropertyName("AddTimeToThumbnails")]
    [XmlElement("MiniatureAddOrario")]
    public bool AddTimeToThumbnails { get; set; }

    [JsonPropertyName("ShowFileNameOnThumbnails")]
    [XmlElement("NomeMiniatura")]
    public bool ShowFileNameOnThumbnails { get; set; }

    [JsonPropertyName("AddTextToThumbnails")]
    [XmlElement("MiniatureAddScritta")]
    public bool AddTextToThumbnails { get; set; }

    [JsonPropertyName("AddRaceTimeToThumbnails")]
    [XmlElement("TempoSmall")]
    public bool AddRaceTimeToThumbnails { get; set; }

    [JsonPropertyName("AddNumberAndTimeToThumbnails")]
    [XmlElement("NumTempoSmall")]
    public bool AddNumberAndTimeToThumbnails { get; set; }

    [JsonPropertyName("FontSizeThumbnail")]
    [XmlElement("FontDimensioneMiniatura")]
    public int FontSizeThumbnail { get; set; } = 50;

    [JsonPropertyName("JpegQualityThumbnail")]
    [XmlElement("CompressioneJpegMiniatura")]
    public int JpegQualityThumbnail { get; set; } = 30;

    [JsonPropertyName("KeepOriginalDimensions")]
    [XmlElement("FotoDimOriginali")]
    public bool KeepOriginalDimensions { get; set; }

    // Big photo settings
    [JsonPropertyName("BigPhotoSuffix")]
    [XmlElement("FotoCodice")]
    public string BigPhotoSuffix { get; set; } = "";

    [JsonPropertyName("PhotoBigHeight")]
    [XmlElement("FotoAltezza")]
    public int PhotoBigHeight { get; set; } = 2240;

    [JsonPropertyName("PhotoBigWidth")]
    [XmlElement("FotoLarghezza")]
    public int PhotoBigWidth { get; set; } = 2240;

    [JsonPropertyName("JpegQuality")]
    [XmlElement("CompressioneJpeg")]
    public int JpegQuality { get; set; } = 85;

    [JsonPropertyName("FontSize")]
    [XmlElement("FontDimensione")]
    public int FontSize { get; set; } = 20;

    [JsonPropertyName("FontName")]
    [XmlElement("FontNome")]
    public string FontName { get; set; } = "Arial";

    [JsonPropertyName("FontBold")]
    [XmlElement("FontBold")]
    public bool FontBold { get; set; }

    [JsonPropertyName("TextColorRGB")]
    [XmlElement("ColoreTestoRGB")]
    public string TextColorRGB { get; set; } = "Yellow";

    [JsonPropertyName("TextMargin")]
    [XmlElement("TestoMargine")]
    public int TextMargin { get; set; } = 8;

    /// <summary>
    /// Positions and alignments are plain strings rather than an enum, so whatever text the file
    /// holds is passed to the view model without validation.
    /// </summary>
    [JsonPropertyName("VerticalPosition")]
    [XmlElement("TestoPosizione")]
    public string VerticalPosition { get; set; } = "Basso";

    [JsonPropertyName("HorizontalAlignment")]
    [XmlElement("TestoAllineamento")]
    public string HorizontalAlignment { get; set; } = "Centro";

    /// <summary>
    /// This and VerticalText start null; DtoToViewModel treats null like an empty string, so a
    /// non-empty view-model value survives a null read.
    /// </summary>
    [JsonPropertyName("HorizontalText")]
    [XmlElement("TestoTesto")]
    public string HorizontalText { get; set; }

    [JsonPropertyName("VerticalText")]
    [XmlElement("TestoVerticale")]
    public string VerticalText { get; set; }

    [JsonPropertyName("VerticalTextSize")]
    [XmlElement("GrandezzaVerticale")]
    public int VerticalTextSize { get; set; } = 20;

    [JsonPropertyName("VerticalTextMargin")]
    [XmlElement("MargineVerticale")]
    public int VerticalTextMargin { get; set; } = 6;

    [JsonPropertyName("TextTransparency")]
    [XmlElement("TestoTrasparente")]
    public int TextTransparency { get; set; }

    [JsonPropertyName("AddLogo")]
    [XmlElement("MarchioAggiungi")]
    public bool AddLogo { get; set; }

    [JsonPropertyName("LogoFile")]
    [XmlElement("MarchioFile")]
    public string LogoFile { get; set; } = "";

    [JsonPropertyName("LogoHeight")]
    [XmlElement("MarchioAltezza")]
    public int LogoHeight { get; set; } = 430;

    [JsonPropertyName("LogoWidth")]
    [XmlElement("MarchioLarghezza")]
    public int LogoWidth { get; set; } = 430;

    [JsonPropertyName("LogoMargin")]
    [XmlElement("MarchioMargine")]
    public int LogoMargin { get; set; } = 290;

    [JsonPropertyName("LogoHorizontalPosition")]
    [XmlElement("MarchioAllOrizzontale")]
    public string LogoHorizontalPosition { get; set; } = "Destra";

    [JsonPropertyName("LogoVerticalPosition")]
    [XmlElement("MarchioAllVerticale")]
    public string LogoVerticalPosition { get; set; } = "Basso";

    [JsonPropertyName("LogoTransparency")]
    [XmlElement("MarchioTrasparenza")]
    public int LogoTransparency { get; set; } = 100;

    [JsonPropertyName("UseTransparentColor")]
    [XmlElement("UsaColoreTrasparente")]
    public bool UseTransparentColor { get; set; }

    /// <summary>
    /// Kept as a string; neither this class nor SettingsService parses it as a colour.
    /// </summary>
    [JsonPropertyName("TransparentColor")]
    [XmlElement("ColoreTrasparente")]
    public string TransparentColor { get; set; } = "#FFFFFF";

    // General settings
    [JsonPropertyName("ForceJpeg")]
    [XmlElement("GeneraleForzaJpg")]
    public bool ForceJpeg { get; set; }

    [JsonPropertyName("RemoveExifData")]
    [XmlElement("GeneraleRimuoviExif")]
    public bool RemoveExifData { get; set; }

    [JsonPropertyName("AutomaticRotation")]
    [XmlElement("GeneraleRotazioneAutomatica")]
    public bool AutomaticRotation { get; set; }

    // Directory settings
    [JsonPropertyName("SourcePath")]
    [XmlElement("DirSorgente")]
    public string SourcePath { get; set; }

    /// <summary>
    /// Directory paths start null and, like other strings, only overwrite the view model when the
    /// file returns a non-empty value or the view model's own value is empty.
    /// </summary>
    [JsonPropertyName("DestinationPath")]
    [XmlElement("DirDestinazione")]
    public string DestinationPath { get; set; }

    [JsonPropertyName("UpdateSubdirectories")]
    [XmlElement("DirSottoDirectory")]
    public bool UpdateSubdirectories { get; set; }

    [JsonPropertyName("CreateSubfolders")]
    [XmlElement("DirDividi")]
    public bool CreateSubfolders { get; set; }

    [JsonPropertyName("UseProgressiveNumbering")]
    [XmlElement("DirDividiProgressiva")]
    public bool UseProgressiveNumbering { get; set; } = true;

    [JsonPropertyName("UseFileNumbering")]
    [XmlElement("DirDividiPerFile")]
    public bool UseFileNumbering { get; set; }

    [JsonPropertyName("FilesPerFolder")]
    [XmlElement("DirDividiNumFile")]
    public int FilesPerFolder { get; set; } = 99;

    [JsonPropertyName("FolderSuffix")]
    [XmlElement("DirDividiSuffisso")]
    public string FolderSuffix { get; set; } = "";

    [JsonPropertyName("CounterDigits")]
    [XmlElement("DirDividiNumCifre")]
    public int CounterDigits { get; set; } = 2;

    [JsonPropertyName("AddRaceTime")]
    [XmlElement("TempoGara")]
    public bool AddRaceTime { get; set; }

    [JsonPropertyName("AddTime")]
    [XmlElement("Orario")]
    public bool AddTime { get; set; }

    [JsonPropertyName("ShowDate")]
    [XmlElement("DataFoto")]
    public bool ShowDate { get; set; }

    [JsonPropertyName("ShowPhotoNumber")]
    [XmlElement("NumeroFoto")]
    public bool ShowPhotoNumber { get; set; }

    [JsonPropertyName("OverwriteImages")]
    [XmlElement("GeneraleSovrascriviFile")]
    public bool OverwriteImages { get; set; }

    // Performance
    [JsonPropertyName("ChunkSize")]
    [XmlElement("ChunkSize")]
    public int ChunkSize { get; set; }

    /// <summary>
    /// With no initializer, 0 is the value a fresh DTO offers to the int read for this setting.
    /// </summary>
    [JsonPropertyName("ThreadsCount")]
    [XmlElement("ThreadsCount")]
    public int ThreadsCount { get; set; }

    [JsonPropertyName("TimeLabel")]
    [XmlElement("EtichettaOrario")]
    public string TimeLabel { get; set; } = "";

    /// <summary>
    /// DateTime.Now is captured when the DTO is constructed. On load, text that DateTime.TryParse
    /// cannot read under the current culture keeps that moment, so an empty entry yields the time
    /// loading began.
    /// </summary>
    [JsonPropertyName("RaceStartDate")]
    [XmlElement("DataPartenza")]
    public DateTime RaceStartDate { get; set; } = DateTime.Now;

    // Form Recognition
    [JsonPropertyName("ExtractNumbers")]
    [XmlElement("AI_EstraiNumeri")]
    public bool ExtractNumbers { get; set; }

    [JsonPropertyName("ModelsFolderPath")]
    [XmlElement("AI_CartellaModelli")]
    public string ModelsFolderPath { get; set; }

    [JsonPropertyName("CsvOutputPath")]
    [XmlElement("AI_PercorsoCsv")]
    public string CsvOutputPath { get; set; }

    // Number AI
    [JsonPropertyName("NumberAiWorkloadLevel")]
    [XmlElement("AI_LivelloCaricoNumeri")]
    public int NumberAiWorkloadLevel { get; set; } = 3;

    [JsonPropertyName("UseNumberAiGpu")]
    [XmlElement("AI_UsaGpuNumeri")]
    public bool UseNumberAiGpu { get; set; }

    [JsonPropertyName("IncludeNumberAiThumbnails")]
    [XmlElement("AI_IncludiThumbnailNumeri")]
    public bool IncludeNumberAiThumbnails { get; set; }

    [JsonPropertyName("FaceRecursive")]
    [XmlElement("AI_FaceRecursive")]
    public bool FaceRecursive { get; set; }

    [JsonPropertyName("FaceIncludeThumbnails")]
    [XmlElement("AI_FaceIncludeThumbnails")]
    public bool FaceIncludeThumbnails { get; set; }

    // Face Recognition
    [JsonPropertyName("FaceExecutablePath")]
    [XmlElement("AI_FaceExecutablePath")]
    public string FaceExecutablePath { get; set; } = string.Empty;

    [JsonPropertyName("FaceOutputFolderPath")]
    [XmlElement("AI_FaceOutputFolderPath")]
    public string FaceOutputFolderPath { get; set; } = string.Empty;

    [JsonPropertyName("FaceUploadPath")]
    [XmlElement("AI_FaceUploadPath")]
    public string FaceUploadPath { get; set; } = string.Empty;

    [JsonPropertyName("UseFaceGpu")]
    [XmlElement("AI_UsaGpuFace")]
    public bool UseFaceGpu { get; set; }

    [JsonPropertyName("FaceParallelism")]
    [XmlElement("AI_FaceParallelism")]
    public int FaceParallelism { get; set; } = 3;

    [JsonPropertyName("FaceMinSize")]
    [XmlElement("AI_FaceMinSize")]
    public int FaceMinSize { get; set; } = 35;

    [JsonPropertyName("FaceUpsample")]
    [XmlElement("AI_FaceUpsample")]
    public bool FaceUpsample { get; set; } = true;

    [JsonPropertyName("FaceMatcherExecutablePath")]
    [XmlElement("AI_FaceMatcherExecutablePath")]
    public string FaceMatcherExecutablePath { get; set; } = string.Empty;

    /// <summary>
    /// This is the only double setting, so it alone goes through the double branch of the loader,
    /// with 0.50 passed as its starting value.
    /// </summary>
    [JsonPropertyName("FaceMatcherTolerance")]
    [XmlElement("AI_FaceMatcherTolerance")]
    public double FaceMatcherTolerance { get; set; } = 0.50;

    // API Upload
    [JsonPropertyName("ApiLogin")]
    [XmlElement("RaceUpload_Login")]
    public string ApiLogin { get; set; } = string.Empty;

    /// <summary>
    /// Saved and loaded like any other string. DtoToViewModel recognises this property by name and
    /// logs "***" in place of its value.
    /// </summary>
    [JsonPropertyName("ApiPassword")]
    [XmlElement("RaceUpload_Password")]
    public string ApiPassword { get; set; } = string.Empty;

    [JsonPropertyName("ApiRaceDescription")]
    [XmlElement("RaceUpload_Description")]
    public string ApiRaceDescription { get; set; } = string.Empty;

    [JsonPropertyName("ApiRaceTypeId")]
    [XmlElement("RaceUpload_TipoGaraId")]
    public string ApiRaceTypeId { get; set; } = "1";

    /// <summary>
    /// Both API dates start at DateTime.Today, which is midnight of the day the DTO was
    /// constructed, and keep that value when the stored text fails to parse.
    /// </summary>
    [JsonPropertyName("ApiRaceStartDate")]
    [XmlElement("RaceUpload_StartDate")]
    public DateTime ApiRaceStartDate { get; set; } = DateTime.Today;

    [JsonPropertyName("ApiRaceEndDate")]
    [XmlElement("RaceUpload_EndDate")]
    public DateTime ApiRaceEndDate { get; set; } = DateTime.Today;

    [JsonPropertyName("ApiPathBase")]
    [XmlElement("RaceUpload_PathBase")]
    public string ApiPathBase { get; set; } = string.Empty;

    [JsonPropertyName("ApiLocalita")]
    [XmlElement("RaceUpload_Localita")]
    public string ApiLocalita { get; set; } = string.Empty;

    [JsonPropertyName("ApiEventoInLineaIndex")]
    [XmlElement("RaceUpload_EventoInLinea")]
    public int ApiEventoInLineaIndex { get; set; }

    [JsonPropertyName("ApiFreeEventIndex")]
    [XmlElement("RaceUpload_FreeEvent")]
    public int ApiFreeEventIndex { get; set; }

    [JsonPropertyName("ApiTipoIndexValue")]
    [XmlElement("RaceUpload_TipoIndex")]
    public int ApiTipoIndexValue { get; set; } = 1;

    [JsonPropertyName("ApiRaceId")]
    [XmlElement("RaceUpload_LastRaceId")]
    public string ApiRaceId { get; set; } = string.Empty;

    [JsonPropertyName("ApiRemoteProcessedBasePath")]
    [XmlElement("RaceUpload_RemoteProcessedBasePath")]
    public string ApiRemoteProcessedBasePath { get; set; } = string.Empty;

}
