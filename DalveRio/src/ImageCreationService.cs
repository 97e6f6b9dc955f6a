/*
 * Runs the image job: it builds the list of source JPEG files with their output folders, then
 * hands each one, together with a logo read once, to the injected IImageCreator, either one after
 * another or in parallel batches. CreaCatalogoParallel times the whole run, while
 * ProcessImagesParallel does the work, adding each finished file name to the caller's bag and
 * raising the caller's progress event. GetFilesToProcess picks between the recursive
 * FileHelperSharp walk, which splits each folder into numbered subfolders, and a plain search that
 * mirrors the source tree.
 */
using Dasync.Collections;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalveRio
{
    /// <summary>
    /// The class for the creation logic.
    /// </summary>
    public class ImageCreationService(ILogger<ImageCreationService> logger, PicSettings picSettings, IImageCreator imageCreatorService)
    {
        private readonly ILogger<ImageCreationService> _logger = logger;
        private readonly PicSettings picSettings = picSettings;
        private readonly IImageCreator _imageCreatorService = imageCreatorService;

        /// <summary>
        /// Creates the new image for background work.
        /// </summary>
        /// <param name="options"></param>
        /// <param name="results"></param>
        /// <param name="updateEvent">event for the caller report progress</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<string> CreaCatalogoParallel(Options options, ConcurrentBag<string> results, EventHandler<Tuple<string, int>> updateEvent, CancellationToken cancellationToken = default)
        {
            // The result is text, e.g. 3725.4 s becomes "1h 2m 5s (3725.4s)"; Hours is only the
            // hours part, so a run over a day drops whole days from the first figure. An exception
            // from processing propagates and no time is returned.
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            
            // process the images in parallel
            await ProcessImagesParallel(options,results, updateEvent, cancellationToken);
            
            stopwatch.Stop();
            return $"{stopwatch.Elapsed.Hours}h {stopwatch.Elapsed.Minutes}m {stopwatch.Elapsed.Seconds}s ({stopwatch.Elapsed.TotalSeconds}s)";
        }

        /// <summary>
        /// Gives callers the same list a run would use; with the recursive options it also creates
        /// the numbered folders on disk.
        /// </summary>
        public List<FileData> GetFilesToProcessPublic(Options options)
        {
            return GetFilesToProcess(options);
        }

        public async Task ProcessImagesParallel(Options options, ConcurrentBag<string> results, EventHandler<Tuple<string, int>> updateEvent, CancellationToken cancellationToken = default)
        {
            // The file list is built once up front; its count is the total reported with every
            // progress event.
            var dataToProcess = GetFilesToProcess(options);
            var threads = options.MaxThreads;
            var logoBytes = picSettings.LogoData;
            // Logo bytes already held in the settings win; otherwise the file is read once, only
            // when the logo is enabled and the file exists, and the same array is shared by all
            // images. If neither applies, null is passed to the creator.
            if (logoBytes == null && picSettings.LogoAggiungi && File.Exists(picSettings.LogoNomeFile))
            {
                logoBytes = File.ReadAllBytes(picSettings.LogoNomeFile);
            }
            Func<FileData, Task> processFile = async (FileData fileData) =>
            {
                var state = new ImageState
                {
                    WorkFile = fileData.File,
                    DestDir = fileData.Directory,

                };
                // An exception here ends this file before it is added to results or reported, and
                // propagates out of the run.
                await _imageCreatorService.CreateImageAsync(state, logoBytes);
                results.Add(fileData.File.Name);
                try
                {
                    // Reports the finished file name with the total file count, not a position, so
                    // the caller counts events to show progress. In parallel mode the handler can
                    // be called from several tasks at once; a failing handler is logged and does
                    // not stop the run.
                    updateEvent?.Invoke(this, new Tuple<string, int>(fileData.File.Name, dataToProcess.Count));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in reporting update");
                }
            };

            // Process the images in parallel
            if (options.LinearExecution)
            {
                // Sequential mode awaits each file in turn; it does not check the cancellation
                // token or use MaxThreads.
                foreach (var fileData in dataToProcess)
                {
                    await processFile(fileData);
                }
            }
            else
            {
                // Divide the list in n elements at once for all the processors

                IEnumerable<List<FileData>> chunks;

                // With ChunksSize 100 and 250 files the work runs as batches of 100, 100 and 50;
                // zero or less processes everything as one batch.
                if (options.ChunksSize > 0)
                {
                    chunks = SplitList(dataToProcess, options.ChunksSize);
                }
                else
                {
                    chunks = [dataToProcess];
                }
                foreach (var chunk in chunks)
                {
                    // A chunk must finish completely before the next starts, so at most one
                    // chunk's images are in flight, up to MaxThreads at a time.
                    await chunk.ParallelForEachAsync(processFile, maxDegreeOfParallelism: threads, cancellationToken: cancellationToken);
                    // Clearing happens only after the await; with a single chunk this is
                    // dataToProcess itself, whose count every progress event has already used. The
                    // forced full collection then reclaims the finished chunk's memory before the
                    // next one starts.
                    chunk.Clear();
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                }
            }
        }

        /// <summary>
        /// A class to hold the option from the GUI forms.
        /// </summary>
        public class Options
        {
            /// <summary>
            /// Together with CreaSottocartelle this selects the recursive split with numbered
            /// folders; on its own it only widens the plain search to all subdirectories.
            /// </summary>
            public bool AggiornaSottodirectory { get; set; }
            public bool CreaSottocartelle { get; set; }
            /// <summary>
            /// Used only by the recursive split, like SuffissoCartelle, CifreContatore and
            /// NumerazioneType; the plain search ignores them.
            /// </summary>
            public int FilePerCartella { get; set; }
            public string SuffissoCartelle { get; set; }
            public int CifreContatore { get; set; }
            public NumerazioneType NumerazioneType { get; set; }
            public string SourcePath { get; set; }
            public string DestinationPath { get; set; }
            public int MaxThreads { get; set; }
            /// <summary>
            /// Batch size for parallel mode; zero or less means a single batch.
            /// </summary>
            public int ChunksSize { get; set; }
            public bool LinearExecution { get; set; }
        }

        private List<FileData> GetFilesToProcess(Options options)
        {
            // Only JPEG extensions are collected; the recursive helper gets them joined with ';'
            // and splits them back.
            string[] filters = [ "*.jpg", "*.jpeg", "*.jpe", "*.jfif", "*.pjpeg", "*.pjp"];

            var destDir = options.DestinationPath;
            var suffix = options.SuffissoCartelle;
            var filesPerDir = options.FilePerCartella;
            var numerationType = options.NumerazioneType;
            var counterSize = options.CifreContatore;

            if (options.AggiornaSottodirectory && options.CreaSottocartelle)
            {
                FileHelperSharp helper = new();
                var all = helper.GetFilesRecursive(new(options.SourcePath),
                                                   new(destDir),
                                                   string.Join(";", filters),
                                                   new()
                                                   {
                                                       FilesPerFolder = filesPerDir,
                                                       Suffix = suffix,
                                                       CounterSize = counterSize,
                                                       NumerationType = numerationType
                                                   });


                return all;
            }
            else
            {
                var searchOption = SearchOption.TopDirectoryOnly;
                if (options.AggiornaSottodirectory)
                    searchOption = SearchOption.AllDirectories;

                // Distinct drops a path matched by more than one pattern, comparing the path
                // strings exactly.
                var all = filters.SelectMany(p => Directory.EnumerateFiles(options.SourcePath, p, searchOption)).Distinct().ToList();

                var files = all.Select(x =>
                    {
                        FileInfo file = new(x);
                        // The path below the source folder, whether the source was given
                        // relative or absolute.
                        var remainingPath = Path.GetRelativePath(options.SourcePath, file.FullName);

                        // Mirrors the source layout: source C:\in with file C:\in\a\b.jpg gives
                        // destination D:\out\a\b.jpg and output folder D:\out\a; no numbered
                        // subfolders are made in this branch.
                        var destinationPath = Path.Combine(destDir, remainingPath);

                        // crea la destinazione
                        new DirectoryInfo(new FileInfo(destinationPath).DirectoryName).EnsureDirectoryExists();
                        return new FileData(file, new(new FileInfo(destinationPath).DirectoryName));
                    }
                ).ToList();
                return files;
            }
        }

        /// <summary>
        /// helper for batch processing
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="bigList"></param>
        /// <param name="nSize"></param>
        /// <returns></returns>
        private static IEnumerable<List<T>> SplitList<T>(List<T> bigList, int nSize = 3)
        {
            // Yields consecutive slices lazily, e.g. 7 items with nSize 3 give items 0-2, 3-5 and
            // 6. Each slice is a new list, so clearing it leaves bigList intact; i advances by
            // nSize, and the caller passes only positive sizes.
            for (int i = 0; i < bigList.Count; i += nSize)
            {
                yield return bigList.GetRange(i, Math.Min(nSize, bigList.Count - i));
            }
        }
    }
}
