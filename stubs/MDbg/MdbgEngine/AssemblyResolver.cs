// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The script is loaded from memory, so the assemblies it references are looked for next to its
// executable, and its reference to the stand-in itself is answered with this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    internal static class AssemblyResolver
    {
        private static readonly List<string> Directories = new List<string>();

        static AssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => Resolve(new AssemblyName(e.Name).Name);
        }

        public static void AddDirectory(string directory)
        {
            lock (Directories)
            {
                if (!Directories.Contains(directory))
                {
                    Directories.Add(directory);
                }
            }
        }

        private static Assembly Resolve(string name)
        {
            if (name == typeof(AssemblyResolver).Assembly.GetName().Name)
            {
                return typeof(AssemblyResolver).Assembly;
            }

            lock (Directories)
            {
                var path = Directories.SelectMany(x => new[] { Path.Combine(x, name + ".dll"), Path.Combine(x, name + ".exe") })
                    .FirstOrDefault(File.Exists);
                return path == null ? null : Assembly.LoadFrom(path);
            }
        }
    }
}
