/*
 * Finds digit regions in JPEG images and reads the digits in each region, using two Darknet YOLO
 * networks through OpenCV DNN: one detects regions in the whole image, the other reads each
 * cropped region. A single image runs through the engine's own pair of nets, each guarded by its
 * own lock. Batches go through ProcessFilesAsync. On CPU, parallel workers each load a private
 * pair of nets and retry on empty results. On GPU, files are chunked and each chunk runs as one
 * detection blob plus batched crop blobs. Both nets' outputs are decoded with the same YOLO row
 * layout, confidence test and NMS, and every image becomes one comma-joined ImageResult.
 */
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using OpenCvSharp.Dnn;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ObraBex.Core
{
    // Motore di riconoscimento cifre con supporto dataset YOLOv4-tiny
    public class NumberRecognitionEngine : IDisposable
    {
        // Modelli e configurazione
        private readonly Net _detectionNet;
        /// <summary>
        /// The recognition net reads digits inside one crop; ProcessImage and the public
        /// RecognizeDigits use it only under _recognitionLock, while the constructor probe uses it
        /// before the engine is returned.
        /// </summary>
        private readonly Net _recognitionNet;
        private readonly ModelConfiguration _cfg;
        /// <summary>
        /// May be null; every log call goes through the null-conditional operator, so an engine
        /// built without a logger logs nothing.
        /// </summary>
        private readonly ILogger? _logger;
        /// <summary>
        /// Set by Dispose, so a second call returns early instead of disposing the nets twice.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Process-wide set of configurations (model paths plus input sizes) whose CUDA forward
        /// passes have already succeeded. Only the presence of a key is checked. Because the set is
        /// static, a later engine with the same files and sizes skips the probe.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> ValidatedGpuRuntimeCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Shape of one raw detection output as reported by ProcessFileWithDiagnostics. For
        /// example, a 2-D output of 507 rows by 15 columns becomes (name, 507, 15).
        /// </summary>
        public record DetectionOutput(string Name, int Rows, int Cols);
        /// <summary>
        /// Pairs the normal parsed result with the raw output shapes of a separate diagnostic
        /// forward pass.
        /// </summary>
        public record DiagnosticResult(ImageResult Result, DetectionOutput[] DetectionOutputs);

        /// <summary>
        /// Same as passing a null logger; nothing is logged.
        /// </summary>
        public NumberRecognitionEngine(ModelConfiguration cfg)
            : this(cfg, null)
        {
        }

        /// <summary>
        /// Guards _detectionNet, because SetInput followed by Forward on one Net from two threads
        /// could run one caller's forward pass on the other caller's blob.
        /// </summary>
        private readonly object _detectionLock = new object();
        /// <summary>
        /// Guards _recognitionNet for the same reason; the two locks are independent, so detection
        /// of one image can overlap recognition of another.
        /// </summary>
        private readonly object _recognitionLock = new object();

        /// <summary>
        /// Loads and configures both nets eagerly, so a returned engine is ready to run. Missing
        /// files throw FileNotFoundException before any net is created.
        /// </summary>
        public NumberRecognitionEngine(ModelConfiguration cfg, ILogger? logger)
        {
            _logger = logger;
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));

            // Both files of a pair must exist; the exception carries the cfg path even when it is
            // the weights file that is missing.
            if (!File.Exists(_cfg.DetectionCfg) || !File.Exists(_cfg.DetectionWeights))
            {
                throw new FileNotFoundException("Detection model files not found.", _cfg.DetectionCfg);
            }

            if (!File.Exists(_cfg.RecognitionCfg) || !File.Exists(_cfg.RecognitionWeights))
            {
                throw new FileNotFoundException("Recognition model files not found.", _cfg.RecognitionCfg);
            }

            // ReadNetFromDarknet takes the .cfg network description first and the .weights file
            // second.
            _detectionNet = CvDnn.ReadNetFromDarknet(_cfg.DetectionCfg, _cfg.DetectionWeights);
            _recognitionNet = CvDnn.ReadNetFromDarknet(_cfg.RecognitionCfg, _cfg.RecognitionWeights);

            // The backend and target are set before any forward call, because the first Forward
            // prepares the net for the selected target.
            ConfigureNetRuntime(_detectionNet, _cfg.UseGpu);
            ConfigureNetRuntime(_recognitionNet, _cfg.UseGpu);

            try
            {
                // OpenCV's thread count is a process-wide setting, so the most recently
                // constructed engine decides it: one thread in GPU mode, every processor
                // otherwise.
                Cv2.SetNumThreads(_cfg.UseGpu ? 1 : Environment.ProcessorCount);
            }
            catch
            {
                // SetNumThreads may not be supported on some platforms; ignore failure
            }

            // In GPU mode a broken CUDA setup surfaces as an exception from this constructor
            // rather than during the first real image.
            if (_cfg.UseGpu)
            {
                try
                {
                    EnsureGpuRuntimeValidated();
                }
                catch
                {
                    // The caller never gets this engine, so the nets loaded above are released here.
                    Dispose();
                    // Rethrows the InvalidOperationException from ValidateGpuRuntime with its
                    // original stack.
                    throw;
                }
            }
        }

        /// <summary>
        /// Releases only the two nets owned by the engine; the per-thread nets of the batch paths
        /// are disposed inside those methods.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Null-conditional because Dispose can be reached from the constructor's catch; by
            // then both nets are already assigned.
            _detectionNet?.Dispose();
            _recognitionNet?.Dispose();

            _disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reports whether the models run on CUDA without throwing. It builds a full engine with
        /// UseGpu forced on, which loads both nets and runs the zero-image probe, then disposes it.
        /// A success also fills the static cache, so a later GPU engine with the same files and
        /// sizes skips the probe.
        /// </summary>
        public static bool TryValidateGpuRuntime(ModelConfiguration cfg, ILogger? logger, out string? failureMessage)
        {
            if (cfg is null)
            {
                throw new ArgumentNullException(nameof(cfg));
            }

            // The listed settings are copied into a new object so the caller's configuration is
            // not changed; only UseGpu differs.
            var gpuCfg = new ModelConfiguration
            {
                DetectionCfg = cfg.DetectionCfg,
                DetectionWeights = cfg.DetectionWeights,
                RecognitionCfg = cfg.RecognitionCfg,
                RecognitionWeights = cfg.RecognitionWeights,
                ConfidenceThreshold = cfg.ConfidenceThreshold,
                NmsThreshold = cfg.NmsThreshold,
                DetectionInputSize = cfg.DetectionInputSize,
                RecognitionInputSize = cfg.RecognitionInputSize,
                NumberClasses = cfg.NumberClasses,
                EnableCropSaving = cfg.EnableCropSaving,
                UseGpu = true
            };

            try
            {
                // Construction is the whole test; the using declaration disposes the probe engine
                // before the method returns.
                using var probeEngine = new NumberRecognitionEngine(gpuCfg, logger);
                failureMessage = null;
                return true;
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the InvalidOperationException from ValidateGpuRuntime,
                // so the message is the innermost OpenCV or IO error rather than the generic
                // wrapper text.
                failureMessage = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Replaces each character in the platform's Path.GetInvalidFileNameChars list with an
        /// underscore. For example, "a/b.jpg_1" becomes "a_b.jpg_1", because '/' is invalid on
        /// every platform.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            return name;
        }

        /// <summary>
        /// Output layers are the layers whose results no other layer consumes; their names let one
        /// Forward call return every YOLO head.
        /// </summary>
        private string[] GetOutputLayerNames(Net net)
        {
            // Darknet models expose output layers which we can query and pass the returned names into Forward
            return net.GetUnconnectedOutLayersNames();
        }

        /// <summary>
        /// GPU mode selects the CUDA backend and tries the FP16 target before FP32; CPU mode uses
        /// OpenCV's own backend on the CPU target.
        /// </summary>
        private static void ConfigureNetRuntime(Net net, bool useGpu)
        {
            if (useGpu)
            {
                net.SetPreferableBackend(Backend.CUDA);

                // Prefer FP16 CUDA for faster inference where supported; fall back to FP32 if the OpenCV build/runtime does not support it.
                try
                {
                    // Only an exception from this call triggers the FP32 fallback; a target that
                    // is accepted here but fails later shows up at the first Forward, which
                    // ValidateGpuRuntime exercises.
                    net.SetPreferableTarget(Target.CUDA_FP16);
                }
                catch
                {
                    net.SetPreferableTarget(Target.CUDA);
                }

                // The early return keeps the CPU settings below from overwriting the CUDA choice.
                return;
            }

            net.SetPreferableBackend(Backend.OPENCV);
            net.SetPreferableTarget(Target.CPU);
        }

        /// <summary>
        /// Runs the GPU probe once per distinct set of model paths and input sizes per process. The
        /// key joins them with "|", for example "d.cfg|d.weights|r.cfg|r.weights|416|416|64|64".
        /// </summary>
        private void EnsureGpuRuntimeValidated()
        {
            var cacheKey = string.Join("|",
                _cfg.DetectionCfg,
                _cfg.DetectionWeights,
                _cfg.RecognitionCfg,
                _cfg.RecognitionWeights,
                _cfg.DetectionInputSize.Width,
                _cfg.DetectionInputSize.Height,
                _cfg.RecognitionInputSize.Width,
                _cfg.RecognitionInputSize.Height);

            // The cache compares keys with OrdinalIgnoreCase, so paths differing only in letter
            // case share one entry. Two engines constructed at the same moment can both miss the
            // cache and both probe.
            if (ValidatedGpuRuntimeCache.ContainsKey(cacheKey))
            {
                return;
            }

            ValidateGpuRuntime();
            // The key is added only after the probe returns, so a throwing probe leaves no entry
            // and the next GPU engine probes again.
            ValidatedGpuRuntimeCache.TryAdd(cacheKey, 0);
        }

        /// <summary>
        /// Pushes an all-black image of each net's input size through a real forward pass, so a
        /// CUDA build or driver problem throws now. Any exception is wrapped in
        /// InvalidOperationException, with the original kept as the inner exception.
        /// </summary>
        private void ValidateGpuRuntime()
        {
            try
            {
                using var detectionProbe = new Mat(_cfg.DetectionInputSize.Height, _cfg.DetectionInputSize.Width, MatType.CV_8UC3, Scalar.All(0));
                // The forward pass and parsing both run inside this call; the parsed regions are
                // discarded.
                _ = DetectTextRegions(_detectionNet, detectionProbe).Take(1).ToArray();

                using var recognitionProbe = new Mat(_cfg.RecognitionInputSize.Height, _cfg.RecognitionInputSize.Width, MatType.CV_8UC3, Scalar.All(0));
                // Scaling by 1/255 maps bytes 0–255 to 0–1. The mean is zero, swapRB turns
                // OpenCV's BGR into RGB, and crop=false stretches the image to the input size
                // instead of cutting it.
                using var recognitionBlob = CvDnn.BlobFromImage(recognitionProbe, 1.0 / 255.0, _cfg.RecognitionInputSize, new Scalar(0, 0, 0), true, false);
                _recognitionNet.SetInput(recognitionBlob);
                // A Forward without layer names returns one output; it is disposed at once,
                // because only the absence of an exception matters.
                using var ignored = _recognitionNet.Forward();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("OpenCV DNN CUDA runtime validation failed. Disable number AI GPU mode or use an OpenCV runtime built with CUDA DNN support.", ex);
            }
        }

        // Rilevamento cifre usando modello YOLOv4-tiny (formato Dnn)
        public IEnumerable<DetectedRegion> DetectTextRegions(Mat image)
        {
            // This public overload runs the engine's shared detection net under _detectionLock.
            // The private overload takes the net as a parameter, so parallel workers can reuse it
            // with their own nets.
            if (image is null)
            {
                throw new ArgumentNullException(nameof(image));
            }

            lock (_detectionLock)
            {
                // The private overload returns an already materialised array, so all Net work
                // finishes before the lock is released.
                return DetectTextRegions(_detectionNet, image);
            }
        }

        /// <summary>
        /// Stretches the whole image to DetectionInputSize with no letterboxing, runs one forward,
        /// and maps normalised boxes back to the original image's pixels. It passes batch index 0
        /// of a batch of 1, since the blob holds a single image.
        /// </summary>
        private IEnumerable<DetectedRegion> DetectTextRegions(Net detectionNet, Mat image)
        {
            using var blob = CvDnn.BlobFromImage(image, 1.0 / 255.0, _cfg.DetectionInputSize, new Scalar(0, 0, 0), true, false);
            detectionNet.SetInput(blob);
            // ForwardNet retries layer by layer if the multi-output call returns nothing; the
            // message is a log template filled with the failing layer's name.
            var outs = ForwardNet(detectionNet, "Detection fallback forward failed for {name}");
            try
            {
                return ParseDetectedRegions(outs, 0, 1, image.Width, image.Height);
            }
            finally
            {
                // Output Mats hold native memory and are released after parsing, whether parsing
                // succeeds or throws.
                DisposeMats(outs);
            }
        }

        /// <summary>
        /// This public overload reads one crop with the shared recognition net under
        /// _recognitionLock. It returns the digits left to right, or an empty string when no box
        /// passes the threshold.
        /// </summary>
        public string RecognizeDigits(Mat croppedImage, string? context = null)
        {
            if (croppedImage is null)
            {
                throw new ArgumentNullException(nameof(croppedImage));
            }

            lock (_recognitionLock)
            {
                return RecognizeDigits(croppedImage, _recognitionNet, context);
            }
        }

        /// <summary>
        /// The null check repeats here because the parallel CPU path calls this overload directly
        /// with per-thread nets, bypassing the public overload.
        /// </summary>
        private string RecognizeDigits(Mat croppedImage, Net recognitionNet, string? context = null)
        {
            if (croppedImage is null)
            {
                throw new ArgumentNullException(nameof(croppedImage));
            }

            // Optional: persist cropped image for diagnostics
            if (_cfg.EnableCropSaving)
            {
                try
                {
                    // A relative path, so the folder is created under the process's current
                    // working directory.
                    var logsCrops = Path.Combine("logs", "crops");
                    Directory.CreateDirectory(logsCrops);
                    var uniqueKey = string.IsNullOrEmpty(context) ? "crop" : SanitizeFileName(context);
                    // The name combines the context, the UTC time to the millisecond and a
                    // hyphen-free GUID, so two saves of the same region in the same millisecond
                    // still get distinct files.
                    var fname = $"{uniqueKey}_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.jpg";
                    Cv2.ImWrite(Path.Combine(logsCrops, fname), croppedImage);
                }
                catch (Exception ex)
                {
                    // Saving is best effort: a failure is logged and recognition of the crop
                    // continues.
                    _logger?.LogError(ex, "Failed saving crop for diagnostics");
                }
            }

            // The crop is stretched to RecognitionInputSize whatever its aspect ratio; box
            // coordinates are later scaled by the crop's own size.
            using var blob = CvDnn.BlobFromImage(croppedImage, 1.0 / 255.0, _cfg.RecognitionInputSize, new Scalar(0, 0, 0), true, false);
            recognitionNet.SetInput(blob);
            var outs = ForwardNet(recognitionNet, "Recognition fallback forward failed for {name}");
            try
            {
                return ParseRecognizedDigits(outs, 0, 1, croppedImage.Width, croppedImage.Height);
            }
            finally
            {
                DisposeMats(outs);
            }
        }

        // Diagnostic: returns parsed ImageResult plus raw output info (name, rows, cols)
        public DiagnosticResult ProcessFileWithDiagnostics(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Image not found", filePath);
            }

            var detectionOutputs = Array.Empty<DetectionOutput>();

            using (var image = Cv2.ImRead(filePath, ImreadModes.Color))
            {
                // The shared detection net is used under its lock, as in DetectTextRegions.
                lock (_detectionLock)
                using (var blob = CvDnn.BlobFromImage(image, 1.0 / 255.0, _cfg.DetectionInputSize, new Scalar(0, 0, 0), true, false))
                {
                    // This diagnostic pass calls Forward directly instead of ForwardNet, so it can
                    // pair each output with its layer name.
                    _detectionNet.SetInput(blob);
                    var outNames = GetOutputLayerNames(_detectionNet);
                    var outs = new List<Mat>();
                    _detectionNet.Forward(outs, outNames);

                    // Fallback: some builds return no outputs from the multi-output Forward call
                    if (outs.Count == 0 && outNames != null)
                    {
                        // Each layer is forwarded alone; a failing layer is skipped silently, so
                        // detectionOutputs can list fewer entries than outNames.
                        foreach (var name in outNames)
                        {
                            try
                            {
                                outs.Add(_detectionNet.Forward(name));
                            }
                            catch
                            {
                                // ignore; will represent a failure later if empty
                            }
                        }
                    }

                    // Names are taken by index, falling back to "out0", "out1" and so on when
                    // there is no name at that index.
                    detectionOutputs = outs.Select((m, i) => new DetectionOutput(outNames != null && i < outNames.Length ? outNames[i] : $"out{i}", m.Rows, m.Cols)).ToArray();
                    // The output Mats are released inside the lock, before ProcessImage takes the
                    // same lock again.
                    DisposeMats(outs);
                }
                // Use existing detection and recognition logic (this re-runs detection)
                var result = ProcessImage(filePath);
                // ProcessImage reads the file again and reruns detection, so the shapes and the
                // parsed result come from two separate forward passes.
                return new DiagnosticResult(result, detectionOutputs);
            }
        }

        // Elaborazione singola immagine
        public ImageResult ProcessImage(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Image not found", filePath);
            }

            // Decoded as 3-channel BGR, which BlobFromImage's swapRB later turns into RGB.
            using var image = Cv2.ImRead(filePath, ImreadModes.Color);
            // ToArray is called once before the loop, so detection has finished before any
            // recognition lock is taken.
            var regions = DetectTextRegions(image).ToArray();
            var texts = new List<string>();

            foreach (var r in regions)
            {
                // Parsing clamps only the left and top edges, so a box can reach past the right or
                // bottom edge. For example, (600,10,80,40) in a 640-wide image becomes
                // (600,10,40,40).
                var box = ClampRect(r.BoundingBox, image.Width, image.Height);
                // Boxes lying entirely outside the image collapse to zero size and are skipped,
                // because OpenCV throws on an empty region of interest.
                if (box.Width <= 0 || box.Height <= 0)
                {
                    continue;
                }

                // The region-of-interest Mat shares the image's pixels instead of copying them,
                // and is released after each region.
                using var crop = new Mat(image, box);
                // The context for saved crops uses the unclamped detection box.
                var regionContext = $"{Path.GetFileName(filePath)}_{r.BoundingBox.X}_{r.BoundingBox.Y}_{r.BoundingBox.Width}x{r.BoundingBox.Height}";
                var recognized = RecognizeDigits(crop, regionContext);
                // Regions with no recognised digits add nothing, so the result never contains
                // empty entries between commas.
                if (!string.IsNullOrEmpty(recognized))
                {
                    texts.Add(recognized);
                }
            }

            // Texts are joined in the order NMS returned the regions, not left to right across the
            // image.
            return new ImageResult(Path.GetFileName(filePath), string.Join(",", texts), filePath);
        }

        // Batch sincrono per retrocompatibilità (non consigliato per UI reattiva)
        public IEnumerable<ImageResult> ProcessDirectory(string directoryPath, bool skipThumbnails = false)
        {
            // Blocks the calling thread until the whole top-level folder is done, with no progress
            // reports and no cancellation.
            return ProcessDirectoryAsync(directoryPath, skipThumbnails).GetAwaiter().GetResult();
        }

        public async Task<IEnumerable<ImageResult>> ProcessFilesAsync(
            IEnumerable<string> filePaths,
            bool skipThumbnails = false,
            int? maxDegreeOfParallelism = null,
            IProgress<ProcessingStats>? progress = null,
            IProgress<ImageResult>? resultProgress = null,
            CancellationToken cancellationToken = default)
        {
            if (filePaths is null)
            {
                throw new ArgumentNullException(nameof(filePaths));
            }

            // Blank paths are dropped and duplicates removed ignoring case; for example, "A.jpg"
            // and "a.jpg" count once, keeping the first.
            var files = filePaths
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Null, zero or a negative value all mean one slot per processor.
            var dop = maxDegreeOfParallelism.GetValueOrDefault();
            if (dop <= 0)
            {
                dop = Environment.ProcessorCount;
            }

            // GPU processing is more efficient with batched dnn blobs: detect/recognise multiple
            // images on one OpenCV GPU context instead of paying fixed GPU overhead per image.
            if (_cfg.UseGpu)
            {
                // The GPU path receives the same value as its target number of images in flight,
                // which ResolveGpuPipelineSettings splits into workers and batch size.
                return await ProcessFilesGpuBatchedAsync(files, skipThumbnails, dop, progress, resultProgress, cancellationToken).ConfigureAwait(false);
            }

            // A concurrent bag because parallel workers add results; the order is restored by
            // sorting on file name at the end.
            var results = new ConcurrentBag<ImageResult>();
            // Skipped "tn_" files are left out of the total, as on the GPU path, so progress
            // reaches it.
            var total = skipThumbnails
                ? files.Count(f => !Path.GetFileName(f).StartsWith("tn_", StringComparison.OrdinalIgnoreCase))
                : files.Length;
            // Updated only with Interlocked from the workers.
            var processed = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // The GPU branch has already returned above, so on this path UseGpu is false and both
            // retry stages below are on.
            var enableRecoveryFallbacks = !_cfg.UseGpu;

            // Each Task gets its own Net instances to avoid unsafe concurrent use of the same Net object.
            // Use a thread-local store of nets so each thread can safely reuse its own Net instance
            var netsBag = new System.Collections.Concurrent.ConcurrentBag<(Net detection, Net recognition)>();
            // The factory runs lazily the first time a thread reads Value, so one pair of nets is
            // loaded per distinct thread that handles a file. netsBag keeps every pair so all can
            // be disposed after the loop.
            var threadLocalNets = new ThreadLocal<(Net detection, Net recognition)>(() =>
            {
                var dNet = CvDnn.ReadNetFromDarknet(_cfg.DetectionCfg, _cfg.DetectionWeights);
                var rNet = CvDnn.ReadNetFromDarknet(_cfg.RecognitionCfg, _cfg.RecognitionWeights);
                ConfigureNetRuntime(dNet, _cfg.UseGpu);
                ConfigureNetRuntime(rNet, _cfg.UseGpu);
                netsBag.Add((dNet, rNet));
                return (dNet, rNet);
            });

            // Task.Run moves the blocking Parallel.ForEach off the caller's thread.
            await Task.Run(() =>
            {
                try
                {
                    // With the token set, ForEach stops starting new files on cancellation and
                    // throws OperationCanceledException, which the catch below absorbs.
                    Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = dop, CancellationToken = cancellationToken }, f =>
                    {
                        // This throw happens before the try/finally, so a cancelled file is
                        // neither counted nor given a result row.
                        cancellationToken.ThrowIfCancellationRequested();
                        var name = Path.GetFileName(f);
                        // Files whose names start with "tn_" return before the try, so they add no
                        // result row and no progress report; the total leaves them out.
                        if (skipThumbnails && name.StartsWith("tn_", StringComparison.OrdinalIgnoreCase))
                        {
                            // Returning before the try/finally means skipped files add no row and
                            // no progress; the total above leaves them out, so progress still
                            // reaches it.
                            return;
                        }

                        try
                        {
                            // Use thread-local nets
                            var nets = threadLocalNets.Value;
                            // Each worker decodes its own image; any later error for this file
                            // lands in the catch, which records an empty row.
                            using var image = Cv2.ImRead(f, ImreadModes.Color);
                            // Detection and recognition; use per-thread net instances
                            var regions = DetectTextRegions(nets.detection, image).ToArray();
                            var texts = new List<string>();
                            foreach (var r in regions)
                            {
                                var box = ClampRect(r.BoundingBox, image.Width, image.Height);
                                if (box.Width <= 0 || box.Height <= 0)
                                {
                                    continue;
                                }

                                using var crop = new Mat(image, box);
                                string regionContext = $"{name}_{r.BoundingBox.X}_{r.BoundingBox.Y}_{r.BoundingBox.Width}x{r.BoundingBox.Height}";
                                // This per-thread recognition net belongs to a single thread, so
                                // no lock is taken.
                                var txt = RecognizeDigits(crop, nets.recognition, regionContext);
                                // An empty reading makes the worker load a fresh recognition net
                                // from disk just for this crop and try again; a non-empty retry
                                // replaces the empty text.
                                if (enableRecoveryFallbacks && string.IsNullOrEmpty(txt))
                                {
                                    // Retry with a fresh recognition net (defensive)
                                    try
                                    {
                                        using var recognitionNet = CvDnn.ReadNetFromDarknet(_cfg.RecognitionCfg, _cfg.RecognitionWeights);
                                        ConfigureNetRuntime(recognitionNet, _cfg.UseGpu);
                                        var fallbackTxt = RecognizeDigits(crop, recognitionNet, regionContext);
                                        if (!string.IsNullOrEmpty(fallbackTxt))
                                        {
                                            txt = fallbackTxt;
                                        }
                                    }
                                    catch
                                    {
                                        // ignore and leave txt empty
                                    }
                                }

                                if (!string.IsNullOrEmpty(txt)) texts.Add(txt);
                            }

                            // Additional guarded retry: if nothing was recognized, run detection and recognition again on the shared nets
                            if (enableRecoveryFallbacks && texts.Count == 0)
                            {
                                // Second chance for the whole image: detection and recognition run
                                // again on the engine's shared nets under their locks. The earlier
                                // texts are replaced only if this retry finds something.
                                try
                                {
                                    // Use the main guarded nets to detect regions quickly (again)
                                    DetectedRegion[] retryRegions;
                                    // DetectTextRegions takes _detectionLock again inside; C#
                                    // locks are reentrant for the same thread, so this nested
                                    // acquisition does not deadlock.
                                    lock (_detectionLock)
                                    {
                                        retryRegions = DetectTextRegions(image).ToArray();
                                    }

                                    var retryTexts = new List<string>();
                                    foreach (var retryRegion in retryRegions)
                                    {
                                        var retryBox = ClampRect(retryRegion.BoundingBox, image.Width, image.Height);
                                        if (retryBox.Width <= 0 || retryBox.Height <= 0)
                                        {
                                            continue;
                                        }

                                        using var retryCrop = new Mat(image, retryBox);
                                        string retryRegionContext = $"{name}_{retryRegion.BoundingBox.X}_{retryRegion.BoundingBox.Y}_{retryRegion.BoundingBox.Width}x{retryRegion.BoundingBox.Height}";
                                        string retryText;
                                        // The public RecognizeDigits takes _recognitionLock again;
                                        // it is re-entered on the same thread, as with detection
                                        // above.
                                        lock (_recognitionLock)
                                        {
                                            retryText = RecognizeDigits(retryCrop, retryRegionContext);
                                        }
                                        if (!string.IsNullOrEmpty(retryText)) retryTexts.Add(retryText);
                                    }

                                    if (retryTexts.Count > 0)
                                    {
                                        texts = retryTexts;
                                    }
                                }
                                catch
                                {
                                    // guarded detection retry failed; ignore and keep empty
                                }
                            }
                            var result = new ImageResult(name, string.Join(",", texts), f);
                            // Only files with recognised text are logged at information level.
                            if (!string.IsNullOrEmpty(result.Text))
                            {
                                _logger?.LogInformation("[{file}] Result: {text}", result.FileName, result.Text);
                            }
                            results.Add(result);

                            // resultProgress is reported only for files that got through the try;
                            // failed files get an empty row in the catch but no report.
                            resultProgress?.Report(result);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(ex, "Error processing image {file}", name);
                            results.Add(new ImageResult(name, string.Empty, f));
                        }
                        finally
                        {
                            // The finally runs for successes and failures alike, so the count
                            // covers every file that was not skipped and not cancelled before its
                            // try.
                            var cur = Interlocked.Increment(ref processed);
                            if (progress != null)
                            {
                                // Math.Max(1, ...) avoids dividing by zero in the first
                                // millisecond; for example, 30 files after 1,500 ms reports 20
                                // files per second.
                                var elapsedMs = Math.Max(1, sw.ElapsedMilliseconds);
                                var throughput = cur * 1000.0 / elapsedMs;
                                progress.Report(new ProcessingStats(total, cur, throughput));
                            }
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation silently completes; partial results returned
                }
            }, cancellationToken).ConfigureAwait(false);

            // Dispose the nets collected from threadLocal
            while (netsBag.TryTake(out var nets))
            {
                // Each dispose is wrapped separately, so a failure on one net still lets the other
                // be released.
                try { nets.detection.Dispose(); } catch { }
                try { nets.recognition.Dispose(); } catch { }
            }

            threadLocalNets.Dispose();

            // Sorted by file name only, so same-named files from different folders keep both rows,
            // in no fixed order between them.
            return results.OrderBy(r => r.FileName).ToList();
        }

        /// <summary>
        /// Reads each chunk of files, runs one detection forward for the whole chunk, then
        /// recognition in crop batches. If a chunk throws for any reason, it is redone file by file
        /// through ProcessImage, so each file still gets one row.
        /// </summary>
        private async Task<IEnumerable<ImageResult>> ProcessFilesGpuBatchedAsync(
            string[] files,
            bool skipThumbnails,
            int targetInFlightImages,
            IProgress<ProcessingStats>? progress,
            IProgress<ImageResult>? resultProgress,
            CancellationToken cancellationToken)
        {
            // Keep output order independent from pipeline timing: UI expects one OCR row per input row.
            var filesToProcess = files
                .Where(f => !skipThumbnails || !Path.GetFileName(f).StartsWith("tn_", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            var results = new ConcurrentBag<ImageResult>();
            // Unlike the CPU path, skipped thumbnails are removed before counting, so total equals
            // the number of files handed to workers.
            var total = filesToProcess.Length;
            var processed = 0;
            var sw = Stopwatch.StartNew();
            var pipeline = ResolveGpuPipelineSettings(targetInFlightImages);
            // A recognition batch holds four image batches' worth of crops: never fewer than one
            // image batch and never more than 128. For example, an image batch of 6 gives 24 crops
            // and 16 gives 64.
            var recognitionBatchSize = Math.Clamp(pipeline.ImageBatchSize * 4, pipeline.ImageBatchSize, 128);
            // Chunk leaves the last group smaller; for example, 20 files with a batch size of 8
            // give chunks of 8, 8 and 4.
            var fileBatches = filesToProcess.Chunk(pipeline.ImageBatchSize).Select(chunk => chunk.ToArray()).ToArray();

            await Task.Run(() =>
            {
                // Isolate CUDA Nets per worker. OpenCvSharp Nets are not safe for concurrent Forward calls
                // across threads, and one net per CPU/GPU worker gives us safe multi-threaded image batches.
                var netsBag = new ConcurrentBag<(Net detection, Net recognition)>();
                // These nets are always configured for CUDA; the shared nets were already probed
                // in the constructor.
                var threadLocalNets = new ThreadLocal<(Net detection, Net recognition)>(() =>
                {
                    var dNet = CvDnn.ReadNetFromDarknet(_cfg.DetectionCfg, _cfg.DetectionWeights);
                    var rNet = CvDnn.ReadNetFromDarknet(_cfg.RecognitionCfg, _cfg.RecognitionWeights);
                    ConfigureNetRuntime(dNet, useGpu: true);
                    ConfigureNetRuntime(rNet, useGpu: true);
                    netsBag.Add((dNet, rNet));
                    return (dNet, rNet);
                });

                try
                {
                    // At most WorkerCount chunks run at once, each on a thread with its own nets.
                    Parallel.ForEach(fileBatches, new ParallelOptions
                    {
                        MaxDegreeOfParallelism = pipeline.WorkerCount,
                        CancellationToken = cancellationToken
                    }, batchFiles =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var nets = threadLocalNets.Value;
                        IReadOnlyList<ImageResult> batchResults;
                        try
                        {
                            // Cancellation thrown inside the batch is also caught below and sends
                            // the chunk to the one-by-one path, which then throws again at its
                            // first cancellation check.
                            batchResults = ProcessGpuImageBatch(batchFiles, nets.detection, nets.recognition, recognitionBatchSize, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            // The fallback goes through ProcessImage, which uses the engine's
                            // shared nets under their locks rather than this worker's nets, so
                            // fallbacks from several workers run one at a time.
                            _logger?.LogWarning(ex, "GPU batch OCR failed for {Count} image(s); retrying the batch one image at a time", batchFiles.Length);
                            // A CUDA dnn batch edge case should never discard the whole user-selected task.
                            batchResults = ProcessGpuImagesIndividually(batchFiles, cancellationToken);
                        }

                        // Results and progress are reported only after a whole chunk finishes, so
                        // the progress count moves in steps of up to the chunk size.
                        foreach (var result in batchResults)
                        {
                            results.Add(result);
                            resultProgress?.Report(result);
                            var cur = Interlocked.Increment(ref processed);
                            if (progress is not null)
                            {
                                var elapsedMs = Math.Max(1, sw.ElapsedMilliseconds);
                                progress.Report(new ProcessingStats(total, cur, cur * 1000.0 / elapsedMs));
                            }
                        }
                    });
                }
                finally
                {
                    // The finally releases every worker's nets even when cancellation or an error
                    // ends the loop. Unlike the CPU path, cancellation is not caught here, so it
                    // reaches the caller as an exception.
                    while (netsBag.TryTake(out var nets))
                    {
                        try { nets.detection.Dispose(); } catch { }
                        try { nets.recognition.Dispose(); } catch { }
                    }

                    threadLocalNets.Dispose();
                }
            }, cancellationToken).ConfigureAwait(false);

            return results.OrderBy(r => r.FileName).ToList();
        }

        // Split the requested in-flight image count into a number of workers and a per-worker image batch size.
        private static (int ImageBatchSize, int WorkerCount) ResolveGpuPipelineSettings(int targetInFlightImages)
        {
            // The target is clamped to 1..96. Up to 8 images use 1 worker, 9–16 use 2, more use 4,
            // and the batch size is ceil(target/workers) capped at 16. For example, 12 gives (6,
            // 2), 20 gives (5, 4) and 96 gives (16, 4), so at most 64 images are in flight.
            var targetImages = Math.Clamp(targetInFlightImages, 1, 96);

            var workerCount = targetImages switch
            {
                <= 8 => 1,
                <= 16 => 2,
                _ => 4
            };

            var imageBatchSize = Math.Clamp((int)Math.Ceiling(targetImages / (double)workerCount), 1, 16);
            return (imageBatchSize, workerCount);
        }

        /// <summary>
        /// Processes files one at a time in order; an exception becomes an empty row for that file,
        /// while cancellation stops the loop by throwing.
        /// </summary>
        private IReadOnlyList<ImageResult> ProcessGpuImagesIndividually(IReadOnlyList<string> files, CancellationToken cancellationToken)
        {
            var results = new List<ImageResult>(files.Count);
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    results.Add(ProcessImage(file));
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing image {file}", Path.GetFileName(file));
                    results.Add(new ImageResult(Path.GetFileName(file), string.Empty, file));
                }
            }

            return results;
        }

        /// <summary>
        /// Owns every Mat it creates, both the decoded images and the crop views. The finally
        /// disposes them all even when reading, detection, recognition or cancellation throws.
        /// </summary>
        private IReadOnlyList<ImageResult> ProcessGpuImageBatch(
            IReadOnlyList<string> files,
            Net detectionNet,
            Net recognitionNet,
            int recognitionBatchSize,
            CancellationToken cancellationToken)
        {
            var images = new List<ImageBatchItem>(files.Count);
            var crops = new List<CropBatchItem>();

            try
            {
                foreach (var file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // One unreadable file makes the whole chunk throw, which sends it to the
                    // one-by-one fallback where the other files still get their text.
                    var image = Cv2.ImRead(file, ImreadModes.Color);
                    if (image.Empty())
                    {
                        image.Dispose();
                        throw new InvalidOperationException("OpenCV could not read image: " + file);
                    }

                    images.Add(new ImageBatchItem(file, Path.GetFileName(file), image));
                }

                // Step 1: one GPU batch for all images → all detection regions
                var allRegions = DetectTextRegionsBatch(detectionNet, images.Select(i => i.Image).ToArray());

                // Step 2: crop each image (CPU) and queue them for recognition
                var textsByImage = Enumerable.Range(0, images.Count).Select(_ => new List<string>()).ToArray();
                // textsByImage holds one list per image, indexed like images, so crops from all
                // images can share recognition batches and be routed back by ImageIndex.
                for (var imageIndex = 0; imageIndex < images.Count; imageIndex++)
                {
                    foreach (var region in allRegions[imageIndex])
                    {
                        var clampedRect = ClampRect(region.BoundingBox, images[imageIndex].Image.Width, images[imageIndex].Image.Height);
                        if (clampedRect.Width <= 0 || clampedRect.Height <= 0)
                        {
                            continue;
                        }

                        // The crop is a view into the image's pixels, so the images must stay
                        // alive until recognition ends; the finally disposes crops before images.
                        var crop = new Mat(images[imageIndex].Image, clampedRect);
                        // Unlike the single-image paths, this context uses the clamped rectangle.
                        var regionContext = $"{images[imageIndex].FileName}_{clampedRect.X}_{clampedRect.Y}_{clampedRect.Width}x{clampedRect.Height}";
                        crops.Add(new CropBatchItem(imageIndex, crop, clampedRect, regionContext));
                    }
                }

                // Step 3: GPU batches of crops across all images → recognition
                for (var offset = 0; offset < crops.Count; offset += recognitionBatchSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // For example, 70 crops with a batch size of 32 give offsets 0, 32 and 64,
                    // with batches of 32, 32 and 6.
                    var cropChunk = crops.Skip(offset).Take(recognitionBatchSize).ToArray();
                    var texts = RecognizeDigitsBatch(recognitionNet, cropChunk);
                    for (var i = 0; i < cropChunk.Length; i++)
                    {
                        // texts[i] lines up with cropChunk[i] because RecognizeDigitsBatch keeps
                        // the crop order.
                        if (!string.IsNullOrEmpty(texts[i]))
                        {
                            textsByImage[cropChunk[i].ImageIndex].Add(texts[i]);
                        }
                    }
                }

                // Rows follow the chunk's file order; an image with no text gets an empty Text.
                return images.Select((image, index) => new ImageResult(
                        image.FileName,
                        string.Join(",", textsByImage[index]),
                        image.FilePath))
                    .ToList();
            }
            finally
            {
                foreach (var crop in crops)
                {
                    crop.Crop.Dispose();
                }

                foreach (var image in images)
                {
                    image.Image.Dispose();
                }
            }
        }

        private IReadOnlyList<DetectedRegion[]> DetectTextRegionsBatch(Net detectionNet, IReadOnlyList<Mat> images)
        {
            // Every image is stretched to the same input size in one 4-D blob; each image's boxes
            // are scaled back with its own width and height.
            using var blob = CvDnn.BlobFromImages(images, 1.0 / 255.0, _cfg.DetectionInputSize, new Scalar(0, 0, 0), true, false);
            detectionNet.SetInput(blob);
            var outs = ForwardNet(detectionNet, "Detection batch fallback forward failed for {name}");
            try
            {
                // batchIndex and images.Count tell the parsers which slice of each output belongs
                // to this image.
                return images.Select((image, batchIndex) => ParseDetectedRegions(outs, batchIndex, images.Count, image.Width, image.Height)).ToArray();
            }
            finally
            {
                DisposeMats(outs);
            }
        }

        private string[] RecognizeDigitsBatch(Net recognitionNet, IReadOnlyList<CropBatchItem> crops)
        {
            // An empty list returns at once, so no empty blob is built.
            if (crops.Count == 0)
            {
                return Array.Empty<string>();
            }

            // Every crop of the batch is written before the forward pass; save failures are logged
            // inside and do not stop recognition.
            if (_cfg.EnableCropSaving)
            {
                SaveDiagnosticCrops(crops);
            }

            using var blob = CvDnn.BlobFromImages(crops.Select(c => c.Crop), 1.0 / 255.0, _cfg.RecognitionInputSize, new Scalar(0, 0, 0), true, false);
            recognitionNet.SetInput(blob);
            var outs = ForwardNet(recognitionNet, "Recognition batch fallback forward failed for {name}");
            try
            {
                // The result array keeps the crops' order, one string per crop, which may be
                // empty.
                return crops.Select((crop, batchIndex) => ParseRecognizedDigits(outs, batchIndex, crops.Count, crop.Crop.Width, crop.Crop.Height)).ToArray();
            }
            finally
            {
                DisposeMats(outs);
            }
        }

        /// <summary>
        /// Runs a forward for all output layers at once. If that throws, any outputs already filled
        /// are released and the exception propagates. If it returns nothing, each layer is
        /// forwarded alone and failing layers are logged and skipped. The result can be an empty
        /// array, which the parsers turn into no regions or an empty string.
        /// </summary>
        private Mat[] ForwardNet(Net net, string fallbackFailureMessage)
        {
            var outNames = GetOutputLayerNames(net);
            var outs = new List<Mat>();

            try
            {
                net.Forward(outs, outNames);
            }
            catch
            {
                DisposeMats(outs);
                throw;
            }

            var result = outs.ToArray();
            if (result.Length == 0 && outNames is not null)
            {
                var fallbackOuts = new List<Mat>();
                foreach (var name in outNames)
                {
                    try
                    {
                        fallbackOuts.Add(net.Forward(name));
                    }
                    catch (Exception ex)
                    {
                        // The message is a log template with one {name} placeholder, filled with
                        // the layer name.
                        _logger?.LogError(ex, fallbackFailureMessage, name);
                    }
                }

                if (fallbackOuts.Count > 0)
                {
                    result = fallbackOuts.ToArray();
                }
            }

            return result;
        }

        /// <summary>
        /// Each output row is read as [cx, cy, w, h, objectness, class scores...], with the first
        /// four treated as fractions of the image size. A row's score is objectness times its best
        /// class score; rows at or below ConfidenceThreshold are dropped and the rest go through
        /// NMS. For example, objectness 0.9 with class scores 0.2 and 0.7 gives 0.63 for class 1,
        /// kept at a threshold of 0.5.
        /// </summary>
        private DetectedRegion[] ParseDetectedRegions(Mat[] outs, int batchIndex, int batchCount, int imageWidth, int imageHeight)
        {
            var boxes = new List<Rect>();
            var confidences = new List<float>();
            var classIds = new List<int>();
            var centerXList = new List<double>();

            foreach (var output in outs)
            {
                var rows = GetYoloRows(output, batchCount);
                var cols = GetYoloCols(output);
                for (var i = 0; i < rows; i++)
                {
                    var cx = GetYoloValue(output, batchIndex, batchCount, i, 0) * imageWidth;
                    var cy = GetYoloValue(output, batchIndex, batchCount, i, 1) * imageHeight;
                    var w = GetYoloValue(output, batchIndex, batchCount, i, 2) * imageWidth;
                    var h = GetYoloValue(output, batchIndex, batchCount, i, 3) * imageHeight;
                    var objectness = GetYoloValue(output, batchIndex, batchCount, i, 4);
                    // best starts at 0, so a row with no positive class score keeps bestClass -1.
                    float best = 0f;
                    var bestClass = -1;
                    for (var c = 5; c < cols; c++)
                    {
                        var score = objectness * GetYoloValue(output, batchIndex, batchCount, i, c);
                        if (score > best)
                        {
                            best = score;
                            bestClass = c - 5;
                        }
                    }

                    if (best <= _cfg.ConfidenceThreshold)
                    {
                        continue;
                    }

                    // Only left and top are clamped at 0; width and height stay as predicted. For
                    // example, cx 10 and w 40 give left 0 and width 40, reaching 10 pixels further
                    // right than the prediction.
                    var left = (int)Math.Max(0, Math.Round(cx - w / 2));
                    var top = (int)Math.Max(0, Math.Round(cy - h / 2));
                    boxes.Add(new Rect(left, top, (int)Math.Round(w), (int)Math.Round(h)));
                    confidences.Add(best);
                    classIds.Add(bestClass);
                    centerXList.Add(cx);
                }
            }

            if (boxes.Count == 0)
            {
                return Array.Empty<DetectedRegion>();
            }

            // NMS applies ConfidenceThreshold again as its score threshold and drops any box whose
            // overlap (intersection over union) with a higher-scored kept box exceeds
            // NmsThreshold.
            CvDnn.NMSBoxes(boxes, confidences, (float)_cfg.ConfidenceThreshold, (float)_cfg.NmsThreshold, out var indices);
            return indices.Select(index =>
            {
                var box = boxes[index];
                // The reported centre X is recomputed from the rounded integer box.
                return new DetectedRegion(box, confidences[index], classIds[index], box.X + box.Width / 2d);
            }).ToArray();
        }

        /// <summary>
        /// Uses the same decoding and NMS as ParseDetectedRegions on one crop, then sorts the kept
        /// boxes by centre X and maps each class id through NumberClasses, so the text reads left
        /// to right. For example, class 3 at x=40 and class 1 at x=12, mapped to "3" and "1", give
        /// "13".
        /// </summary>
        private string ParseRecognizedDigits(Mat[] outs, int batchIndex, int batchCount, int cropWidth, int cropHeight)
        {
            var boxes = new List<Rect>();
            var confidences = new List<float>();
            var classIds = new List<int>();
            var centerXList = new List<double>();

            foreach (var output in outs)
            {
                var rows = GetYoloRows(output, batchCount);
                var cols = GetYoloCols(output);
                for (var i = 0; i < rows; i++)
                {
                    var cx = GetYoloValue(output, batchIndex, batchCount, i, 0) * cropWidth;
                    var cy = GetYoloValue(output, batchIndex, batchCount, i, 1) * cropHeight;
                    var w = GetYoloValue(output, batchIndex, batchCount, i, 2) * cropWidth;
                    var h = GetYoloValue(output, batchIndex, batchCount, i, 3) * cropHeight;
                    var objectness = GetYoloValue(output, batchIndex, batchCount, i, 4);
                    float best = 0f;
                    var bestClass = -1;
                    for (var c = 5; c < cols; c++)
                    {
                        var score = objectness * GetYoloValue(output, batchIndex, batchCount, i, c);
                        if (score > best)
                        {
                            best = score;
                            bestClass = c - 5;
                        }
                    }

                    if (best <= _cfg.ConfidenceThreshold)
                    {
                        continue;
                    }

                    var left = (int)Math.Max(0, Math.Round(cx - w / 2));
                    var top = (int)Math.Max(0, Math.Round(cy - h / 2));
                    boxes.Add(new Rect(left, top, (int)Math.Round(w), (int)Math.Round(h)));
                    confidences.Add(best);
                    classIds.Add(bestClass);
                    centerXList.Add(cx);
                }
            }

            if (classIds.Count == 0)
            {
                return string.Empty;
            }

            CvDnn.NMSBoxes(boxes, confidences, (float)_cfg.ConfidenceThreshold, (float)_cfg.NmsThreshold, out var indices);
            // Class ids outside NumberClasses, including -1, are dropped after sorting and add
            // nothing to the text.
            return string.Concat(indices.Select(index => new
                {
                    CenterX = centerXList[index],
                    ClassId = classIds[index]
                })
                .OrderBy(x => x.CenterX)
                .Where(x => x.ClassId >= 0 && x.ClassId < _cfg.NumberClasses.Length)
                .Select(x => _cfg.NumberClasses[x.ClassId]));
        }

        /// <summary>
        /// Rows per image for one output. A 3-D output [batch, rows, cols] gives dimension 1. A 2-D
        /// output whose row count divides by the batch count is treated as images stacked in order;
        /// otherwise all rows are read for every batch index. For example, 1,014 rows with a batch
        /// of 2 give 507 rows per image.
        /// </summary>
        private static int GetYoloRows(Mat output, int batchCount)
        {
            if (output.Dims >= 3)
            {
                return output.Size(1);
            }

            if (batchCount > 1 && output.Rows % batchCount == 0)
            {
                return output.Rows / batchCount;
            }

            return output.Rows;
        }

        private static int GetYoloCols(Mat output)
        {
            return output.Dims >= 3 ? output.Size(2) : output.Cols;
        }

        /// <summary>
        /// Must match GetYoloRows case for case. In the stacked 2-D layout, image b's row r sits at
        /// b*rowsPerImage + r; for example, batch 2 with 1,014 rows puts image 1's row 5 at row
        /// 512.
        /// </summary>
        private static float GetYoloValue(Mat output, int batchIndex, int batchCount, int row, int col)
        {
            if (output.Dims >= 3)
            {
                return output.At<float>(batchIndex, row, col);
            }

            if (batchCount > 1 && output.Rows % batchCount == 0)
            {
                var rowsPerImage = output.Rows / batchCount;
                return output.At<float>(batchIndex * rowsPerImage + row, col);
            }

            return output.At<float>(row, col);
        }

        /// <summary>
        /// Converts the rectangle to edges, clamps each edge into the image and rebuilds it,
        /// turning negative sizes into 0. For example, (-20, 10, 50, 30) in a 640×480 image becomes
        /// (0, 10, 30, 30).
        /// </summary>
        private static Rect ClampRect(Rect rect, int imageWidth, int imageHeight)
        {
            var left = Math.Clamp(rect.X, 0, imageWidth);
            var top = Math.Clamp(rect.Y, 0, imageHeight);
            var right = Math.Clamp(rect.X + rect.Width, 0, imageWidth);
            var bottom = Math.Clamp(rect.Y + rect.Height, 0, imageHeight);
            return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        /// <summary>
        /// Each crop is written to its own file; the first failure stops the remaining saves of
        /// this call and is logged.
        /// </summary>
        private void SaveDiagnosticCrops(IEnumerable<CropBatchItem> crops)
        {
            try
            {
                var logsCrops = Path.Combine("logs", "crops");
                Directory.CreateDirectory(logsCrops);
                foreach (var crop in crops)
                {
                    // The context is sanitised because it contains the source file name.
                    var fname = $"{SanitizeFileName(crop.Context)}_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.jpg";
                    Cv2.ImWrite(Path.Combine(logsCrops, fname), crop.Crop);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed saving batched crops for diagnostics");
            }
        }

        /// <summary>
        /// Callers pass output lists right after a forward pass, and every Mat in them is released.
        /// </summary>
        private static void DisposeMats(IEnumerable<Mat> mats)
        {
            foreach (var mat in mats)
            {
                mat.Dispose();
            }
        }

        /// <summary>
        /// A decoded image kept with its path and name, so results can be built in chunk order and
        /// disposed together.
        /// </summary>
        private sealed record ImageBatchItem(string FilePath, string FileName, Mat Image);

        /// <summary>
        /// ImageIndex routes the recognised text back to its image; Crop is a view into that
        /// image's pixels, and BoundingBox is the clamped rectangle it was cut from.
        /// </summary>
        private sealed record CropBatchItem(int ImageIndex, Mat Crop, Rect BoundingBox, string Context);

        /// <summary>
        /// Lists the .jpg and .jpeg files in the folder, and in subfolders when recursive is set,
        /// then hands them to ProcessFilesAsync; other image formats are ignored.
        /// </summary>
        public async Task<IEnumerable<ImageResult>> ProcessDirectoryAsync(
            string directoryPath,
            bool skipThumbnails = false,
            bool recursive = false,
            IProgress<ProcessingStats>? progress = null,
            IProgress<ImageResult>? resultProgress = null,
            CancellationToken cancellationToken = default)
        {
            if (!Directory.Exists(directoryPath))
            {
                throw new DirectoryNotFoundException(directoryPath);
            }

            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // "*.*" lists every file and the extension test is done in LINQ ignoring case, so
            // "IMG.JPG" is included.
            var files = Directory.EnumerateFiles(directoryPath, "*.*", option)
                .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // maxDegreeOfParallelism is not passed, so it stays null and ProcessFilesAsync uses
            // one slot per processor.
            return await ProcessFilesAsync(files, skipThumbnails, progress: progress, resultProgress: resultProgress, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
    }
}
