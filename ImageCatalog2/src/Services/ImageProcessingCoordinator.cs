/*
 * Runs the parallel catalog creation in ImageCreationService while measuring throughput. Each
 * per-image event bumps a shared counter and forwards an ImageProcessedUpdate, while a one-second
 * timer samples that counter and reports rolling and overall speed through onSpeedUpdated. The
 * timer is disposed in finally whether the run completes, fails or is cancelled.
 */
using System.Collections.Concurrent;
using DalveRio;
using Microsoft.Extensions.Logging;

namespace ImageCatalog_2.Services;

public class ImageProcessingCoordinator : IImageProcessingCoordinator
{
	private readonly ImageCreationService _imageCreationService;
	private readonly ILogger<ImageProcessingCoordinator> _logger;

	public ImageProcessingCoordinator(ImageCreationService imageCreationService, ILogger<ImageProcessingCoordinator> logger)
	{
		_imageCreationService = imageCreationService;
		_logger = logger;
	}

	public async Task<ImageProcessingRunResult> RunAsync(
		ImageProcessingRunRequest request,
		CancellationToken token,
		Action<ImageProcessedUpdate> onImageProcessed,
		Action<string> onSpeedUpdated)
	{
		var erroriCaricamento = new ConcurrentBag<string>();
		// Keeps the last five per-second counts, so the rolling rate spans about five seconds.
		var recentDiffs = new Queue<int>();
		var currentAmount = 0;
		var previousAmount = 0;
		// Incremented with Interlocked by the image handler and read with Volatile.Read by the
		// timer and the final summary.
		var processedAtomic = 0;
		var speedWatch = System.Diagnostics.Stopwatch.StartNew();

		// First tick after one second, then every second, on a thread-pool thread.
		var speedDisplayTimer = new Timer(_ =>
		{
			try
			{
				previousAmount = currentAmount;
				currentAmount = Volatile.Read(ref processedAtomic);
				// Example: 120 at the last tick and 150 now gives 30 images in that second.
				var recentDiff = currentAmount - previousAmount;
				if (recentDiff < 0) recentDiff = 0;

				lock (recentDiffs)
				{
					recentDiffs.Enqueue(recentDiff);
					if (recentDiffs.Count > 5) recentDiffs.Dequeue();
				}
				double recentAverageFps;
				lock (recentDiffs)
				{
					recentAverageFps = recentDiffs.Count == 0 ? 0d : recentDiffs.Average();
				}

				double averageFps = 0d;
				// Skipped before one second so a tiny denominator gives no spike; 300 images in 10
				// s gives 30.00.
				if (speedWatch.Elapsed.TotalSeconds >= 1)
				{
					var elapsedSeconds = speedWatch.Elapsed.TotalSeconds;
					var totalProcessed = Volatile.Read(ref processedAtomic);
					averageFps = elapsedSeconds > 0 ? totalProcessed / elapsedSeconds : 0d;
				}

				// Per-minute figure comes from the rolling average: 30 f/s becomes 1800 f/m.
				var instantFpm = recentAverageFps * 60.0;
				var elapsed = speedWatch.Elapsed;
				// TotalHours keeps counting past 24 hours; 3725 s formats as 1h 2m 5s.
				var elapsedHours = (int)elapsed.TotalHours;
				var elapsedMinutes = elapsed.Minutes;
				var elapsedSecondsPart = elapsed.Seconds;
				var elapsedString = $"{elapsedHours}h {elapsedMinutes}m {elapsedSecondsPart}s";

				var speedText = $"{recentAverageFps:0.00} f/s (media: {averageFps:0.00} f/s) - {elapsedString}{Environment.NewLine}media: {instantFpm:0.00} f/m";
				onSpeedUpdated(speedText);
			}
			catch (Exception ex)
			{
				// Swallowed so a throwing callback cannot escape the thread-pool timer thread and
				// end the process.
				_logger.LogDebug(ex, "Failed to update speed counter");
			}
		}, null, dueTime: TimeSpan.FromSeconds(1), period: TimeSpan.FromSeconds(1));

		try
		{
			EventHandler<Tuple<string, int>> imageProcessedHandler = (_, args) =>
			{
				// Increment returns the new count, so each update carries its own number even when
				// events arrive concurrently.
				var processedNow = Interlocked.Increment(ref processedAtomic);
				onImageProcessed(new ImageProcessedUpdate(args.Item1, args.Item2, processedNow));
			};

			await _imageCreationService.CreaCatalogoParallel(request.Options, erroriCaricamento, imageProcessedHandler, token).ConfigureAwait(false);
			// Stopped first so the final figures use the run's own duration.
			speedWatch.Stop();

			var finalProcessed = Volatile.Read(ref processedAtomic);
			var finalAverageFps = 0d;
			var finalInstantFpm = 0d;
			if (speedWatch.Elapsed.TotalSeconds > 0)
			{
				finalAverageFps = finalProcessed / speedWatch.Elapsed.TotalSeconds;
				finalInstantFpm = finalAverageFps * 60.0;
			}

			var finalElapsed = speedWatch.Elapsed;
			var finalHours = (int)finalElapsed.TotalHours;
			var finalMinutes = finalElapsed.Minutes;
			var finalSecondsPart = finalElapsed.Seconds;
			var finalElapsedString = $"{finalHours}h {finalMinutes}m {finalSecondsPart}s";

			return new ImageProcessingRunResult
			{
				FinalSpeedCounter = $"{finalElapsedString}{Environment.NewLine}media: {finalAverageFps:0.00} f/s{Environment.NewLine}media: {finalInstantFpm:0.00} f/m"
			};
		}
		finally
		{
			// Stops further ticks; a tick already running may still finish.
			speedDisplayTimer.Dispose();
		}
	}
}
