// Stand-in for the Dasync.Collections package (not served here): only the ParallelForEachAsync
// overload the image pipeline calls, handed on to Parallel.ForEachAsync.
namespace Dasync.Collections;

public static class ParallelForEachExtensions
{
    /// <summary>
    /// A degree of 0 or less means no limit was set.
    /// </summary>
    public static Task ParallelForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> asyncItemAction,
        int maxDegreeOfParallelism = 0, CancellationToken cancellationToken = default)
    {
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxDegreeOfParallelism > 0 ? maxDegreeOfParallelism : -1,
            CancellationToken = cancellationToken
        };
        return Parallel.ForEachAsync(source, options, async (item, _) => await asyncItemAction(item));
    }
}
