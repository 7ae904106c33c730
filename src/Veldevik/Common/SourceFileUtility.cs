using System.IO;

namespace Veldevik.Common
{
    /// <summary>
    /// Provides helpers for source files.
    /// </summary>
    public static class SourceFileUtility
    {
        /// <summary>
        /// Gets the number of lines in a source file.
        /// </summary>
        /// <param name="filePath">The path of the file.</param>
        /// <returns>The number of lines.</returns>
        public static int GetLinesCount(string filePath)
        {
            // Reads the whole file. A trailing newline adds no line, so "a\nb\n" gives 2 and an
            // empty file gives 0.
            return File.ReadAllLines(filePath).Length;
        }
    }
}
