/*
 * Finds image files under a root folder and runs number OCR on each, using one engine over the
 * whole list when UseGpu is set and otherwise several worker tasks, each with its own engine, fed
 * through a bounded channel. Every result goes into an unbounded channel drained by a single
 * reporter task. That task collects results, calls onResult and onProgress, and throttles progress
 * logging. After the channels are completed and the reporter is awaited, the run throws if every
 * file failed. Otherwise it logs and returns a summary, and writes a CSV first when a path is
 * given.
 */
using ObraBex.Core;
using ImageCatalog_2.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;

namespace ImageCatalog_2.Services;

public class AiExtractionService : IAiExtractionService
{
    private readonly ILogger<AiExtractionService> _logger;

    public AiExtractionService(ILogger<AiExtractionService> logger)
    {
        _logger = logger;
    }

    public async Task<AiExtractionRunSummary> RunAsync(
        AiExtractionRequest request,
        CancellationToken token,
        Func<AiResultItem, Task> onResult,
        Func<AiExtractionProgressUpdate, Task> onProgress)
    {
        var option = request.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        // Extensions are matched case-insensitively, and names starting with "tn_" in any case are
        // dropped unless IncludeThumbnails is set, so "TN_a.JPG" is skipped by default; ToList
        // fixes the total before any work starts.
        var imageFiles = Directory.EnumerateFiles(request.SearchRoot, "*.*", option)
            .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
            .Where(f => request.IncludeThumbnails || !Path.GetFileName(f).StartsWith("tn_", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var extractedResults = new List<AiResultItem>();
        // Runs before the empty check, so a missing or blank models folder throws even when there
        // are no images.
        var modelConfiguration = BuildModelConfiguration(request.ModelsFolderPath, request.UseGpu);
        var workloadLevel = NormalizeWorkloadLevel(request.WorkloadLevel);
        // For example, workload 7 clamps to 5, giving 32 on the GPU path or min(5, logical CPUs)
        // on the worker path.
        var workerCount = ResolveWorkerCount(request.UseGpu, workloadLevel);
        var total = imageFiles.Count;

        // With no images, progress is reported once at 100% and no channels or engines are
        // created.
        if (total == 0)
        {
            var emptySummary = new AiExtractionRunSummary(
                TotalFiles: 0,
                ProcessedFiles: 0,
                FailedFiles: 0,
                AverageImagesPerSecond: 0,
                WorkloadLevel: workloadLevel,
                WorkerCount: workerCount,
                UseGpu: request.UseGpu);

            await onProgress(new AiExtractionProgressUpdate(
                TotalFiles: 0,
                ProcessedFiles: 0,
                PercentComplete: 100,
                AverageImagesPerSecond: 0,
                WorkloadLevel: workloadLevel,
                WorkerCount: workerCount,
                UseGpu: request.UseGpu)).ConfigureAwait(false);
            return emptySummary;
        }

        // processed is only incremented by the reporter, through Interlocked; failed and
        // firstFailure are only changed under failureLock.
        var processed = 0;
        var failed = 0;
        var failureLock = new object();
        Exception? firstFailure = null;
        // Started after file enumeration, so the rates leave out the directory scan.
        var stopwatch = Stopwatch.StartNew();
        var logLock = new object();
        var lastLoggedElapsed = TimeSpan.Zero;

        // Many writers and one reader, the reporter; being unbounded, the synchronous TryWrite in
        // the GPU callback is not refused for lack of room.
        var resultChannel = Channel.CreateUnbounded<AiResultItem>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        // Capacity is twice the worker count, for example 8 slots for 4 workers, and Wait mode
        // makes the producer stall when workers fall behind.
        var fileChannel = Channel.CreateBounded<string>(new BoundedChannelOptions(Math.Max(workerCount * 2, 1))
        {
            SingleReader = false,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait
        });

        // Being the only reader, this loop calls onResult and onProgress one at a time and is the
        // only code that touches extractedResults while work runs.
        var reporterTask = Task.Run(async () =>
        {
            await foreach (var result in resultChannel.Reader.ReadAllAsync(token).ConfigureAwait(false))
            {
                extractedResults.Add(result);
                await onResult(result).ConfigureAwait(false);

                // Failed files arrive with empty text and are counted too, so the percentage still
                // reaches 100; for example, 3 of 12 gives 25%.
                var done = Interlocked.Increment(ref processed);
                var averageImagesPerSecond = CalculateAverageImagesPerSecond(done, stopwatch.Elapsed);
                var percent = done * 100d / total;
                await onProgress(new AiExtractionProgressUpdate(
                    total,
                    done,
                    percent,
                    averageImagesPerSecond,
                    workloadLevel,
                    workerCount,
                    request.UseGpu)).ConfigureAwait(false);

                // Logs on the last item, or when at least 2 seconds have passed since the last
                // log.
                var shouldLog = false;
                lock (logLock)
                {
                    if (done == total || stopwatch.Elapsed - lastLoggedElapsed >= TimeSpan.FromSeconds(2))
                    {
                        lastLoggedElapsed = stopwatch.Elapsed;
                        shouldLog = true;
                    }
                }

                if (shouldLog)
                {
                    _logger.LogInformation(
                        "Number AI progress: {Processed}/{Total} ({Percent:F1}%), {ImagesPerSecond:F2} img/s avg, workload {WorkloadLevel} ({WorkerCount} {ExecutionUnit})",
                        done,
                        total,
                        percent,
                        averageImagesPerSecond,
                        workloadLevel,
                        workerCount,
                        request.UseGpu ? "batch" : "workers");
                }
            }
        }, token);

        try
        {
            if (request.UseGpu)
            {
                using var engine = new NumberRecognitionEngine(modelConfiguration, _logger);
                // Report runs the handler inline on the calling thread, so each result goes
                // straight into the channel.
                var progress = new SynchronousProgress<ImageResult>(result =>
                {
                    resultChannel.Writer.TryWrite(new AiResultItem
                    {
                        Path = result.FilePath,
                        Text = result.Text
                    });
                });

                await engine.ProcessFilesAsync(imageFiles, false, workerCount, null, progress, token).ConfigureAwait(false);
            }
            else
            {
                var workerTasks = Enumerable.Range(0, workerCount)
                    .Select(_ => Task.Run(async () =>
                    {
                        using var engine = new NumberRecognitionEngine(modelConfiguration, _logger);

                        await foreach (var file in fileChannel.Reader.ReadAllAsync(token).ConfigureAwait(false))
                        {
                            // On an exception the file is still written with empty text, so
                            // progress advances and the CSV later skips that row.
                            var text = string.Empty;
                            try
                            {
                                text = engine.ProcessImage(file).Text;
                            }
                            catch (Exception ex)
                            {
                                // The first exception is kept for the error thrown when every file
                                // fails.
                                lock (failureLock)
                                {
                                    failed++;
                                    firstFailure ??= ex;
                                }

                                _logger.LogWarning(ex, "Error processing AI OCR for {File}", file);
                            }

                            await resultChannel.Writer.WriteAsync(new AiResultItem
                            {
                                Path = file,
                                Text = text
                            }, token).ConfigureAwait(false);
                        }
                    }, token))
                    .ToArray();

                // Once every worker has failed, e.g. none could load its engine, fileChannel is
                // closed with the error, so a producer waiting for room stops instead of hanging.
                _ = Task.WhenAll(workerTasks).ContinueWith(t => fileChannel.Writer.TryComplete(t.Exception?.InnerException), TaskContinuationOptions.OnlyOnFaulted);

                // Single producer; WriteAsync waits while the bounded channel is full and stops on
                // cancellation.
                foreach (var file in imageFiles)
                {
                    await fileChannel.Writer.WriteAsync(file, token).ConfigureAwait(false);
                }

                // Completing the writer lets each worker's ReadAllAsync end once the queue is
                // drained.
                fileChannel.Writer.TryComplete();
                // An exception escaping any worker, such as an engine that fails to load, is
                // rethrown here.
                await Task.WhenAll(workerTasks).ConfigureAwait(false);
            }
        }
        finally
        {
            // Both channels are completed even on error or cancellation so the reporter loop can
            // end, and awaiting it ensures processed and extractedResults are final before they
            // are read.
            fileChannel.Writer.TryComplete();
            resultChannel.Writer.TryComplete();
            await reporterTask.ConfigureAwait(false);
        }

        // Only a total failure throws; partial failures are just counted in the summary.
        if (imageFiles.Count > 0 && failed == imageFiles.Count)
        {
            throw new InvalidOperationException(
                $"AI OCR failed for all {imageFiles.Count} image(s). See previous log entries for details.",
                firstFailure);
        }

        var summary = new AiExtractionRunSummary(
            TotalFiles: total,
            ProcessedFiles: processed,
            FailedFiles: failed,
            AverageImagesPerSecond: CalculateAverageImagesPerSecond(processed, stopwatch.Elapsed),
            WorkloadLevel: workloadLevel,
            WorkerCount: workerCount,
            UseGpu: request.UseGpu);

        _logger.LogInformation(
            "Number AI completed: {Processed}/{Total} processed, {Failed} failures, {ImagesPerSecond:F2} img/s avg, workload {WorkloadLevel} ({WorkerCount} {ExecutionUnit})",
            summary.ProcessedFiles,
            summary.TotalFiles,
            summary.FailedFiles,
            summary.AverageImagesPerSecond,
            summary.WorkloadLevel,
            summary.WorkerCount,
            request.UseGpu ? "batch" : "workers");

        // A CSV write error is logged and does not stop the summary from being returned.
        if (!string.IsNullOrWhiteSpace(request.CsvOutputPath))
        {
            try
            {
                WriteCsvOutput(request.CsvOutputPath, extractedResults);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to write CSV to {CsvOutputPath}", request.CsvOutputPath);
            }
        }

        return summary;
    }

    /// <summary>
    /// Creates the parent folder if needed and overwrites the file with UTF-8 without a byte order
    /// mark. It writes a header and then one row per item with non-blank text, holding the file
    /// name without its folder and the text.
    /// </summary>
    internal static void WriteCsvOutput(string csvOutputPath, IEnumerable<AiResultItem> extractedResults)
    {
        var outputDirectory = Path.GetDirectoryName(csvOutputPath) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(outputDirectory) && !Directory.Exists(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        using var stream = new StreamWriter(csvOutputPath, false, new System.Text.UTF8Encoding(false));
        // Every line, including the header, ends with a lone carriage return.
        stream.NewLine = "\r";
        stream.WriteLine("filename,text");

        foreach (var item in extractedResults)
        {
            var outputText = item.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(outputText))
            {
                continue;
            }

            // Only the name is kept, so files with the same name in different folders give
            // identical first columns.
            var fileName = Path.GetFileName(item.Path ?? string.Empty);
            stream.Write(fileName);
            stream.Write(',');
            stream.WriteLine(FormatLegacyTextField(outputText));
        }
    }

    /// <summary>
    /// Text is quoted only when it contains a comma, with inner quotes doubled: a,"b becomes
    /// "a,""b". Text with quotes or line breaks but no comma is written unchanged.
    /// </summary>
    private static string FormatLegacyTextField(string text)
    {
        if (!text.Contains(',', StringComparison.Ordinal))
        {
            return text;
        }

        return $"\"{text.Replace("\"", "\"\"")}\"";
    }

