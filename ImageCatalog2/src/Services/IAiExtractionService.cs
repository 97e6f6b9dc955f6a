/*
 * Declares a cancellable AI extraction run that passes each result and progress update to
 * awaitable callbacks and returns a run summary.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ImageCatalog_2.Models;

namespace ImageCatalog_2.Services;

public interface IAiExtractionService
{
    Task<AiExtractionRunSummary> RunAsync(
        AiExtractionRequest request,
        CancellationToken token,
        Func<AiResultItem, Task> onResult,
        Func<AiExtractionProgressUpdate, Task> onProgress);
}
