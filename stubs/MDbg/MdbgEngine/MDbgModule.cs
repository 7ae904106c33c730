// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The modules of the debuggee: the assemblies loaded in this process, the script among them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorMetadata;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    public class MDbgModuleCollection : IEnumerable
    {
        private readonly MDbgProcess process;
        private readonly ConcurrentDictionary<CorModule, MDbgModule> modules = new ConcurrentDictionary<CorModule, MDbgModule>();

        internal MDbgModuleCollection(MDbgProcess process)
        {
            this.process = process;
        }

        public MDbgModule Lookup(CorModule module) => module == null ? null : modules.GetOrAdd(module, x => new MDbgModule(process, x));

        /// <summary>
        /// Finds a loaded module by its file name, with or without extension.
        /// </summary>
        public MDbgModule Lookup(string name)
        {
            return Lookup(AllModules().FirstOrDefault(x =>
                string.Equals(Path.GetFileName(x.Name), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(x.Name), name, StringComparison.OrdinalIgnoreCase)));
        }

        public IEnumerator GetEnumerator() => AllModules().Select(Lookup).GetEnumerator();

        private CorModule[] AllModules()
        {
            var script = process.ScriptModule;
            // Every non-dynamic assembly loaded in this AppDomain counts as a module, including
            // the debugger's own, because the script shares the process; MDbg lists only the
            // modules the debuggee loaded.
            return new[] { script }.Concat(AppDomain.CurrentDomain.GetAssemblies().Where(x => !x.IsDynamic).Select(CorModule.Get))
                .Where(x => x != null).Distinct().ToArray();
        }
    }

    public class MDbgModule
    {
        internal MDbgModule(MDbgProcess process, CorModule module)
        {
            Process = process;
            CorModule = module;
        }

        public MDbgProcess Process { get; }

        public CorModule CorModule { get; }

        public CorMetadataImport Importer => CorModule.Importer;

        public MDbgFunction GetFunction(int token)
        {
            var method = CorModule.Assembly.ManifestModule.ResolveMethod(token);
            var instrumented = Process.Methods.FirstOrDefault(x => x.Method == method);
            return new MDbgFunction(Process, new CorFunction(method), instrumented);
        }

        public MDbgFunction GetFunction(CorFunction function) => new MDbgFunction(Process, function);
    }
}