    /// <summary>
    /// Zero elapsed time returns 0 instead of dividing; 50 images in 10 seconds gives 5.
    /// </summary>
    private static double CalculateAverageImagesPerSecond(int processed, TimeSpan elapsed)
    {
        if (elapsed.TotalSeconds <= 0)
        {
            return 0;
        }

        return processed / elapsed.TotalSeconds;
    }

    /// <summary>
    /// Keeps the level in 1 to 5, so 0 becomes 1 and 9 becomes 5.
    /// </summary>
    private static int NormalizeWorkloadLevel(int workloadLevel)
    {
        return Math.Clamp(workloadLevel, 1, 5);
    }

    /// <summary>
    /// GPU counts, from 4 to 32, are not limited by cores. CPU counts equal the level but are
    /// capped at the logical processor count, so level 4 on a 2-core machine gives 2.
    /// </summary>
    private static int ResolveWorkerCount(bool useGpu, int workloadLevel)
    {
        var level = NormalizeWorkloadLevel(workloadLevel);
        var logicalCpu = Math.Max(1, Environment.ProcessorCount);

        var desiredWorkers = useGpu
            ? level switch
            {
                1 => 4,
                2 => 8,
                3 => 16,
                4 => 24,
                _ => 32
            }
            : level switch
            {
                1 => 1,
                2 => 2,
                3 => 3,
                4 => 4,
                _ => 5
            };

        return useGpu ? desiredWorkers : Math.Min(desiredWorkers, logicalCpu);
    }

