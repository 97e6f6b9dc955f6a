/*
 * Maps the settings held in a DataModel onto a PicSettings object through an AutoMapper profile.
 * Most members are copied across under their new names. The text colour string is turned into an
 * Rgba32 pixel, and the logo margin and transparency are turned into strings. The single
 * ThumbnailOption value is spread over five boolean flags. Members marked Ignore are not written
 * by this map, so they keep whatever value the PicSettings instance already holds.
 */
using System;
using System.Linq;
using AutoMapper;
using DalveRio;

namespace ImageCatalog_2.Mappings
{
    /// <summary>
    /// The profile holds no state of its own. The map it defines comes into use once the profile is
    /// added to an AutoMapper configuration.
    /// </summary>
    public class DataModelMappingProfile : Profile
    {
        /// <summary>
        /// The whole DataModel to PicSettings map is defined here in one chained call. Each
        /// destination member is either mapped explicitly or ignored.
        /// </summary>
        public DataModelMappingProfile()
        {
            // Each of the five ThumbnailOption flags below compares against a different enum
            // member, so at most one of them is true for any source value. For example, Time sets
            // UsaOrarioMiniatura to true and TestoMin, AggiungiScritteMiniature, AggTempoGaraMin
            // and AggNumTempMin to false. Both DimStandardMiniatura and DimMin take their value
            // from FontSizeThumbnail. The explicit Ignore entries at the end also stop AutoMapper
            // configuration validation from reporting those destination members as unmapped.
            CreateMap<DataModel, PicSettings>()
                .ForMember(dest => dest.DirectorySorgente, opt => opt.MapFrom(src => src.SourcePath))
                .ForMember(dest => dest.DirectoryDestinazione, opt => opt.MapFrom(src => src.DestinationPath))
                .ForMember(dest => dest.DimStandard, opt => opt.MapFrom(src => src.FontSize))
                .ForMember(dest => dest.DimStandardMiniatura, opt => opt.MapFrom(src => src.FontSizeThumbnail))
                .ForMember(dest => dest.IlFont, opt => opt.MapFrom(src => src.FontName))
                .ForMember(dest => dest.Grassetto, opt => opt.MapFrom(src => src.FontBold))
                .ForMember(dest => dest.Posizione, opt => opt.MapFrom(src => src.VerticalPosition))
                .ForMember(dest => dest.Allineamento, opt => opt.MapFrom(src => src.HorizontalAlignment))
                .ForMember(dest => dest.Trasparenza, opt => opt.MapFrom(src => src.TextTransparency))
                .ForMember(dest => dest.Margine, opt => opt.MapFrom(src => src.TextMargin))
                .ForMember(dest => dest.FontColoreRGB, opt => opt.MapFrom(src => ParseColor(src.TextColorRGB)))
                .ForMember(dest => dest.AltezzaSmall, opt => opt.MapFrom(src => src.ThumbnailHeight))
                .ForMember(dest => dest.LarghezzaSmall, opt => opt.MapFrom(src => src.ThumbnailWidth))
                .ForMember(dest => dest.Suffisso, opt => opt.MapFrom(src => src.ThumbnailPrefix))
                .ForMember(dest => dest.CreaMiniature, opt => opt.MapFrom(src => src.CreateThumbnails))
                .ForMember(dest => dest.JpegQualityMin, opt => opt.MapFrom(src => src.JpegQualityThumbnail))
                .ForMember(dest => dest.DimMin, opt => opt.MapFrom(src => src.FontSizeThumbnail))
                .ForMember(dest => dest.AltezzaBig, opt => opt.MapFrom(src => src.PhotoBigHeight))
                .ForMember(dest => dest.LarghezzaBig, opt => opt.MapFrom(src => src.PhotoBigWidth))
                .ForMember(dest => dest.FotoGrandeDimOrigina, opt => opt.MapFrom(src => src.KeepOriginalDimensions))
                .ForMember(dest => dest.JpegQuality, opt => opt.MapFrom(src => src.JpegQuality))
                .ForMember(dest => dest.Codice, opt => opt.MapFrom(src => src.BigPhotoSuffix))
                .ForMember(dest => dest.LogoAggiungi, opt => opt.MapFrom(src => src.AddLogo))
                .ForMember(dest => dest.LogoNomeFile, opt => opt.MapFrom(src => src.LogoFile))
                .ForMember(dest => dest.LogoAltezza, opt => opt.MapFrom(src => src.LogoHeight))
                .ForMember(dest => dest.LogoLarghezza, opt => opt.MapFrom(src => src.LogoWidth))
                .ForMember(dest => dest.LogoMargine, opt => opt.MapFrom(src => src.LogoMargin.ToString()))
                .ForMember(dest => dest.LogoTrasparenza, opt => opt.MapFrom(src => src.LogoTransparency.ToString()))
                .ForMember(dest => dest.LogoPosizioneH, opt => opt.MapFrom(src => src.LogoHorizontalPosition))
                .ForMember(dest => dest.LogoPosizioneV, opt => opt.MapFrom(src => src.LogoVerticalPosition))
                .ForMember(dest => dest.TestoFirmaStart, opt => opt.MapFrom(src => src.HorizontalText))
                .ForMember(dest => dest.TestoFirmaStartV, opt => opt.MapFrom(src => src.VerticalText))
                .ForMember(dest => dest.DimVert, opt => opt.MapFrom(src => src.VerticalTextSize))
                .ForMember(dest => dest.MargVert, opt => opt.MapFrom(src => src.VerticalTextMargin))
                .ForMember(dest => dest.UsaRotazioneAutomatica, opt => opt.MapFrom(src => src.AutomaticRotation))
                .ForMember(dest => dest.UsaForzaJpg, opt => opt.MapFrom(src => src.ForceJpeg))
                .ForMember(dest => dest.RemoveExifData, opt => opt.MapFrom(src => src.RemoveExifData))
                .ForMember(dest => dest.TestoNome, opt => opt.MapFrom(src => src.ShowPhotoNumber))
                .ForMember(dest => dest.NomeData, opt => opt.MapFrom(src => src.ShowDate))
                .ForMember(dest => dest.UsaOrarioTestoApplicare, opt => opt.MapFrom(src => src.AddTime))
                .ForMember(dest => dest.UsaTempoGaraTestoApplicare, opt => opt.MapFrom(src => src.AddRaceTime))
                .ForMember(dest => dest.OverwriteFiles, opt => opt.MapFrom(src => src.OverwriteImages))
                .ForMember(dest => dest.UsaOrarioMiniatura, opt => opt.MapFrom(src => src.ThumbnailOption == DataModel.ThumbnailOptionEnum.Time))
                .ForMember(dest => dest.DataPartenza, opt => opt.MapFrom(src => src.RaceStartDate))
                .ForMember(dest => dest.TestoOrario, opt => opt.MapFrom(src => src.TimeLabel))
                .ForMember(dest => dest.TestoMin, opt => opt.MapFrom(src => src.ThumbnailOption == DataModel.ThumbnailOptionEnum.FileName))
                .ForMember(dest => dest.AggiungiScritteMiniature, opt => opt.MapFrom(src => src.ThumbnailOption == DataModel.ThumbnailOptionEnum.Text))
                .ForMember(dest => dest.AggTempoGaraMin, opt => opt.MapFrom(src => src.ThumbnailOption == DataModel.ThumbnailOptionEnum.RaceTime))
                .ForMember(dest => dest.AggNumTempMin, opt => opt.MapFrom(src => src.ThumbnailOption == DataModel.ThumbnailOptionEnum.FileNameAndTime))
                .ForMember(dest => dest.DestDir, opt => opt.Ignore())
                .ForMember(dest => dest.SecretDefault, opt => opt.Ignore())
                .ForMember(dest => dest.SecretBig, opt => opt.Ignore())
                .ForMember(dest => dest.SecretSmall, opt => opt.Ignore())
                .ForMember(dest => dest.SecretPathSmall, opt => opt.Ignore())
                .ForMember(dest => dest.SecretPathBig, opt => opt.Ignore())
                .ForMember(dest => dest.FotoRuotaADestra, opt => opt.Ignore())
                .ForMember(dest => dest.FotoRuotaASinistra, opt => opt.Ignore())
                .ForMember(dest => dest.TempMinText, opt => opt.Ignore());
        }

