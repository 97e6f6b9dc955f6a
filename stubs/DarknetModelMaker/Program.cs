// Stand-in for the trained ObraBex number models (detection.cfg/.weights, recognition.cfg/.weights), which
// can't be had here. It writes real Darknet models whose weights are computed from geometry and from the
// DejaVu Sans digits, not trained:
// - detection (416x416 in): grey 4x4 average, 2x2 max-pool (closes the digit strokes), a logistic "paper" map,
//   then per anchor a box filter (paper inside, none in the 2-cell ring round it) that also measures the
//   paper's centre and extent for x, y, w, h; two [yolo] heads (8-px and 16-px cells) with one class;
// - recognition (140x120 in): grey 4x4 average, a logistic "paper" map, then per anchor (digit height and
//   width) and digit a template: ink where the glyph is, no ink round it; one [yolo] head, classes "0"-"9".
// Which boxes and digits pass comes only from the pixels. It reads dark digits, about half the bib's
// height, on a light bib that stands out from a darker background.
using System.Globalization;
using System.Text;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace DarknetModelMaker;

public static class Program
{
    private const float Sure = 10f;          // logit of the constant scores (objectness, the bib class)
    private const float Gain = 12f;          // logit per unit of score, either model

    public static void Main(string[] args) => Write(args.Length > 0 ? args[0] : "models");

    public static void Write(string folder)
    {
        Directory.CreateDirectory(folder);
        Detection().Save(Path.Combine(folder, "detection"));
        Recognition().Save(Path.Combine(folder, "recognition"));
    }

    private static Darknet Detection()
    {
        // Two heads: boxes of 3-19 cells of 8 px on the 52x52 grid, boxes of 5-23 cells of 16 px on 26x26.
        var heads = new[] { (Cell: 8, Sizes: new[] { 3, 5, 7, 9, 11, 13, 15, 17, 19 }), (Cell: 16, Sizes: new[] { 5, 7, 9, 11, 13, 15, 17, 19, 23 }) };
        var anchors = heads.Select(head => (from w in head.Sizes from h in head.Sizes where w >= h * 0.4 && w <= h * 4 select (W: w, H: h)).ToArray()).ToArray();
        var allAnchors = heads.SelectMany((head, i) => anchors[i].Select(a => (a.W * (float)head.Cell, a.H * (float)head.Cell))).ToArray();
        var net = new Darknet(416, 416);
        net.Conv(1, 4, 4, "linear", [0f], Enumerable.Repeat(1f / 48, 48).ToArray());
        net.MaxPool(2, 2);
        net.Conv(1, 1, 1, "logistic", [-20f * 0.6f], [20f]);
        for (int i = 0; i < heads.Length; i++)
        {
            if (i > 0)
            {
                net.Route(2);
                net.Conv(1, 2, 2, "linear", [0f], [0.25f, 0.25f, 0.25f, 0.25f]);
            }
            DetectionHead(net, anchors[i]);
            net.Yolo(allAnchors, Enumerable.Range(anchors.Take(i).Sum(a => a.Length), anchors[i].Length), 1);
        }
        return net;
    }

    /// <summary>
    /// Per anchor of w x h cells: objectness from the paper inside the box minus the paper in the 2-cell
    /// ring round it; x and y offsets from the paper right of centre minus left (below minus above);
    /// width and height from the paper summed along the box's rows (columns).
    /// </summary>
    private static void DetectionHead(Darknet net, (int W, int H)[] anchors)
    {
        const float ringWeight = 2f, threshold = 0.55f;
        int k = anchors.Max(a => Math.Max(a.W, a.H)) + 4;
        var weights = new float[anchors.Length * 6 * k * k];
        var biases = new float[anchors.Length * 6];
        for (int a = 0; a < anchors.Length; a++)
        {
            var (w, h) = anchors[a];
            float inside = w * h, ring = (w + 4) * (h + 4) - inside;
            for (int y = 0; y < k; y++)
                for (int x = 0; x < k; x++)
                {
                    int dx = x - k / 2, dy = y - k / 2, at = y * k + x;
                    bool inRows = Math.Abs(dy) <= h / 2, inColumns = Math.Abs(dx) <= w / 2;
                    bool inRing = Math.Abs(dx) <= w / 2 + 2 && Math.Abs(dy) <= h / 2 + 2;
                    if (inRows && Math.Abs(dx) <= w / 2 + 2)
                    {
                        weights[((a * 6 + 0) * k * k) + at] = Math.Sign(dx) * 2f / h;
                        weights[((a * 6 + 2) * k * k) + at] = 1f / (h * w);
                    }
                    if (inColumns && Math.Abs(dy) <= h / 2 + 2)
                    {
                        weights[((a * 6 + 1) * k * k) + at] = Math.Sign(dy) * 2f / w;
                        weights[((a * 6 + 3) * k * k) + at] = 1f / (w * h);
                    }
                    weights[((a * 6 + 4) * k * k) + at] = inRows && inColumns ? Gain / inside : inRing ? -Gain * ringWeight / ring : 0f;
                }
            biases[a * 6 + 2] = -1;
            biases[a * 6 + 3] = -1;
            biases[a * 6 + 4] = -Gain * threshold;
            biases[a * 6 + 5] = Sure;
        }
        net.Conv(anchors.Length * 6, k, 1, "linear", biases, weights);
    }

