/*
 * Finds the file a symbol-recorded source path refers to under one search directory. It tries the
 * bare file name first, then adds one parent folder at a time, and returns the first candidate
 * that exists.
 */
using Microsoft.Samples.Debugging.MdbgEngine;
using System.IO;

namespace Veldevik.Scripter.Debugger
{
    internal class SearchPathSourceFileLocationResolver : ISourceFileLocationResolver
    {
        string searchPath;

        public SearchPathSourceFileLocationResolver(string searchPath)
        {
            this.searchPath = searchPath;
        }

        public virtual bool ResolveLocation(string filePathFromSymbols, out string resolvedPath)
        {
            string path = Path.GetFileName(filePathFromSymbols);
            string dirName = Path.GetDirectoryName(filePathFromSymbols);

            while (true)
            {
                string candidatePath = Path.Combine(this.searchPath, path);
                if (File.Exists(candidatePath))
                {
                    resolvedPath = candidatePath;
                    return true;
                }

                // The loop stops once the folders are used up.
                if (string.IsNullOrEmpty(dirName))
                {
                    break;
                }

                // Example: for "a\b\c.cs" the candidates are search\c.cs, search\b\c.cs, then
                // search\a\b\c.cs.
                path = Path.Combine(Path.GetFileName(dirName), path);
                dirName = Path.GetDirectoryName(dirName);
            }

            resolvedPath = null;
            return false;
        }
    }
}
