// Stand-in for the trained ObraBex number models (detection.cfg/.weights, recognition.cfg/.weights), which
// can't be had here. It writes real Darknet models whose weights are computed, not trained:
// - detection (416x416 in): grey 4x4 average, 2x2 max-pool (closes the digit strokes), a logistic "paper"
//   map, one filter per anchor (paper inside the box, none in the 2-cell ring around it), [yolo] with 1 class;
// - recognition (140x120 in): grey 4x4 average, a logistic "ink" map, one filter per anchor and digit
//   (ink on the DejaVu Sans glyph minus ink on the paper round it), [yolo] with the classes "0"-"9".
// Boxes are the anchors' own sizes; which boxes and digits pass comes only from the pixels.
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

    public static bool Blur = true;
    public static float InkLow = 0.4f, InkHigh = 0.8f, PaperHigh = 0.15f;
    public static float DShrink = 1f, BoxWidth = 1.5f, RGain = 12f, RThreshold = 0.55f, RPaper = 1.5f, RMargin = 0.15f, DGain = 12f, DThreshold = 0.72f;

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
            DetectionHead(net, anchors[i], DShrink * 8f / heads[i].Cell);
            net.Yolo(allAnchors, Enumerable.Range(anchors.Take(i).Sum(a => a.Length), anchors[i].Length), 1);
        }
        return net;
    }

    /// <summary>
    /// Per anchor of w x h cells: objectness from the paper inside the box minus the paper in the 2-cell
    /// ring round it; x and y offsets from the paper right of centre minus left (below minus above);
    /// width and height from the paper summed along the box's rows (columns), less the grown edge.
    /// </summary>
    private static void DetectionHead(Darknet net, (int W, int H)[] anchors, float grown)
    {
        float gain = DGain, threshold = DThreshold;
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
                    weights[((a * 6 + 4) * k * k) + at] = inRows && inColumns ? gain / inside : inRing ? -gain / ring : 0f;
                }
            biases[a * 6 + 2] = -1 - grown / w;
            biases[a * 6 + 3] = -1 - grown / h;
            biases[a * 6 + 4] = -gain * threshold;
            biases[a * 6 + 5] = Sure;
        }
        net.Conv(anchors.Length * 6, k, 1, "linear", biases, weights);
    }

    private static Darknet Recognition()
    {
        float gain = RGain, threshold = RThreshold, paperWeight = RPaper, margin = RMargin;
        var glyphs = new Glyphs();
        float[] heights = [40, 48, 57, 68, 81, 96];                      // digit height in input px
        float[] stretches = [0.45f, 0.55f, 0.67f, 0.82f, 1f, 1.22f, 1.5f, 1.83f];
        var anchors = (from h in heights from r in stretches
                       let w = glyphs.Advance * r * h / glyphs.Height
                       where w <= 140 && h * (1 + 2 * margin) <= 120
                       select (W: w, H: h, R: r)).ToArray();
        int k = (int)Math.Ceiling(anchors.Max(a => Math.Max(a.W, a.H * (1 + 2 * margin))) / 4) | 1;
        var net = new Darknet(140, 120);
        net.Conv(1, 4, 4, "linear", [0f], Enumerable.Repeat(1f / 48, 48).ToArray());
        net.Conv(1, 1, 1, "logistic", [-12f * 0.5f], [12f]);
        if (Blur) net.Conv(1, 3, 1, "linear", [0f], Binomial);
        var weights = new float[anchors.Length * 15 * k * k];
        var biases = new float[anchors.Length * 15];
        for (int a = 0; a < anchors.Length; a++)
        {
            var (w, h, r) = anchors[a];
            float scale = h / glyphs.Height;
            biases[a * 15 + 4] = Sure;
            for (int d = 0; d < 10; d++)
            {
                // The digit's ink per input pixel round the kernel centre, then per 4x4 cell with the digit
                // shifted by 0-3 px (where it may sit within a cell): the mean of those is the template,
                // and the mean score of those (through the same logistic) the score of a perfect match.
                int n = k * 4 + 4;
                var pixels = new float[n, n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        pixels[y, x] = glyphs.Coverage(d, (x + 0.5f - n / 2f) / (scale * r), (y + 0.5f - n / 2f) / scale);
                var shifted = new float[16][];
                var expected = new float[k * k];
                var inFrame = new float[k * k];
                for (int i = 0; i < k * k; i++)
                {
                    float left = (i % k - k / 2f) * 4, top = (i / k - k / 2f) * 4;
                    inFrame[i] = Overlap(left, w / 2) * Overlap(top, h * (0.5f + margin));
                }
                for (int phase = 0; phase < 16; phase++)
                {
                    shifted[phase] = new float[k * k];
                    for (int i = 0; i < k * k; i++)
                    {
                        for (int y = 0; y < 4; y++)
                            for (int x = 0; x < 4; x++)
                                shifted[phase][i] += pixels[i / k * 4 + phase / 4 + y, i % k * 4 + phase % 4 + x] / 16;
                        expected[i] += shifted[phase][i] / 16;
                    }
                }
                float inkSum = expected.Zip(inFrame, (e, f) => e * f).Sum(), paperSum = inFrame.Sum() - inkSum;
                var template = expected.Select((e, i) => inFrame[i] * (e / inkSum - paperWeight * (1 - e) / paperSum)).ToArray();
                float self = shifted.Average(c => Smooth(c.Select(v => 1 / (1 + MathF.Exp(-12 * (0.9f * v - 0.45f)))).ToArray(), k).Select((v, i) => template[i] * v).Sum());
                int channel = a * 15 + 5 + d;
                if (Environment.GetEnvironmentVariable("DNM_DEBUG") != null && d < 2) Console.WriteLine($"a{a} d{d} self {self} k {k}");
                for (int i = 0; i < k * k; i++)
                    weights[channel * k * k + i] = -gain * template[i] / self;
                biases[channel] = gain * ((1 - paperWeight) / self - threshold);
            }
        }
        net.Conv(anchors.Length * 15, k, 1, "linear", biases, weights);
        net.Yolo(anchors.Select(a => (a.W * BoxWidth, 240f)).ToArray(), Enumerable.Range(0, anchors.Length), 10);
        return net;
    }

    private static readonly float[] Binomial = [1 / 16f, 2 / 16f, 1 / 16f, 2 / 16f, 4 / 16f, 2 / 16f, 1 / 16f, 2 / 16f, 1 / 16f];

    private static float[] Smooth(float[] map, int k)
    {
        if (!Blur) return map;
        var result = new float[k * k];
        for (int y = 0; y < k; y++)
            for (int x = 0; x < k; x++)
                for (int j = -1; j <= 1; j++)
                    for (int i = -1; i <= 1; i++)
                        if (y + j >= 0 && y + j < k && x + i >= 0 && x + i < k)
                            result[y * k + x] += Binomial[(j + 1) * 3 + i + 1] * map[(y + j) * k + x + i];
        return result;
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
