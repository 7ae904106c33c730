using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;

namespace Veldevik.Scripter
{
    /// <summary>
    /// Provides control of script debugger from other process.
    /// </summary>
    public interface IScriptDebuggerRemoteControl
    {
        /// <summary>
        /// Compiles a script.
        /// </summary>
        /// <param name="onScriptCompiled">Method to call after script is compiled.</param>
        void CompileScript(ScriptCompiledDelegate onScriptCompiled);

        /// <summary>
        /// Starts a running script.
        /// </summary>
        /// <param name="onScriptFinished">Method to call after script has stopped.</param>
        void StartScript(ScriptFinishedDelegate onScriptFinished);

        /// <summary>
        /// Stops a running script.
        /// </summary>
        void StopScript();

        /// <summary>
        /// Determines if current script is currently running under debugger. 
        /// Script may be stopped in breakpoint or it may be intermediately stopped.
        /// True if script is loaded and running under debugger.
        /// </summary>
        bool IsScriptRunning();

        /// <summary>
        /// Asks to be called back when the script is ready to be debugged.
        /// </summary>
        /// <param name="onStartDebug">Method to call when the script is ready.</param>
        void ReadyToDebug(StartDebugDelegate onStartDebug);
    }
}
