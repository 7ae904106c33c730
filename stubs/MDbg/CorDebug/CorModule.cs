// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A module of the debuggee: an assembly loaded in this process. The script's module is named by the
// path of its executable, as it was loaded from an instrumented image in memory.
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using Microsoft.Samples.Debugging.CorMetadata;

namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorModule
    {
        private static readonly ConcurrentDictionary<Assembly, CorModule> Modules = new ConcurrentDictionary<Assembly, CorModule>();
        private CorMetadataImport importer;

        private CorModule(Assembly assembly, string name, byte[] image)
        {
            Assembly = assembly;
            Name = name;
            Image = image;
        }

        public string Name { get; }

        internal Assembly Assembly { get; }

        internal byte[] Image { get; }

        internal bool IsJustMyCode { get; private set; }

        internal CorMetadataImport Importer => importer ?? (importer = new CorMetadataImport(this));

        internal static CorModule Get(Assembly assembly)
        {
            return Modules.GetOrAdd(assembly, x => new CorModule(
                x, string.IsNullOrEmpty(x.Location) ? x.GetName().Name + ".dll" : x.Location, null));
        }

        internal static CorModule Register(Assembly assembly, string path, byte[] image)
        {
            return Modules.GetOrAdd(assembly, x => new CorModule(x, Path.GetFullPath(path), image));
        }

        /// <summary>
        /// Marks the module as user code (Just My Code), or not.
        /// </summary>
        public void SetJmcStatus(bool isUserCode, int[] tokens)
        {
            IsJustMyCode = isUserCode;
        }

        public CorClass GetClassFromToken(int token)
        {
            return CorClass.Get(Assembly.ManifestModule.ResolveType(token));
        }
    }
}