    private static Darknet Recognition()
    {
        const float threshold = 0.8f, paperWeight = 2f, margin = 0.25f, boxWidth = 1.5f;
        var glyphs = new Glyphs();
        float[] heights = [48, 57, 68];                                   // digit height in input px
        float[] stretches = [0.45f, 0.5f, 0.56f, 0.63f, 0.7f, 0.79f, 0.88f, 0.98f, 1.1f, 1.23f, 1.38f, 1.55f, 1.74f, 1.95f];
        // Each size four times, the digit 1 px left or right and 1 px above or below the cell centre.
        var anchors = (from h in heights from r in stretches
                       let w = glyphs.Advance * r * h / glyphs.Height
                       where w <= 140
                       from sx in new[] { -1, 1 } from sy in new[] { -1, 1 }
                       select (W: w, H: h, R: r, ShiftX: sx, ShiftY: sy)).ToArray();
        int k = (int)Math.Ceiling(anchors.Max(a => Math.Max(a.W, a.H * (1 + 2 * margin))) / 4) | 1;
        var net = new Darknet(140, 120);
        net.Conv(1, 4, 4, "linear", [0f], Enumerable.Repeat(1f / 48, 48).ToArray());
        net.Conv(1, 1, 1, "logistic", [-12f * 0.5f], [12f]);
        var weights = new float[anchors.Length * 15 * k * k];
        var biases = new float[anchors.Length * 15];
        for (int a = 0; a < anchors.Length; a++)
        {
            var (w, h, r, shiftX, shiftY) = anchors[a];
            float scale = h / glyphs.Height;
            biases[a * 15] = MathF.Log((2f + shiftX) / (2f - shiftX));
            biases[a * 15 + 1] = MathF.Log((2f + shiftY) / (2f - shiftY));
            biases[a * 15 + 4] = Sure;
            for (int d = 0; d < 10; d++)
            {
                // The digit's ink per input pixel round the kernel centre, then per 4x4 cell with the digit
                // moved a further -1 to 1 px each way: the mean of those is the template's ink, and their
                // mean score (through the same logistic) that of a perfect match, which is scaled to 1.
                int n = k * 4 + 4;
                var pixels = new float[n, n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        pixels[y, x] = glyphs.Coverage(d, (x + 0.5f - n / 2f - shiftX) / (scale * r), (y + 0.5f - n / 2f - shiftY) / scale);
                var moved = new float[9][];
                var expected = new float[k * k];
                var inBox = new float[k * k];
                for (int i = 0; i < k * k; i++)
                    inBox[i] = Overlap((i % k - k / 2f) * 4, w / 2) * Overlap((i / k - k / 2f) * 4, h * (0.5f + margin));
                for (int m = 0; m < 9; m++)
                {
                    moved[m] = new float[k * k];
                    for (int i = 0; i < k * k; i++)
                    {
                        for (int y = 0; y < 4; y++)
                            for (int x = 0; x < 4; x++)
                                moved[m][i] += pixels[i / k * 4 + 1 + m / 3 + y, i % k * 4 + 1 + m % 3 + x] / 16;
                        expected[i] += moved[m][i] / 9;
                    }
                }
                float inkSum = expected.Zip(inBox, (e, f) => e * f).Sum(), paperSum = inBox.Sum() - inkSum;
                var template = expected.Select((e, i) => inBox[i] * (e / inkSum - paperWeight * (1 - e) / paperSum)).ToArray();
                float perfect = moved.Average(c => c.Select((v, i) => template[i] / (1 + MathF.Exp(-12 * (0.9f * v - 0.45f)))).Sum());
                // The map is paper, not ink, so the zero padding round the crop counts as ink.
                int channel = a * 15 + 5 + d;
                for (int i = 0; i < k * k; i++)
                    weights[channel * k * k + i] = -Gain * template[i] / perfect;
                biases[channel] = Gain * ((1 - paperWeight) / perfect - threshold);
            }
        }
        net.Conv(anchors.Length * 15, k, 1, "linear", biases, weights);
        // Box widths grow with the root of the advance, so a narrow and a wide match of one digit still
        // overlap; boxes twice the input high, so that overlap is only along the line of digits.
        net.Yolo(anchors.Select(a => (boxWidth * MathF.Sqrt(a.W * 35), 240f)).ToArray(), Enumerable.Range(0, anchors.Length), 10);
        return net;
    }

    /// <summary>
    /// The share of the 4-px span from start that lies within -half to half.
    /// </summary>
    private static float Overlap(float start, float half) => Math.Clamp(Math.Min(start + 4, half) - Math.Max(start, -half), 0, 4) / 4;

    /// <summary>
    /// The digits drawn large in DejaVu Sans; Coverage is read in glyph-box units from the box centre,
    /// the box being one advance wide and as high as the digits' ink band.
    /// </summary>
    private sealed class Glyphs
    {
        private const int Size = 400;
        private readonly float[][,] _coverage = new float[10][,];
        private readonly float _top, _centreX;

        public float Advance { get; }
        public float Height { get; }

        public Glyphs()
        {
            var font = SystemFonts.CreateFont("DejaVu Sans", Size);
            Advance = TextMeasurer.MeasureAdvance("0", new TextOptions(font)).Width;
            _centreX = Size / 2f;
            float top = float.MaxValue, bottom = 0;
            for (int d = 0; d < 10; d++)
            {
                using var image = new Image<L8>(Size, Size * 3 / 2, new L8(255));
                image.Mutate(c => c.DrawText(d.ToString(CultureInfo.InvariantCulture), font, Color.Black, new PointF(_centreX - Advance / 2, Size / 4f)));
                _coverage[d] = new float[image.Width, image.Height];
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0; x < image.Width; x++)
                    {
                        float c = 1 - image[x, y].PackedValue / 255f;
                        _coverage[d][x, y] = c;
                        if (c > 0.5f)
                        {
                            top = Math.Min(top, y);
                            bottom = Math.Max(bottom, y + 1);
                        }
                    }
            }
            _top = top;
            Height = bottom - top;
        }

        public float Coverage(int digit, float u, float v)
        {
            int x = (int)(_centreX + u), y = (int)(_top + Height / 2 + v);
            var c = _coverage[digit];
            return x >= 0 && y >= 0 && x < c.GetLength(0) && y < c.GetLength(1) ? c[x, y] : 0f;
        }
    }

