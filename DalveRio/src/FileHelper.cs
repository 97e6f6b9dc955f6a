/*
 * Builds a list that pairs each matching source file with the output folder it should go to,
 * walking a source tree and mirroring it under a destination root. GetFilesRecursive pops
 * directory pairs off a stack and asks DividiFilesInDirConcurrent for the files of one directory.
 * It merges them into a shared dictionary with AppendDictionaryConcurrent and pushes the
 * subdirectories with their mirrored destination paths. Inside each directory the files are sorted
 * by name and split into numbered subfolders of FilesPerFolder files each, and those subfolders
 * are created on disk while the list is being built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalveRio
{
    /// <summary>
    /// Pairs a source file with the directory its output is meant to be written to.
    /// </summary>
    public class FileData(FileInfo newFile, DirectoryInfo newDirectory)
    {
        public FileInfo File { get; set; } = newFile;
        public DirectoryInfo Directory { get; set; } = newDirectory;
    }
    /// <summary>
    /// Settings for the split inside each directory: FilesPerFolder is the size of each numbered
    /// subfolder, NumerationType picks how it is numbered, CounterSize is the zero-padded width of
    /// the number and Suffix is put in front of it.
    /// </summary>
    public class FileHelperOptions
    {
        public bool SeparateFiles { get; set; }
        public NumerazioneType NumerationType { get; set; }
        public int CounterSize { get; set; }
        public string? Suffix { get; set; }
        public int FilesPerFolder { get; set; }
    }

    public class FileHelperSharp
    { 
        /// <summary>
        /// Walks the tree depth first with an explicit stack, so deep trees do not grow the call
        /// stack; each entry pairs a source directory with its mirrored destination, e.g. root\a\b
        /// goes to destRoot\a\b. The order of the returned list follows dictionary enumeration, not
        /// the walk or the file names.
        /// </summary>
        public List<FileData> GetFilesRecursive(DirectoryInfo root, DirectoryInfo destRoot, string filter, FileHelperOptions options)
        {
            // i risultati verranno aggiunti qui
            ConcurrentDictionary<FileInfo, DirectoryInfo> files = [];

            // cartelle da visitare
            Stack<KeyValuePair<DirectoryInfo,DirectoryInfo>> stack = new();
            stack.Push(new KeyValuePair<DirectoryInfo, DirectoryInfo>(root, destRoot));

            while (stack.Count > 0)
            {
                var (dir, dest) = stack.Pop();
                
                // Any exception for this directory, from listing files, creating a folder or
                // listing subdirectories, abandons it. Subdirectories not yet pushed are lost too,
                // while files already merged stay; the walk then continues with the rest of the
                // stack.
                try
                {
                    // prova a leggere file; se lo fa bene altrimenti niente
                    if (options.FilesPerFolder > 0 && options.SeparateFiles)
                    {
                        AppendDictionaryConcurrent(files, DividiFilesInDirConcurrent(dir, dest, options, filter));
                    }
                    else
                    { 
                        AppendDictionaryConcurrent(files, DividiFilesInDirConcurrent(dir, dest, options, filter));
                    }
                    // accoda le sottocartelle:
                    foreach (DirectoryInfo dirInfo in dir.GetDirectories())
                    {
                      // The child's destination is built from the parent's mirrored folder, not
                      // from a numbered subfolder, so numbering restarts in every directory.
                      stack.Push(new KeyValuePair<DirectoryInfo, DirectoryInfo>(dirInfo, new DirectoryInfo(Path.Combine(dest.FullName, dirInfo.Name))));
                    }
                }
                catch (Exception) { /* errore generico */ }
            }
            List<FileData> result = [];
            result.AddRange(files.Select(p => new FileData(p.Key, p.Value)));
            return result;
        }

        

        /// <summary>
        /// Copies every entry of dictB into dictA and returns dictA itself; a key already present
        /// in dictA keeps its existing folder.
        /// </summary>
        public ConcurrentDictionary<FileInfo, DirectoryInfo> AppendDictionaryConcurrent(ConcurrentDictionary<FileInfo, DirectoryInfo> dictA, ConcurrentDictionary<FileInfo, DirectoryInfo> dictB)
        {
            foreach (var item in dictB)
            {
                dictA.TryAdd(item.Key, item.Value);
            }
            return dictA;
        }

        /// <summary>
        /// Presa una cartella ne restituisce i file accuratamente selezionati o no sdoppiati
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="dirDest"></param>
        /// <param name="options"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        private ConcurrentDictionary<FileInfo, DirectoryInfo> DividiFilesInDirConcurrent(DirectoryInfo dir, DirectoryInfo dirDest, FileHelperOptions options, string filter)
        {
            var filesPerCartella = options.FilesPerFolder;
            int counter = 0;
            int cartellaCounter = 0;
            ConcurrentDictionary<FileInfo, DirectoryInfo> retVal = [];

            string newDirName;
            // Starts as the destination itself, but the first file always opens folder 1, so this
            // value is never paired with a file.
            DirectoryInfo newDestDir = new(Path.Combine(dirDest.FullName));


            string[] patterns;
            if (filter == null) { filter = "*"; }

            // Splits on ';' and ',' and trims, so "*.jpg; *.png" gives two patterns; a filter made
            // only of separators gives no patterns and so no files.
            patterns = filter.Split([';', ','], StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
            

            List<FileInfo> lst;
            lst = [];

            foreach (string pattern in patterns)
            {
                // A pattern that fails is skipped and the other patterns still contribute their
                // files.
                try
                {
                    lst.AddRange(dir.GetFiles(pattern));
                }
                catch
                {
                    // accetto qualche errore
                }
            }
            // A file matched by several patterns is kept once, compared by full path ignoring
            // case, and the sort by name fixes which folder each file lands in.
            foreach (FileInfo file in lst
                .GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(f => f.Name).ToList())
            {

                counter++;
                // Opens a new folder every filesPerCartella files: with 3, files 1, 4 and 7 match
                // 0*3+1, 1*3+1 and 2*3+1. With zero or a negative value only the first file
                // matches, so all files share one folder.
                if (counter == (cartellaCounter * filesPerCartella) + 1)
                {
                    cartellaCounter++;
                    // Files names a folder after the last index it can hold, e.g. n = 50 gives 50,
                    // 100; otherwise it is named 1, 2.
                    if (options.NumerationType == NumerazioneType.Files)
                        newDirName = ((cartellaCounter) * filesPerCartella).ToString();
                    else
                        newDirName = cartellaCounter.ToString();
                    // CounterSize 4 turns 50 into 0050; a smaller width leaves the number as it
                    // is.
                    newDirName = newDirName.PadLeft(options.CounterSize, '0');

                    // Suffix goes before the number, so a suffix img_ gives img_0050; a null
                    // suffix adds nothing.
                    newDestDir = new DirectoryInfo(Path.Combine(dirDest.FullName, options.Suffix + newDirName));
                }
                // Folders are created only when a file is assigned, so a directory without
                // matching files gets none.
                if (!newDestDir.Exists)
                {
                    newDestDir.Create();
                }
                retVal.TryAdd(file, newDestDir);
            }
            return retVal;
        }
    }
}
