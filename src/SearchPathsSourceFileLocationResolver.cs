/*
 * Finds a source file named in symbol data under a list of search directories. The directories are
 * tried in order, and the first existing file is returned. For each directory the bare file name
 * is tried first, then longer and longer tails of the original directory path are put in front of
 * it.
 */
using System.Collections.Generic;
using System.IO;

namespace Veldevik.Scripter.Debugger
{
    internal class SearchPathsSourceFileLocationResolver : Microsoft.Samples.Debugging.MdbgEngine.ISourceFileLocationResolver
    {
        private readonly IEnumerable<string> searchPaths;

        public SearchPathsSourceFileLocationResolver(IEnumerable<string> searchPaths)
        {
            this.searchPaths = searchPaths;
        }

        public virtual bool ResolveLocation(string filePathFromSymbols, out string resolvedPath)
        {
            // An empty list of search paths returns false with resolvedPath set to null.
            foreach (var searchPath in this.searchPaths)
            {
                if (TryResolve(filePathFromSymbols, searchPath, out resolvedPath))
                {
                    return true;
                }
            }
            resolvedPath = null;
            return false;
        }

        private static bool TryResolve(string filePathFromSymbols, string searchPath, out string resolvedPath)
        {
            string path = Path.GetFileName(filePathFromSymbols);
            string partialOriginalPath = Path.GetDirectoryName(filePathFromSymbols);

            // Example: for "C:\src\app\Main.cs" and the search path "D:\code", it tries
            // D:\code\Main.cs, then D:\code\app\Main.cs, then D:\code\src\app\Main.cs.
            while (true)
            {
                string resolvedCandidate = Path.Combine(searchPath, path);
                if (File.Exists(resolvedCandidate))
                {
                    resolvedPath = resolvedCandidate;
                    return true;
                }

                // The loop ends once the remaining directory part is used up and becomes null or
                // empty.
                if (string.IsNullOrEmpty(partialOriginalPath))
                {
                    break;
                }
                
                path = Path.Combine(Path.GetFileName(partialOriginalPath), path);
                partialOriginalPath = Path.GetDirectoryName(partialOriginalPath);
            }
            
            resolvedPath = null;
            return false;
        }
    }
}
