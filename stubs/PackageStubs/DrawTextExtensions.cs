// Stand-in for SixLabors.ImageSharp.Drawing (not served here): only DrawText(text, font, colour,
// origin). SixLabors.Fonts lays out the glyph outlines; they are filled here with the non-zero
// rule, anti-aliased, and the coverage is blended onto the image in the given colour and alpha.
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing;

public static class DrawTextExtensions
{
    private const int SubScanlines = 4;
    private const int CurveSteps = 8;

    public static IImageProcessingContext DrawText(this IImageProcessingContext context, string text, Font font, Color color, PointF location)
    {
        if (string.IsNullOrEmpty(text))
            return context;
        var outline = new OutlineCollector();
        TextRenderer.RenderTextTo(outline, text, new TextOptions(font) { Origin = new Vector2(location.X, location.Y) });
        if (outline.Edges.Count == 0)
            return context;

        var canvas = context.GetCurrentSize();
        int left = Math.Max(0, (int)Math.Floor(outline.Edges.Min(e => Math.Min(e.A.X, e.B.X))));
        int top = Math.Max(0, (int)Math.Floor(outline.Edges.Min(e => Math.Min(e.A.Y, e.B.Y))));
        int right = Math.Min(canvas.Width, (int)Math.Ceiling(outline.Edges.Max(e => Math.Max(e.A.X, e.B.X))) + 1);
        int bottom = Math.Min(canvas.Height, (int)Math.Ceiling(outline.Edges.Max(e => Math.Max(e.A.Y, e.B.Y))) + 1);
        if (right <= left || bottom <= top)
            return context;

        float[,] coverage = Rasterize(outline.Edges, left, top, right - left, bottom - top);
        Rgba32 rgba = color.ToPixel<Rgba32>();
        using var overlay = new Image<Rgba32>(right - left, bottom - top);
        for (int y = 0; y < overlay.Height; y++)
            for (int x = 0; x < overlay.Width; x++)
                overlay[x, y] = new Rgba32(rgba.R, rgba.G, rgba.B, (byte)Math.Round(rgba.A * Math.Min(1f, coverage[x, y])));
        return context.DrawImage(overlay, new Point(left, top), 1f);
    }

    /// <summary>
    /// Non-zero winding fill on SubScanlines rows a pixel, with exact horizontal span coverage.
    /// </summary>
    private static float[,] Rasterize(List<(Vector2 A, Vector2 B)> edges, int left, int top, int width, int height)
    {
        var coverage = new float[width, height];
        var crossings = new List<(float X, int Winding)>();
        for (int row = 0; row < height * SubScanlines; row++)
        {
            float sy = top + (row + 0.5f) / SubScanlines;
            crossings.Clear();
            foreach (var (a, b) in edges)
            {
                if ((a.Y <= sy && b.Y > sy) || (b.Y <= sy && a.Y > sy))
                {
                    float t = (sy - a.Y) / (b.Y - a.Y);
                    crossings.Add((a.X + t * (b.X - a.X) - left, b.Y > a.Y ? 1 : -1));
                }
            }
            crossings.Sort((p, q) => p.X.CompareTo(q.X));
            int winding = 0;
            int py = row / SubScanlines;
            for (int i = 0; i < crossings.Count - 1; i++)
            {
                winding += crossings[i].Winding;
                if (winding != 0)
                    AddSpan(coverage, py, crossings[i].X, crossings[i + 1].X, width);
            }
        }
        return coverage;
    }

    private static void AddSpan(float[,] coverage, int y, float x0, float x1, int width)
    {
        x0 = Math.Clamp(x0, 0, width);
        x1 = Math.Clamp(x1, 0, width);
        for (int x = (int)x0; x < width && x < x1; x++)
        {
            float covered = Math.Min(x + 1, x1) - Math.Max(x, x0);
            if (covered > 0)
                coverage[x, y] += covered / SubScanlines;
        }
    }

    /// <summary>
    /// Collects the glyph outlines as straight edges, flattening the curves.
    /// </summary>
    private sealed class OutlineCollector : IGlyphRenderer
    {
        public List<(Vector2 A, Vector2 B)> Edges { get; } = new();
        private Vector2 _start;
        private Vector2 _current;

        public void BeginText(in FontRectangle bounds) { }
        public void EndText() { }
        public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;
        public void EndGlyph() { }
        public void BeginFigure() { }
        public TextDecorations EnabledDecorations() => TextDecorations.None;
        public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }

        public void MoveTo(Vector2 point) => _start = _current = point;

        public void LineTo(Vector2 point)
        {
            if (point != _current)
                Edges.Add((_current, point));
            _current = point;
        }

        public void QuadraticBezierTo(Vector2 control, Vector2 point)
        {
            Vector2 from = _current;
            for (int i = 1; i <= CurveSteps; i++)
            {
                float t = i / (float)CurveSteps, u = 1 - t;
                LineTo(u * u * from + 2 * u * t * control + t * t * point);
            }
        }

        public void CubicBezierTo(Vector2 control1, Vector2 control2, Vector2 point)
        {
            Vector2 from = _current;
            for (int i = 1; i <= CurveSteps; i++)
            {
                float t = i / (float)CurveSteps, u = 1 - t;
                LineTo(u * u * u * from + 3 * u * u * t * control1 + 3 * u * t * t * control2 + t * t * t * point);
            }
        }

        public void EndFigure() => LineTo(_start);
    }
}
