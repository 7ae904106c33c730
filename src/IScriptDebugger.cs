using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Samples.Debugging.MdbgEngine;
using Microsoft.Samples.Debugging.CorDebug;
using System.Threading;

using System.Threading.Tasks;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;


namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Provides methods and properies for internal debugging. 
    /// Instance of this class is owned by each script.
    /// Methods are called internally when start debugging 
    /// script or error is encountered. This class is not intended 
    /// for direct external use.
    /// </summary>
    public interface IScriptDebugger : IScriptDebuggerBase, IDisposable
    {
        /// <summary>
        /// Gets or sets path where assemblies with dumped code will be placed.
        /// </summary>
        string GeneratedModulesPath { set; get; }

        /// <summary>
        /// Gets or sets all possible paths of all C# or VB files. 
        /// </summary>
        string[] MyCodeModules { get; set; }

        /// <summary>
        /// Gets script run instance to which this object belongs.
        /// </summary>
        IScriptRun ScriptRun { get; }

        /// <summary>
        /// Gets all currently running threads.
        /// </summary>
        /// <returns>Thread array.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        Task<ThreadsRetrievalResult> GetThreadsAsync();

        /// <summary>
        /// Connects debugger to running process.
        /// </summary>
        /// <param name="processId">Run-time process ID.</param>
        Task AttachToProcessAsync(int processId, StartDebuggingOptions options);

        /// <summary>
        /// Connects to a running process in the same way, but without StartDebuggingOptions.
        /// </summary>
        Task AttachToProcessAsync(int processId);
    }
}