        /// <summary>
        /// Turns the colour text from the model into an opaque or alpha-bearing Rgba32. Null, empty
        /// or whitespace input yields opaque yellow (255, 255, 0, 255). So does any exception
        /// thrown while parsing, so a bad value never stops the mapping.
        /// </summary>
        private static SixLabors.ImageSharp.PixelFormats.Rgba32 ParseColor(string value)
        {
            // Default to yellow when no colour is given
            if (string.IsNullOrWhiteSpace(value))
                return new SixLabors.ImageSharp.PixelFormats.Rgba32(255, 255, 0, 255);

            // Accept hex either "#RRGGBB" or "RRGGBB" (and optionally alpha "#RRGGBBAA")
            try
            {
                // Trimming first means input such as " FF8800 " is still recognised as six hex
                // digits by the check below.
                var s = value.Trim();
                // Only a bare six-digit hex string gets the '#' prefix. For example, "FF8800"
                // becomes "#FF8800". Strings of any other length, including an eight-digit value
                // without '#', are passed to Color.Parse unchanged.
                if (s.Length == 6 && s.All(Uri.IsHexDigit))
                    s = "#" + s;

                // Color.Parse throws on text it cannot read, which the catch below turns into the
                // yellow fallback.
                var col = SixLabors.ImageSharp.Color.Parse(s);
                // The parsed colour is converted to 8-bit RGBA channels. For example, "#FF8800"
                // gives (255, 136, 0, 255), with full alpha when none is given.
                return col.ToPixel<SixLabors.ImageSharp.PixelFormats.Rgba32>();
            }
            catch
            {
                // Fallback to yellow on parse error
                return new SixLabors.ImageSharp.PixelFormats.Rgba32(255, 255, 0, 255);
            }
        }
    }
}
