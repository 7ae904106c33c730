using System;
using System.IO;
using System.Linq;

namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Maps the paths of script files.
    /// </summary>
    public static class ScriptFilePathService
    {
        /// <summary>
        /// Gets the path of a file relative to the folder of the script's first file; other paths are given back as they are.
        /// </summary>
        public static string GetRelativeFilePath(ScriptSource scriptSource, string fileName)
        {
            var firstFile = scriptSource?.Files.FirstOrDefault();
            if (firstFile == null)
            {
                return fileName;
            }

            // The trailing separator makes the URI name the folder itself. With a first file of
            // C:\s\main.cs, the file C:\s\lib\a.cs becomes lib\a.cs, and escapes such as %20 are
            // turned back into characters.
            var folder = new Uri(Path.GetDirectoryName(Path.GetFullPath(firstFile)) + Path.DirectorySeparatorChar);
            var file = new Uri(Path.GetFullPath(fileName));
            return folder.IsBaseOf(file)
                ? Uri.UnescapeDataString(folder.MakeRelativeUri(file).ToString()).Replace('/', Path.DirectorySeparatorChar)
                : fileName;
        }
    }
}
