/*
 * Declares a cancellable image processing run that reports each processed image and a speed string
 * through synchronous callbacks, then returns a run result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ImageCatalog_2.Models;

namespace ImageCatalog_2.Services;

public interface IImageProcessingCoordinator
{
    Task<ImageProcessingRunResult> RunAsync(
        ImageProcessingRunRequest request,
        CancellationToken token,
        Action<ImageProcessedUpdate> onImageProcessed,
        Action<string> onSpeedUpdated);
}
