/*
 * Holds the user's image-processing settings as bindable properties: text overlays, thumbnail and
 * large-photo sizes, font, colors, logo and JPEG quality. Each property is backed by a private
 * field whose initializer supplies the default. Each setter stores the incoming value and then
 * raises the base class's change notification under its own name. No setter compares the old and
 * new value or checks a range, so assigning the same value still notifies, and negative or zero
 * sizes are stored as given. Any limits must be applied by whatever sets these properties.
 */
namespace ImageCatalog_2.ViewModels
{
    public class VisualSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts as an empty string rather than null, so readers see a non-null value until a
        /// setter is called. The setter itself accepts null.
        /// </summary>
        private string _horizontalText = string.Empty;
        public string HorizontalText
        {
            get => _horizontalText;
            set
            {
                _horizontalText = value;
                // The field is written before notifying, so a listener that reads HorizontalText
                // during the notification already sees the new value. Passing nameof keeps the
                // reported name in step if the property is renamed. The same order is used in
                // every setter below.
                NotifyPropertyChanged(nameof(HorizontalText));
            }
        }

        private string _verticalText = string.Empty;
        public string VerticalText
        {
            get => _verticalText;
            set
            {
                _verticalText = value;
                NotifyPropertyChanged(nameof(VerticalText));
            }
        }

        private bool _overwriteImages = false;
        public bool OverwriteImages
        {
            get => _overwriteImages;
            set
            {
                _overwriteImages = value;
                NotifyPropertyChanged(nameof(OverwriteImages));
            }
        }

        /// <summary>
        /// The default prefix is the three characters "tn_". An empty string is stored as given;
        /// nothing here stops it.
        /// </summary>
        private string _thumbnailPrefix = "tn_";
        public string ThumbnailPrefix
        {
            get => _thumbnailPrefix;
            set
            {
                _thumbnailPrefix = value;
                NotifyPropertyChanged(nameof(ThumbnailPrefix));
            }
        }

        /// <summary>
        /// Thumbnail height and width are stored independently, both defaulting to 350. Changing
        /// one does not adjust the other.
        /// </summary>
        private int _thumbnailHeight = 350;
        public int ThumbnailHeight
        {
            get => _thumbnailHeight;
            set
            {
                _thumbnailHeight = value;
                NotifyPropertyChanged(nameof(ThumbnailHeight));
            }
        }

        private int _thumbnailWidth = 350;
        public int ThumbnailWidth
        {
            get => _thumbnailWidth;
            set
            {
                _thumbnailWidth = value;
                NotifyPropertyChanged(nameof(ThumbnailWidth));
            }
        }

        /// <summary>
        /// The large-photo size defaults to 2240 by 2240. Like the thumbnail pair, the two values
        /// are never kept in proportion here.
        /// </summary>
        private int _photoBigHeight = 2240;
        public int PhotoBigHeight
        {
            get => _photoBigHeight;
            set
            {
                _photoBigHeight = value;
                NotifyPropertyChanged(nameof(PhotoBigHeight));
            }
        }

        private int _photoBigWidth = 2240;
        public int PhotoBigWidth
        {
            get => _photoBigWidth;
            set
            {
                _photoBigWidth = value;
                NotifyPropertyChanged(nameof(PhotoBigWidth));
            }
        }

        /// <summary>
        /// FontSize defaults to 20 and FontSizeThumbnail below defaults to 50. They are separate
        /// values, and neither is derived from the other or from any image size.
        /// </summary>
        private int _fontSize = 20;
        public int FontSize
        {
            get => _fontSize;
            set
            {
                _fontSize = value;
                NotifyPropertyChanged(nameof(FontSize));
            }
        }

        private int _fontSizeThumbnail = 50;
        public int FontSizeThumbnail
        {
            get => _fontSizeThumbnail;
            set
            {
                _fontSizeThumbnail = value;
                NotifyPropertyChanged(nameof(FontSizeThumbnail));
            }
        }

        private string _fontName = "Arial";
        public string FontName
        {
            get => _fontName;
            set
            {
                _fontName = value;
                NotifyPropertyChanged(nameof(FontName));
            }
        }

        private bool _fontBold = false;
        public bool FontBold
        {
            get => _fontBold;
            set
            {
                _fontBold = value;
                NotifyPropertyChanged(nameof(FontBold));
            }
        }

        /// <summary>
        /// Text transparency defaults to 0, while LogoTransparency defaults to 100. The class
        /// applies no scale or bounds to either value.
        /// </summary>
        private int _textTransparency = 0;
        public int TextTransparency
        {
            get => _textTransparency;
            set
            {
                _textTransparency = value;
                NotifyPropertyChanged(nameof(TextTransparency));
            }
        }

        private int _textMargin = 8;
        public int TextMargin
        {
            get => _textMargin;
            set
            {
                _textMargin = value;
                NotifyPropertyChanged(nameof(TextMargin));
            }
        }