    /// <summary>
    /// Darknet model text and weights: header 0.2.0 with a 64-bit images-seen count, then per
    /// convolutional layer its biases and its weights (filter, channel, row, column).
    /// </summary>
    private sealed class Darknet(int width, int height)
    {
        private readonly StringBuilder _cfg = new($"[net]\nwidth={width}\nheight={height}\nchannels=3\n");
        private readonly List<float> _weights = new();

        public void Conv(int filters, int size, int stride, string activation, float[] biases, float[] weights)
        {
            _cfg.Append($"\n[convolutional]\nfilters={filters}\nsize={size}\nstride={stride}\npad={(stride == 1 ? 1 : 0)}\nactivation={activation}\n");
            _weights.AddRange(biases);
            _weights.AddRange(weights);
        }

        public void MaxPool(int size, int stride) => _cfg.Append($"\n[maxpool]\nsize={size}\nstride={stride}\n");

        public void Route(int layer) => _cfg.Append($"\n[route]\nlayers={layer}\n");

        public void Yolo((float W, float H)[] anchors, IEnumerable<int> mask, int classes) => _cfg.Append(string.Create(CultureInfo.InvariantCulture,
            $"\n[yolo]\nmask={string.Join(',', mask)}\nanchors={string.Join(", ", anchors.Select(a => string.Create(CultureInfo.InvariantCulture, $"{a.W:0.##},{a.H:0.##}")))}\nclasses={classes}\nnum={anchors.Length}\n"));

        public void Save(string path)
        {
            File.WriteAllText(path + ".cfg", _cfg.ToString());
            using var writer = new BinaryWriter(File.Create(path + ".weights"));
            writer.Write(0);
            writer.Write(2);
            writer.Write(0);
            writer.Write(0L);
            foreach (var value in _weights)
                writer.Write(value);
        }
    }
}
