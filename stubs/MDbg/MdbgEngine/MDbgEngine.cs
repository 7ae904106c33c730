// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The engine and its processes.
using Microsoft.Samples.Debugging.CorDebug;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    public class MDbgEngine
    {
        public MDbgEngine()
        {
            Processes = new MDbgProcessCollection();
        }

        public MDbgOptions Options { get; } = new MDbgOptions();

        public MDbgProcessCollection Processes { get; }
    }

    public class MDbgOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether first-chance exceptions stop the process; the stand-in never stops on them.
        /// </summary>
        public bool StopOnExceptionEnhanced { get; set; }
    }

    public class MDbgProcessCollection
    {
        internal MDbgProcessCollection()
        {
        }

        public MDbgProcess CreateLocalProcess(CorDebugger debugger) => new MDbgProcess();
    }

    public enum DebugModeFlag
    {
        Default,
        Debug,
        Optimized,
        Migration
    }

    /// <summary>
    /// The language values are shown in.
    /// </summary>
    public enum Language
    {
        CSharp,
        VB
    }
}
