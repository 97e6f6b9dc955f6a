// Stand-in for face_encoder_cpu.exe, face_encoder_gpu.exe and face_matcher.exe, the outside face
// recognition programs the Face AI tab runs. The role comes from this program's own file name.
// The "face descriptor" is a 16x16 grey thumbnail, mean-removed and scaled to unit length; an image
// with almost no detail counts as having no face. The encodings file format is private to this stand-in.
using System.Globalization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

var inv = CultureInfo.InvariantCulture;
var options = new Dictionary<string, string>();
for (var i = 0; i < args.Length; i++)
{
    options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
}

var role = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
try
{
    if (role.Contains("encoder")) return Encode();
    if (role.Contains("matcher")) return Match();
    Console.Error.WriteLine("Run as face_encoder_cpu.exe, face_encoder_gpu.exe or face_matcher.exe.");
    return 2;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"Errore: {ex.Message}");
    return 2;
}

int Encode()
{
    var folder = Path.GetFullPath(options["--images"]);
    var minSize = int.Parse(options.GetValueOrDefault("--min-size", "0"), inv);
    var threads = int.Parse(options.GetValueOrDefault("--multicore", options.GetValueOrDefault("--multiprocess", "1")), inv);
    string[] extensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif"];
    var files = Directory.EnumerateFiles(folder, "*", options.ContainsKey("--recursive") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
        .Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
        .Where(f => options.ContainsKey("--include-tn") || !Path.GetFileName(f).StartsWith("tn_", StringComparison.OrdinalIgnoreCase))
        .OrderBy(f => f, StringComparer.Ordinal).ToList();
    using var log = new StreamWriter(options["--log"], false) { AutoFlush = true };
    using var output = new StreamWriter(options["--out"], false);
    Say(log, $"Encoding {files.Count} immagini da {folder} (threads {threads}, min-size {minSize})");
    var results = files.AsParallel().AsOrdered().WithDegreeOfParallelism(Math.Max(1, threads))
        .Select(f => (File: f, Descriptor: Describe(f, minSize)));
    var stored = 0;
    foreach (var (file, descriptor) in results)
    {
        if (descriptor is null)
        {
            Say(log, $"{file}: 0 faces (nessun volto o immagine sotto {minSize}px)");
            continue;
        }

        output.WriteLine($"{file}\t{string.Join(',', descriptor.Select(v => v.ToString("R", inv)))}");
        stored++;
        Say(log, $"{file}: 1 volto codificato");
    }

    Say(log, $"Completato: {stored} encodings salvati in {Path.GetFullPath(options["--out"])}");
    return 0;
}

int Match()
{
    var tolerance = double.Parse(options.GetValueOrDefault("--tolerance", "0.6"), inv);
    using var csv = new StreamWriter(options["--out"], false);
    using var log = new StreamWriter(options["--log"], false) { AutoFlush = true };
    var image = Path.GetFullPath(options["--image"]);
    var query = Describe(image, 0);
    if (query is null)
    {
        Say(log, $"Nessun volto rilevato (no face) in {image}");
        return 1;
    }

    var matches = File.ReadLines(options["--encodings"])
        .Select(line => line.Split('\t'))
        .Select(parts => (Path: parts[0], Distance: Distance(query, parts[1].Split(',').Select(v => float.Parse(v, inv)).ToArray())))
        .Where(m => m.Distance <= tolerance)
        .OrderBy(m => m.Distance)
        .ToList();
    csv.WriteLine("file,similarity_percent,distance");
    foreach (var (path, distance) in matches)
    {
        var similarity = Math.Max(0, 1 - distance) * 100;
        csv.WriteLine($"\"{path}\",{similarity.ToString("0.##", inv)},{distance.ToString("0.####", inv)}");
        Say(log, $"Match trovato in {path} - [Somiglianza: {similarity.ToString("0.##", inv)}%] distanza {distance.ToString("0.####", inv)}");
    }

    Say(log, $"{matches.Count} match con tolleranza {tolerance.ToString(inv)}");
    return 0;
}

// Null when the image is smaller than minSize on either side or nearly uniform (no face).
static float[]? Describe(string path, int minSize)
{
    using var image = Image.Load<L8>(path);
    if (image.Width < minSize || image.Height < minSize) return null;
    image.Mutate(x => x.Resize(16, 16));
    var values = new float[256];
    for (var y = 0; y < 16; y++)
        for (var x = 0; x < 16; x++)
            values[y * 16 + x] = image[x, y].PackedValue;
    var mean = values.Average();
    var norm = MathF.Sqrt(values.Sum(v => (v - mean) * (v - mean)));
    if (norm / 16 < 4) return null;
    return values.Select(v => (v - mean) / norm).ToArray();
}

static double Distance(float[] a, float[] b) => Math.Sqrt(a.Zip(b, (x, y) => (double)(x - y) * (x - y)).Sum());

static void Say(StreamWriter log, string line)
{
    Console.WriteLine(line);
    log.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}");
}