    /// <summary>
    /// Strips whitespace and surrounding double quotes, then resolves the path against the current
    /// directory. Only the folder's existence is checked, not the four fixed model file names
    /// inside it.
    /// </summary>
    private static ModelConfiguration BuildModelConfiguration(string modelsFolderPath, bool useGpu)
    {
        if (string.IsNullOrWhiteSpace(modelsFolderPath))
        {
            throw new InvalidOperationException("AI models folder is not configured.");
        }

        var normalizedFolder = Path.GetFullPath(modelsFolderPath.Trim().Trim('"'));
        if (!Directory.Exists(normalizedFolder))
        {
            throw new DirectoryNotFoundException($"AI models folder not found: {normalizedFolder}");
        }

        return new ModelConfiguration
        {
            DetectionCfg = Path.Combine(normalizedFolder, "detection.cfg"),
            DetectionWeights = Path.Combine(normalizedFolder, "detection.weights"),
            RecognitionCfg = Path.Combine(normalizedFolder, "recognition.cfg"),
            RecognitionWeights = Path.Combine(normalizedFolder, "recognition.weights"),
            UseGpu = useGpu
        };
    }

    /// <summary>
    /// Calls the handler directly on the reporting thread, with no synchronization context and no
    /// queued posting.
    /// </summary>
    private sealed class SynchronousProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;

        public SynchronousProgress(Action<T> handler)
        {
            _handler = handler;
        }

        public void Report(T value)
        {
            _handler(value);
        }
    }
}