        /// <summary>
        /// Despite its name, this property defaults to the color name "Yellow" rather than a
        /// numeric RGB value. TransparentColor uses the hex string "#FFFFFF". Neither string is
        /// parsed or validated here.
        /// </summary>
        private string _textColorRgb = "Yellow";
        public string TextColorRGB
        {
            get => _textColorRgb;
            set
            {
                _textColorRgb = value;
                NotifyPropertyChanged(nameof(TextColorRGB));
            }
        }

        private string _transparentColor = "#FFFFFF";
        public string TransparentColor
        {
            get => _transparentColor;
            set
            {
                _transparentColor = value;
                NotifyPropertyChanged(nameof(TransparentColor));
            }
        }

        /// <summary>
        /// This flag and TransparentColor are separate properties. Toggling the flag leaves the
        /// stored color unchanged, and the reverse holds too.
        /// </summary>
        private bool _useTransparentColor = false;
        public bool UseTransparentColor
        {
            get => _useTransparentColor;
            set
            {
                _useTransparentColor = value;
                NotifyPropertyChanged(nameof(UseTransparentColor));
            }
        }

        /// <summary>
        /// The empty default means no logo path is set. AddLogo is a separate flag, so setting a
        /// path does not turn the logo on.
        /// </summary>
        private string _logoFile = string.Empty;

        public string LogoFile
        {
            get => _logoFile;
            set
            {
                _logoFile = value;
                NotifyPropertyChanged(nameof(LogoFile));
            }
        }

        /// <summary>
        /// Logo height and width both default to 430 and are stored independently.
        /// </summary>
        private int _logoHeight = 430;

      public int LogoHeight
        {
            get => _logoHeight;
            set
            {
                _logoHeight = value;
                NotifyPropertyChanged(nameof(LogoHeight));
            }
        }

        private int _logoWidth = 430;

        public int LogoWidth
        {
            get => _logoWidth;
            set
            {
                _logoWidth = value;
                NotifyPropertyChanged(nameof(LogoWidth));
            }
        }

        /// <summary>
        /// LogoMargin defaults to 290, while TextMargin defaults to 8. The two margins are
        /// separate, and neither is derived from the other.
        /// </summary>
        private int _logoMargin = 290;

        public int LogoMargin
        {
            get => _logoMargin;
            set
            {
                _logoMargin = value;
                NotifyPropertyChanged(nameof(LogoMargin));
            }
        }

        private int _logoTransparency = 100;

        public int LogoTransparency
        {
            get => _logoTransparency;
            set
            {
                _logoTransparency = value;
                NotifyPropertyChanged(nameof(LogoTransparency));
            }
        }

        /// <summary>
        /// Vertical text keeps its own size (default 20) and margin (default 6). These are separate
        /// from FontSize and TextMargin, which apply to the horizontal text.
        /// </summary>
        private int _verticalTextSize = 20;
        public int VerticalTextSize
        {
            get => _verticalTextSize;
            set
            {
                _verticalTextSize = value;
                NotifyPropertyChanged(nameof(VerticalTextSize));
            }
        }

        private int _verticalTextMargin = 6;
        public int VerticalTextMargin
        {
            get => _verticalTextMargin;
            set
            {
                _verticalTextMargin = value;
                NotifyPropertyChanged(nameof(VerticalTextMargin));
            }
        }

        /// <summary>
        /// The full-size quality (default 85) and the thumbnail quality (default 30) are
        /// independent. Neither setter enforces a range.
        /// </summary>
        private int _jpegQuality = 85;
        public int JpegQuality
        {
            get => _jpegQuality;
            set
            {
                _jpegQuality = value;
                NotifyPropertyChanged(nameof(JpegQuality));
            }
        }

        private int _jpegQualityThumbnail = 30;
        public int JpegQualityThumbnail
        {
            get => _jpegQualityThumbnail;
            set
            {
                _jpegQualityThumbnail = value;
                NotifyPropertyChanged(nameof(JpegQualityThumbnail));
            }
        }

        private bool _addLogo = false;
        public bool AddLogo
        {
            get => _addLogo;
            set
            {
                _addLogo = value;
                NotifyPropertyChanged(nameof(AddLogo));
            }
        }

        /// <summary>
        /// The flag defaults to false. The stored big-photo dimensions are not altered when it
        /// changes.
        /// </summary>
        private bool _keepOriginalDimensions = false;
        public bool KeepOriginalDimensions
        {
            get => _keepOriginalDimensions;
            set
            {
                _keepOriginalDimensions = value;
                NotifyPropertyChanged(nameof(KeepOriginalDimensions));
            }
        }

        /// <summary>
        /// The constructor is empty, so every starting value comes from the field initializers
        /// above. A new instance always starts from those same defaults.
        /// </summary>
        public VisualSettingsViewModel()
        {
        }
    }
}
