using Veldevik.Common;
using Veldevik.Scripter.Common;
using Veldevik.Scripter.Debugger.Compiling;

namespace Veldevik.Scripter
{
    /// <summary>
    /// Remote control interface to the script running in the debuggee process.
    /// </summary>
    public interface IScriptDebuggerRemoteControl
    {
        /// <summary>
        /// Compiles script.
        /// </summary>
        /// <param name="onScriptCompiled">Called when the script is compiled.</param>
        void CompileScript(ScriptCompiledDelegate onScriptCompiled);

        /// <summary>
        /// Starts script.
        /// </summary>
        /// <param name="onScriptFinished">Callback called when the script execution finishes.</param>
        void StartScript(ScriptFinishedDelegate onScriptFinished);

        /// <summary>
        /// Stops execution of script.
        /// </summary>
        void StopScript();

        /// <summary>
        /// Checks if script execution is in progress.
        /// </summary>
        /// <returns>True if script execution is in progress, false otherwise.</returns>
        bool IsScriptRunning();
    }
}
