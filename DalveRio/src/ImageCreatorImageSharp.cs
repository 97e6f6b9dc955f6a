/*
 * Turns one source photo into a resized output image, and optionally a smaller thumbnail, with a
 * caption and a logo drawn on it, using ImageSharp. CreateImageAsync fills names and defaults into
 * the ImageState and skips the photo if its output exists and overwriting is off. Otherwise it
 * loads the file, reads the EXIF orientation and date, rotates the pixels, then resizes clones and
 * passes each one to DrawAndSaveAsync to be drawn on and encoded. The ImageState is shared,
 * changing state: the big pass writes DataFoto, TempMinText and DimensioneStandard into it, and
 * the thumbnail pass then reads it. The order matters, because the rotation flags choose the
 * caption and both sizes are taken from the already rotated image.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Microsoft.Extensions.Logging;

namespace DalveRio;

/// <summary>
/// Holds no per-photo state of its own; everything about one photo lives in the ImageState passed
/// to CreateImageAsync.
/// </summary>
public class ImageCreatorImageSharp : IImageCreator
{
    private readonly PicSettings _picSettings;
    private readonly ILogger<ImageCreatorImageSharp> _logger;

    public ImageCreatorImageSharp(PicSettings picSettings, ILogger<ImageCreatorImageSharp> logger)
    {
        // The settings are required; the logger is stored as given.
        _picSettings = picSettings ?? throw new ArgumentNullException(nameof(picSettings));
        _logger = logger;
    }

    /// <summary>
    /// Logs and rethrows any failure from loading, drawing or saving. logoData may be null, because
    /// DrawAndSaveAsync checks it before drawing a logo.
    /// </summary>
    public async Task CreateImageAsync(ImageState imgState, byte[]? logoData)
    {
        ArgumentNullException.ThrowIfNull(imgState);

        // Runs outside the try, so an exception here, such as a null WorkFile, is not logged by
        // the catch below. It must run first because it sets NomeFileBig, which the skip check
        // reads.
        PrepareVariablesMinimal(imgState);

        try
        {
            _logger.LogInformation("[ImageSharp] Processing {File} -> {Dest}", imgState.WorkFile?.FullName, imgState.DestDir?.FullName);

            // Without OverwriteFiles a photo already in the destination is left as it is, and its
            // thumbnail too.
            if (!_picSettings.OverwriteFiles && File.Exists(Path.Combine(imgState.DestDir!.FullName, imgState.NomeFileBig!)))
            {
                _logger.LogInformation("[ImageSharp] Skipped {File}: already in {Dest}", imgState.NomeFileBig, imgState.DestDir.FullName);
                // Returns before the source is opened, so a skipped photo costs only a File.Exists
                // call.
                return;
            }

            // Load source once
            using var fs = File.OpenRead(imgState.WorkFile!.FullName);
            // Decoded to Rgba32 so that all later drawing and pixel access work on 8-bit RGBA. The
            // stream stays open until the method ends.
            using var img = await SixLabors.ImageSharp.Image.LoadAsync<Rgba32>(fs).ConfigureAwait(false);

            // Extract EXIF info (like ImageProcessorEngine does)
            ExtractExif(img, imgState);

            // Apply EXIF orientation and rotations
            ApplyExifOrientation(img, imgState);

            // Compute sizes
            Size bigSize = ComputeBigSize(img.Width, img.Height);

            // Create big image (clone)
            using (var imgBig = img.Clone(ctx => ctx.Resize(bigSize.Width, bigSize.Height)))
            {
                // Draw text/logo as requested and save
                imgState.DestDir?.Create();
                // The directory was created on the line above, so the file can be written even on
                // the first photo for a new destination.
                string outBig = Path.Combine(imgState.DestDir!.FullName, imgState.NomeFileBig!);
                // The big pass runs first: it sets DataFoto, TempMinText and the rounded font
                // size, and the thumbnail pass depends on those values.
                await DrawAndSaveAsync(imgBig, outBig, imgState, logoData!, _picSettings.JpegQuality, false).ConfigureAwait(false);

                // If requested, create miniatura
                if (_picSettings.CreaMiniature)
                {
                    // The thumbnail size is computed from the rotated source, not from the big
                    // image, so it follows its own AltezzaSmall or LarghezzaSmall limit.
                    Size smallSize = ComputeSmallSize(img.Width, img.Height);
                    // Cloned from the source rather than from imgBig. imgBig carries no text
                    // either way, because DrawAndSaveAsync draws on its own copy.
                    using var imgSmall = img.Clone(ctx => ctx.Resize(smallSize.Width, smallSize.Height));
                    string outSmall = Path.Combine(imgState.DestDir!.FullName, imgState.NomeFileSmall!);
                    await DrawAndSaveAsync(imgSmall, outSmall, imgState, logoData!, _picSettings.JpegQualityMin, isThumbnail: true).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ImageSharp] Error processing image {File}", imgState.WorkFile?.Name);
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Quality only affects JPEG; PNG and GIF ignore it. Any other extension, including ".jpeg" or
    /// an empty string, gets the JPEG encoder. For example, a quality of 0 becomes 1 and 150
    /// becomes 100.
    /// </summary>
    private static IImageEncoder GetEncoderForExtension(string ext, long quality)
    {
        // clamp quality between 1 and 100
        quality = Math.Clamp(quality, 1L, 100L);
        return ext switch
        {
            ".png" => new PngEncoder(),
            ".gif" => new GifEncoder(),
            _ => new JpegEncoder { Quality = (int)quality }
        };
    }

    /// <summary>
    /// Draws on a private clone, so the caller's imgSharp is left unchanged. The steps run in
    /// order: strip EXIF, build the time texts, pick the caption, draw the text, draw the logo,
    /// then encode to outputPath.
    /// </summary>
    private async Task DrawAndSaveAsync(Image<Rgba32> imgSharp, string outputPath, ImageState imgState, byte[] logoData, long quality, bool isThumbnail)
    {
        // Clone so we don't modify original clone
        using var working = imgSharp.Clone();
        // Remove orientation tag if present in working image so viewers don't re-rotate
        try
        {
            // A failure to remove the tag is only logged at Debug level; saving goes on with the
            // tag still present.
            working.Metadata?.ExifProfile?.RemoveValue(ExifTag.Orientation);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "[ImageSharp] Failed to clear EXIF orientation on working image");
        }

        // If original EXIF present and settings require removing, remove from working
        if (_picSettings.RemoveExifData)
        {
            // Runs after the orientation removal, so with RemoveExifData the output carries no
            // EXIF profile at all.
            working.Metadata.ExifProfile = null;
        }

        // Set data foto fallback
        imgState.DataFoto = imgState.CreationDate ?? DateTime.Now;
        // Race time since the start as h:mm:ss, after the time label when there is one.
        var tempoGara = imgState.DataFoto - imgState.DataPartenzaI;
        // For example, a photo taken 1 h 32 min 5 s after DataPartenzaI gives TotalHours 1.53,
        // truncated to 1, so the text is "1:32:05". With TestoOrario set, that label comes first,
        // followed by a space.
        imgState.TempMinText = JoinCaption(imgState.TestoOrario, $"{(int)tempoGara.TotalHours}:{tempoGara:mm\\:ss}");

        // If this is a thumbnail and no small text specified, infer from big name
        if (isThumbnail && string.IsNullOrEmpty(imgState.TestoFirmaPiccola))
        {
            // Only the first setting that is true in this chain chooses the thumbnail text. A
            // TestoFirmaPiccola that is already non-empty is kept as it is.
            if (_picSettings.TestoMin)
            {
                imgState.TestoFirmaPiccola = imgState.NomeFileBig;
            }
            else if (_picSettings.AggNumTempMin)
            {
                // ToShortTimeString follows the current culture, so the time format depends on the
                // machine's regional settings.
                imgState.TestoFirmaPiccola = imgState.NomeFileBig + " " + imgState.DataFoto.ToShortTimeString();
            }
            else if (_picSettings.UsaOrarioMiniatura)
            {
                imgState.TestoFirmaPiccola = imgState.DataFoto.ToShortTimeString();
            }
            else if (_picSettings.AggiungiScritteMiniature)
            {
                // Uses the same caption rules as the big image, including the vertical text for a
                // photo turned a quarter.
                imgState.TestoFirmaPiccola = PhotoCaption(imgState);
            }
            else if (_picSettings.AggTempoGaraMin)
            {
                imgState.TestoFirmaPiccola = imgState.TempMinText;
            }
            else
            {
                // Leaves the text empty, so the thumbnail gets text only if TestoNome supplies the
                // file name below.
                imgState.TestoFirmaPiccola ??= string.Empty;
            }
        }

        // TEXT overlay (similar to ImageProcessorEngine.Process)
        string? firmaToUse = isThumbnail ? imgState.TestoFirmaPiccola : PhotoCaption(imgState);

        // If no signature provided, optionally use filename
        if (string.IsNullOrEmpty(firmaToUse) && _picSettings.TestoNome)
        {
            // This fallback applies to both passes: with TestoNome, an empty caption becomes the
            // output file name.
            firmaToUse = imgState.NomeFileBig;
        }

        // With no text at all, the whole text block is skipped and only the logo and the save
        // remain.
        if (!string.IsNullOrEmpty(firmaToUse))
        {
            // determine font size to use
            int fontSizeSetting = isThumbnail ? imgState.DimensioneStandardMiniatura : imgState.DimensioneStandard;

            // create font from settings or fallback to first system font
            Font chosenFont;
            var fontStyle = _picSettings.Grassetto ? FontStyle.Bold : FontStyle.Regular;
            try
            {
                // If IlFont names a family that is not installed, CreateFont throws and the catch
                // falls back to the first installed family. With no fonts installed at all, the
                // fallback throws too, and the error reaches CreateImageAsync. Sizes below 6 are
                // raised to 6.
                var fontName = _picSettings.IlFont ?? SixLabors.Fonts.SystemFonts.Collection.Families.First().Name;
                chosenFont = SixLabors.Fonts.SystemFonts.CreateFont(fontName, Math.Max(6, fontSizeSetting), fontStyle);
            }
            catch
            {
                var defaultFont = SixLabors.Fonts.SystemFonts.Collection.Families.First();
                chosenFont = SixLabors.Fonts.SystemFonts.CreateFont(defaultFont.Name, Math.Max(6, fontSizeSetting), fontStyle);
            }

            // Text color from settings
            Color textColor = Color.Black;
            try
            {
                var rgb = _picSettings.FontColoreRGB;
                // AlphaScelta comes from Trasparenza: 0 gives 255 (opaque), 40 gives 153, and 100
                // gives 0. The same alpha is used for the shadow below.
                textColor = Color.FromRgba(rgb.R, rgb.G, rgb.B, (byte)imgState.AlphaScelta);
            }
            catch
            {
                textColor = Color.Black;
            }

            // Shadow color (always black, with alpha from imgState)
            Color shadowColor = Color.FromRgba(0, 0, 0, (byte)imgState.AlphaScelta);

            // Prepare wrapped text (preserve newlines)
            float maxTextWidth = working.Width * 0.95f;
            // The text box may take 95% of the width and 15% of the height. For a 1600×1067 image,
            // that is 1520×160 px.
            float maxTextHeight = working.Height * 0.15f;

            // Removing CR lets CRLF text split on LF into the same lines as LF-only text.
            string textToDraw = firmaToUse!.Replace("\r", string.Empty);

            // Empty lines are kept to preserve spacing.
            var lines = textToDraw.Split(new[] { '\n' }, StringSplitOptions.None);

            // For length estimation use the longest line
            var longestLine = lines.OrderByDescending(l => l.Length).FirstOrDefault() ?? string.Empty;

            float lineSpacingFactor = 1.1f;

            // Base estimates: avoid divide-by-zero
            float estimatedWidthPerChar = 0.6f; // heuristic
            // Each line gets an even share of the height limit. For example, 160 px over 2 lines ×
            // 1.1 gives about 72.7 px, and it is never less than 6.
            float estimatedLineHeight = Math.Max(6f, maxTextHeight / (lines.Length * lineSpacingFactor));

            // Find best font size that fits within both width and height constraints
            float finalFontSize = FindBestFontSize(longestLine, chosenFont.Name, Math.Max(6, fontSizeSetting), maxTextWidth, estimatedLineHeight);
            // Keeps the family and style of chosenFont and changes only the size.
            var finalFont = new Font(chosenFont, finalFontSize);

            // If this is the big image, persist the computed font size back to imgState (ImageProcessorEngine does this)
            if (!isThumbnail)
            {
                // Only the big pass writes the size back; the thumbnail uses
                // DimensioneStandardMiniatura, which this does not touch.
                imgState.DimensioneStandard = (int)Math.Round(finalFontSize);
            }

            // Recompute final estimates using final font
            float estTextWidth = finalFont.Size * longestLine.Length * estimatedWidthPerChar;
            // For example, at size 40 with a 20-character longest line and 2 lines, the width is
            // 40×20×0.6 = 480 and the height is 40×2×1.1 = 88.
            float estTextHeight = finalFont.Size * lines.Length * lineSpacingFactor;

            // Alignment/horizontal placement
            float xCenterOfText;
            // SINISTRA and DESTRA move the centre of the text block. Any other value, including
            // null, centres it.
            var alignment = (_picSettings.Allineamento ?? string.Empty).ToUpperInvariant();
            switch (alignment)
            {
                case "SINISTRA":
                    // The centre sits half a block width in from the margin, but never right of
                    // the image centre. For example, with margin 20, width 480 and image width
                    // 1600, the centre is min(260, 800) = 260, so the block starts at x = 20.
                    xCenterOfText = Math.Min(_picSettings.Margine + estTextWidth / 2, working.Width / 2f);
                    break;
                case "DESTRA":
                    // This mirrors the left case: max(1600 − 20 − 240, 800) = 1340. The centre
                    // never goes left of the image centre.
                    xCenterOfText = Math.Max(working.Width - _picSettings.Margine - estTextWidth / 2, working.Width / 2f);
                    break;
                default:
                    xCenterOfText = working.Width / 2f;
                    break;
            }

            // Vertical placement
            float originY;
            var posizioneFirma = (_picSettings.Posizione ?? string.Empty).ToUpperInvariant();
            // ALTO places the block at the top margin and BASSO at the bottom margin; any other
            // value centres it vertically.
            if (posizioneFirma == "ALTO")
            {
                originY = _picSettings.Margine;
            }
            else if (posizioneFirma == "BASSO")
            {
                // Margine is in pixels here too, as for ALTO above.
                originY = working.Height - estTextHeight - _picSettings.Margine;
            }
            else
            {
                // For example, (1067 − 88) / 2 = 489.5.
                originY = (working.Height - estTextHeight) / 2f;
            }

            // Ensure text fits: compute drawn width for top-left x (consistent with GDI logic)
            float drawnWidth = estTextWidth;
            float xPos = xCenterOfText - drawnWidth / 2f;
            // If text is wider than image, shrink and recalc (border cases)
            if (drawnWidth > working.Width)
            {
                // scale font down to fit width (already attempted via FindBestFontSize) - fallback
                drawnWidth = working.Width * 0.95f;
            }
            // The height is capped at 90% only so the clamp below keeps the block's start inside
            // the image.
            if (estTextHeight > working.Height)
            {
                estTextHeight = working.Height * 0.9f;
            }

            // Clamp positions
            xPos = Math.Max(0, Math.Min(xPos, working.Width - drawnWidth));
            // For example, BASSO with margin 20 gives 1067 − 88 − 20 = 959, which is already
            // inside the range [0, 979] and so stays as it is.
            originY = Math.Max(0, Math.Min(originY, working.Height - estTextHeight));

            // Draw with shadow for readability
            float lineHeight = finalFont.Size * lineSpacingFactor;

            // Each line advances by size × 1.1, so at size 40 the lines start at originY, originY
            // + 44, and so on.
            working.Mutate(ctx =>
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];
                    // Lines wholly above or below the image are skipped by the check that follows.
                    float lineY = originY + (i * lineHeight);

                    // skip lines that are entirely outside vertical area
                    if (lineY + finalFont.Size < 0 || lineY > working.Height)
                        continue;

                    // compute line width approximation
                    float lineWidth = finalFont.Size * (line?.Length ?? 0) * estimatedWidthPerChar;
                    // Every line is centred on xCenterOfText using its own estimated width,
                    // whatever the alignment. Shorter lines therefore sit centred under the
                    // longest one.
                    if (lineWidth > working.Width)
                    {
                        // line too wide: limit the width used for placement
                        lineWidth = working.Width * 0.95f;
                    }

                    float lineX = xCenterOfText - lineWidth / 2f;
                    // The clamp keeps the line's estimated start inside 0 and width − lineWidth.
                    lineX = Math.Max(0, Math.Min(lineX, working.Width - lineWidth));

                    // The shadow is drawn 1 px down and right first, so the text drawn next covers
                    // all of it except that offset edge.
                    ctx.DrawText(line ?? string.Empty, finalFont, shadowColor, new PointF(lineX + 1, lineY + 1));
                    ctx.DrawText(line ?? string.Empty, finalFont, textColor, new PointF(lineX, lineY));
                }
            });
        }

        // LOGO overlay if requested (and not thumbnail)
        if (logoData != null && logoData.Length > 0 && _picSettings.LogoAggiungi && !isThumbnail)
        {
            // Any failure while loading, sizing or drawing the logo is logged and ignored, and the
            // image is still saved without the logo.
            try
            {
                // first try an on-disk logo filename if provided
                Image<Rgba32> logoImg = null;
                // A logo file on disk takes precedence over logoData, but logoData must still be
                // non-empty for this block to run at all.
                if (!string.IsNullOrEmpty(_picSettings.LogoNomeFile) && File.Exists(_picSettings.LogoNomeFile))
                {
                    using var lfs = File.OpenRead(_picSettings.LogoNomeFile);
                    logoImg = await SixLabors.ImageSharp.Image.LoadAsync<Rgba32>(lfs).ConfigureAwait(false);
                }
                else
                {
                    using var logoStream = new MemoryStream(logoData);
                    logoImg = await SixLabors.ImageSharp.Image.LoadAsync<Rgba32>(logoStream).ConfigureAwait(false);
                }
                // Released however the drawing below ends, an exception included.
                using var loadedLogo = logoImg;

                // Size parameters
                int logoHeightMax = _picSettings.LogoAltezza;
                int logoWidthMax = _picSettings.LogoLarghezza;
                int useWidth = logoWidthMax;
                int useHeight = logoHeightMax;

                if (isThumbnail)
                {
                    // Ridimensiona logo proporzionalmente alla miniatura
                    useWidth = Math.Max(1, Math.Min(logoWidthMax, (int)(working.Width * 0.3)));
                    useHeight = Math.Max(1, Math.Min(logoHeightMax, (int)(working.Height * 0.3)));
                }

                // The logo is fitted once to the width limit and once to the height limit, and the
                // narrower result is kept. For example, a 400×200 logo with limits 200 and 150
                // gives 200×100 and 300×150, so 200×100 is used.
                var widthFit = CalculateThumbnailSize(logoImg.Width, logoImg.Height, useWidth, "Larghezza");
                var heightFit = CalculateThumbnailSize(logoImg.Width, logoImg.Height, useHeight, "Altezza");
                var nuovaSize = (widthFit.Width <= heightFit.Width) ? widthFit : heightFit;
                // Each side is capped at the logo's own size, so the logo is never enlarged.
                if (nuovaSize.Width > logoImg.Width) nuovaSize.Width = logoImg.Width;
                if (nuovaSize.Height > logoImg.Height) nuovaSize.Height = logoImg.Height;

                // Margin: might contain percent - support simple parse
                var margineLogo = _picSettings.LogoMargine ?? string.Empty;
                // A value ending in "%" is taken as a percentage of the image height, for both the
                // horizontal and the vertical margin. Any other value is taken as pixels, and
                // unparsable text gives 0.
                bool margineIsPercent = margineLogo.Trim().EndsWith('%');
                int margineValue = 0;
                if (margineIsPercent)
                {
                    if (!int.TryParse(margineLogo.Trim().TrimEnd('%'), out var v)) v = 0;
                    margineValue = v;
                }
                else
                {
                    if (!int.TryParse(margineLogo, out var v)) v = 0;
                    margineValue = v;
                }

                // For example, "5%" on a 1067-px-high image gives Convert.ToInt32(53.35) = 53 px.
                int margineInPixel = margineIsPercent ? Convert.ToInt32(working.Height * margineValue / 100.0) : margineValue;

                int xPosOfWm = 0, yPosOfWm = 0;

                // A null setting counts as NESSUNA, which places the logo like SINISTRA or ALTO.
                // An unknown value leaves the position at 0.
                var posH = (_picSettings.LogoPosizioneH ?? "NESSUNA").ToUpperInvariant();
                var posV = (_picSettings.LogoPosizioneV ?? "NESSUNA").ToUpperInvariant();

                switch (posH)
                {
                    case "SINISTRA":
                    case "NESSUNA":
                        xPosOfWm = margineInPixel;
                        break;
                    case "CENTRO":
                        // Centres the logo: for example, (1600 − 200) / 2 = 700.
                        xPosOfWm = Convert.ToInt32((working.Width - nuovaSize.Width) / 2.0);
                        break;
                    case "DESTRA":
                        xPosOfWm = working.Width - nuovaSize.Width - margineInPixel;
                        break;
                }

                switch (posV)
                {
                    case "ALTO":
                    case "NESSUNA":
                        yPosOfWm = margineInPixel;
                        break;
                    case "CENTRO":
                        yPosOfWm = Convert.ToInt32((working.Height - nuovaSize.Height) / 2.0);
                        break;
                    case "BASSO":
                        yPosOfWm = working.Height - nuovaSize.Height - margineInPixel;
                        break;
                }

                // Apply logo transparency (global opacity)
                float opacity = 1f;
                // The parsed number is used directly as the opacity percentage, so "70" gives 0.7
                // and higher values make the logo more solid. Unparsable text keeps the logo fully
                // opaque.
                if (int.TryParse(_picSettings.LogoTrasparenza, out var tr))
                {
                    opacity = Math.Clamp(tr / 100f, 0f, 1f);
                }

                // Resize logo
                logoImg.Mutate(x => x.Resize(nuovaSize.Width, nuovaSize.Height));

                // Handle transparent color if configured
                if (_picSettings.UseTransparentColor && !string.IsNullOrEmpty(_picSettings.TransparentColor))
                {
                    // After removing an optional "#", only a 6-character value is applied; other
                    // lengths are ignored without a log entry. Non-hex digits make Convert.ToByte
                    // throw, which the catch below logs.
                    try
                    {
                        // TransparentColor stored as hex like #RRGGBB
                        var hex = _picSettings.TransparentColor.Trim();
                        if (hex.StartsWith("#")) hex = hex.Substring(1);
                        if (hex.Length == 6)
                        {
                            byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                            byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                            byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                            var keyColor = Color.FromRgb(r, g, b);

                            // On ImageSharp, apply color keying manually via pixel accessor
                            logoImg.ProcessPixelRows(accessor =>
                            {
                                for (int y = 0; y < accessor.Height; y++)
                                {
                                    Span<Rgba32> pixelRow = accessor.GetRowSpan(y);
                                    for (int x = 0; x < pixelRow.Length; x++)
                                    {
                                        var px = pixelRow[x];
                                        if (px.R == r && px.G == g && px.B == b)
                                        {
                                            // Only pixels whose RGB exactly matches the key become
                                            // fully transparent. This runs after the resize, so
                                            // blended edge pixels near the key colour stay
                                            // visible.
                                            pixelRow[x] = new Rgba32(px.R, px.G, px.B, 0);
                                        }
                                    }
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[ImageSharp] Invalid transparent color setting {Color}", _picSettings.TransparentColor);
                    }
                }

                // Draw logo on working using global transparency
                xPosOfWm = Math.Max(0, Math.Min(xPosOfWm, working.Width - nuovaSize.Width));
                // If the logo is larger than the image, Math.Min goes negative and Math.Max pulls
                // the position back to 0.
                yPosOfWm = Math.Max(0, Math.Min(yPosOfWm, working.Height - nuovaSize.Height));

                // The opacity applies to the whole logo, on top of any per-pixel alpha set by the
                // colour key.
                working.Mutate(ctx => ctx.DrawImage(logoImg, new Point(xPosOfWm, yPosOfWm), opacity));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ImageSharp] Error drawing logo");
            }
        }

        // Save using chosen encoder and quality
        var outDir = Path.GetDirectoryName(outputPath);
        // Makes saving independent of the caller having created the directory already.
        if (!string.IsNullOrEmpty(outDir))
        {
            Directory.CreateDirectory(outDir);
        }

        // The extension is lower-cased, so ".PNG" picks the PNG encoder and ".JPG" the JPEG one.
        var encoder = GetEncoderForExtension(Path.GetExtension(outputPath)?.ToLowerInvariant() ?? string.Empty, quality);

        // FileMode.Create overwrites an existing file at this path; without OverwriteFiles,
        // CreateImageAsync has already left out a photo whose output exists.
        await using var fsOut = File.Open(outputPath, FileMode.Create, FileAccess.Write);
        // The file is written through the stream opened above, and that stream is disposed when
        // the method ends.
        await working.SaveAsync(fsOut, encoder).ConfigureAwait(false);
    }

    // The photo's caption: the text for its orientation, then the time and the race time when asked.
    private string PhotoCaption(ImageState imgState)
    {
        // The vertical text TestoFirmaV is used only when a quarter-turn flag is set, and those
        // flags are set only under UsaRotazioneAutomatica.
        string caption = imgState.FotoRuotaADestra || imgState.FotoRuotaASinistra ? imgState.TestoFirmaV : imgState.TestoFirma;
        if (_picSettings.UsaOrarioTestoApplicare)
        {
            // For example, "Arrivo" becomes "Arrivo 10:47", while an empty caption becomes just
            // "10:47".
            caption = JoinCaption(caption, imgState.DataFoto.ToShortTimeString());
        }
        if (_picSettings.UsaTempoGaraTestoApplicare)
        {
            // Reads TempMinText, so DrawAndSaveAsync must set it before calling this method, which
            // it does.
            caption = JoinCaption(caption, imgState.TempMinText);
        }
        return caption;
    }

    // Adds a part after a space; an empty caption takes the part alone.
    private static string JoinCaption(string? caption, string part) => string.IsNullOrEmpty(caption) ? part : caption + " " + part;

    // Basic preparation: fill names and defaults similar to ImageProcessorEngine.PrepareVariables
    private void PrepareVariablesMinimal(ImageState imgState)
    {
        // The thumbnail name prefixes Suffisso to the same base name, so a Suffisso of "s_" turns
        // "IMG.jpg" into "s_IMG.jpg".
        imgState.NomeFileBig = imgState.WorkFile!.Name;
        imgState.NomeFileSmall = (_picSettings.Suffisso ?? string.Empty) + imgState.WorkFile.Name;
        // The font sizes are reset from the settings on every call, which undoes the size the
        // previous photo's big pass wrote back.
        imgState.DimensioneStandard = _picSettings.DimStandard;
        imgState.DimensioneStandardMiniatura = _picSettings.DimStandardMiniatura;

        // alpha scelta derived from transparency (100-trasparenza)
        imgState.AlphaScelta = Convert.ToInt32(255 * (100 - _picSettings.Trasparenza) / 100.0);

        // Simple text defaults
        imgState.TestoFirma ??= _picSettings.TestoFirmaStart ?? string.Empty;
        // The ??= operators keep any text already present in the state and fill only null values.
        imgState.TestoFirmaV ??= _picSettings.TestoFirmaStartV ?? string.Empty;
        imgState.TestoFirmaPiccola ??= string.Empty;

        // DataPartenzaI is the start time that the race time in DrawAndSaveAsync is measured from.
        imgState.DataPartenzaI = _picSettings.DataPartenza;
        imgState.TestoOrario = _picSettings.TestoOrario ?? string.Empty;

        // Sanitize output file names: remove invalid filename characters (defensive)
        imgState.NomeFileBig = SanitizeFileName(imgState.NomeFileBig);
        // Both names are sanitized after they are built, so an invalid character in Suffisso is
        // replaced too.
        imgState.NomeFileSmall = SanitizeFileName(imgState.NomeFileSmall);
    }

    private static string SanitizeFileName(string fileName)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(fileName)) return fileName;
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(fileName.Length);
        foreach (var ch in fileName)
        {
            // Each invalid character becomes one "_", so the name keeps its length. The set of
            // invalid characters depends on the operating system.
            if (Array.IndexOf(invalid, ch) >= 0)
            {
                sb.Append('_');
            }
            else
            {
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }

    private void ExtractExif(Image<Rgba32> img, ImageState imgState)
    {
        // Resetting first means a reused ImageState never keeps the orientation or date of an
        // earlier photo.
        imgState.Orientation = Orientations.TopLeft;
        imgState.CreationDate = null;

        var exif = img.Metadata?.ExifProfile;
        // Without EXIF, the photo counts as upright and undated, and DataFoto later falls back to
        // the current time.
        if (exif == null) return;

        // Orientation
        if (exif.TryGetValue(ExifTag.Orientation, out IExifValue<ushort> orientationVal) && orientationVal != null)
        {
            // The raw EXIF number is cast straight to Orientations, so a value outside the enum is
            // kept as it is and matches no case below.
            imgState.Orientation = (Orientations)Convert.ToInt32(orientationVal.Value);
        }

        // Date taken
        if (exif.TryGetValue(ExifTag.DateTimeOriginal, out IExifValue<string> dtOriginal) && dtOriginal?.Value != null)
        {
            // EXIF stores dates as "yyyy:MM:dd HH:mm:ss". Any other layout fails the parse and
            // leaves CreationDate null.
            if (DateTime.TryParseExact(dtOriginal.Value,
                                       "yyyy:MM:dd HH:mm:ss",
                                       CultureInfo.InvariantCulture,
                                       DateTimeStyles.None,
                                       out var parsed))
            {
                imgState.CreationDate = parsed;
            }
            else
            {
                imgState.CreationDate = null;
            }
        }
        else
        {
            imgState.CreationDate = null;
        }
    }

    private void ApplyExifOrientation(Image<Rgba32> img, ImageState imgState)
    {
        // Reset rotation flags
        imgState.FotoRuotaADestra = false;
        imgState.FotoRuotaASinistra = false;

        // The flags only choose the vertical caption; the rotation switch below runs whether or
        // not this setting is on.
        if (_picSettings.UsaRotazioneAutomatica)
        {
            switch (imgState.Orientation)
            {
                // The orientations that turn the photo a quarter; upside-down ones stay landscape.
                case Orientations.RightTop:
                case Orientations.RightBottom:
                    imgState.FotoRuotaADestra = true;
                    break;
                case Orientations.LeftTop:
                case Orientations.LftBottom:
                    imgState.FotoRuotaASinistra = true;
                    break;
                default:
                    break;
            }
        }

        // Only RightTop, BottomRight and LftBottom turn the pixels. Every other orientation,
        // including RightBottom and LeftTop that set a flag above, leaves them as stored.
        switch (imgState.Orientation)
        {
            case Orientations.RightTop:
                img.Mutate(x => x.Rotate(RotateMode.Rotate90));
                break;
            case Orientations.BottomRight:
                img.Mutate(x => x.Rotate(RotateMode.Rotate180));
                break;
            case Orientations.LftBottom:
                img.Mutate(x => x.Rotate(RotateMode.Rotate270));
                break;
        }

        // Remove orientation metadata to prevent double-rotation by viewers
        try
        {
            // This runs after the rotation, so the tag no longer describes the pixels and is
            // dropped.
            img.Metadata?.ExifProfile?.RemoveValue(ExifTag.Orientation);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "[ImageSharp] Could not clear EXIF orientation tag");
        }
    }

    private Size ComputeBigSize(int width, int height)
    {
        // A portrait or square photo is fitted to AltezzaBig by height, and a landscape one to
        // LarghezzaBig by width. For example, 4000×3000 with LarghezzaBig 1600 gives a ratio of
        // 0.4 and a size of 1600×1200. A smaller source is scaled up.
        return (width <= height) ? CalculateThumbnailSize(width, height, _picSettings.AltezzaBig, "Altezza")
                                 : CalculateThumbnailSize(width, height, _picSettings.LarghezzaBig, "Larghezza");
    }

    private Size ComputeSmallSize(int width, int height)
    {
        // The same rule as ComputeBigSize, using the thumbnail limits.
        return (width <= height) ? CalculateThumbnailSize(width, height, _picSettings.AltezzaSmall, "Altezza")
                                 : CalculateThumbnailSize(width, height, _picSettings.LarghezzaSmall, "Larghezza");
    }

    /// <summary>
    /// Scales both sides by one ratio taken from the chosen side; any other tipoSize uses the
    /// longer side. Convert.ToInt32 rounds a .5 result to the even integer. A zero source side
    /// gives an infinite or NaN ratio, and the conversion throws OverflowException.
    /// </summary>
    private static Size CalculateThumbnailSize(int currentwidth, int currentheight, int maxPixel, string tipoSize)
    {
        double rateSize;
        if (string.Equals(tipoSize, "Larghezza", StringComparison.OrdinalIgnoreCase))
        {
            rateSize = (double)maxPixel / currentwidth;
        }
        else if (string.Equals(tipoSize, "Altezza", StringComparison.OrdinalIgnoreCase))
        {
            rateSize = (double)maxPixel / currentheight;
        }
        else
        {
            if (currentheight > currentwidth)
            {
                rateSize = (double)maxPixel / currentheight;
            }
            else
            {
                rateSize = (double)maxPixel / currentwidth;
            }
        }

        var width = Convert.ToInt32(currentwidth * rateSize);
        var height = Convert.ToInt32(currentheight * rateSize);
        return new Size(width, height);
    }

    // Find best font size that fits width and height
    private static float FindBestFontSize(string text, string fontName, int maxSize, float maxWidth, float maxHeight, int minSize = 6)
    {
        // If maxSize is at or below minSize, the larger of the two is returned without searching.
        if (maxSize <= minSize) return Math.Max(minSize, maxSize);

        int low = minSize;
        int high = Math.Max(minSize, maxSize);
        int best = minSize;

        // A binary search for the largest integer size whose estimates fit; this works because
        // both estimates grow with the size. For example, 20 characters, maxWidth 1520, maxHeight
        // 72.7 and maxSize 80 give 72, which is limited by the height.
        while (low <= high)
        {
            int mid = (low + high) / 2;
            // Uses the same 0.6 width-per-character factor as DrawAndSaveAsync. Empty text always
            // fits the width, so only the height limits it.
            float estWidth = mid * text.Length * 0.6f; // heuristic
            float estHeight = mid * 1.0f; // single line height estimate

            if (estWidth <= maxWidth && estHeight <= maxHeight)
            {
                best = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return best;
    }
}
