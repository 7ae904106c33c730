using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.CodeAnalysis;
using Veldevik.Scripter.Roslyn;

namespace Veldevik.Scripter
{
    /// <summary>
    /// A script compiled by Roslyn from its source files; it is also the remote control of the
    /// process that runs it (see DebuggerCommunication.StartServer).
    /// </summary>
    public class ScriptRun : IScriptRun, IScriptRemoteControl
    {
        private Thread scriptThread;
        /// <summary>
        /// Volatile because the script thread writes it while other threads read it through
        /// IsScriptRunning.
        /// </summary>
        private volatile bool running;

        public ScriptRun(ScriptSource scriptSource, ScriptLanguage scriptLanguage)
        {
            ScriptSource = scriptSource;
            ScriptLanguage = scriptLanguage;
            ScriptHost = new RoslynScriptHost(scriptSource, scriptLanguage);
        }

        /// <inheritdoc/>
        public ScriptLanguage ScriptLanguage { get; }

        /// <inheritdoc/>
        public ScriptMode ScriptMode { get; set; }

        /// <inheritdoc/>
        public RoslynScriptHost ScriptHost { get; }

        /// <inheritdoc/>
        public ScriptSource ScriptSource { get; }

        /// <inheritdoc/>
        public bool Compiled => ScriptHost.Compiled;

        /// <inheritdoc/>
        public bool Compile() => ScriptHost.Compile();

        /// <inheritdoc/>
        public string LoadScript(string fileName) => File.ReadAllText(fileName);

        /// <inheritdoc/>
        public void CompileScript(ScriptCompiledDelegate onScriptCompiled)
        {
            // Errors are read from the compilation even when Emit decided success. Warnings are
            // left out.
            var success = Compile();
            onScriptCompiled(new ScriptCompilationResult
            {
                Success = success,
                Errors = ScriptHost.Compilation.GetDiagnostics()
                    .Where(x => x.Severity == DiagnosticSeverity.Error).Select(x => x.ToString()).ToArray()
            });
        }

        /// <summary>
        /// Runs the entry point of the compiled module on a thread of its own.
        /// </summary>
        public void StartScript(ScriptFinishedDelegate onScriptFinished)
        {
            // Loading from bytes leaves the module file unlocked, so the next compile can
            // overwrite it. The module must already have been generated on disk.
            var entryPoint = Assembly.Load(File.ReadAllBytes(ScriptHost.ExecutableModulePath)).EntryPoint;
            // Set before the thread starts, so IsScriptRunning is true as soon as this method
            // returns.
            running = true;
            scriptThread = new Thread(() =>
            {
                try
                {
                    // Supports both Main() and Main(string[]). The latter receives an empty array.
                    entryPoint.Invoke(null, entryPoint.GetParameters().Length == 0 ? null : new object[] { new string[0] });
                }
                catch (Exception ex)
                {
                    // Stopped, or failed: the host reports the script's failure.
                    if (ex is ThreadAbortException || ex.InnerException is ThreadAbortException)
                    {
                        // Cancels the abort so it is not raised again when this catch ends.
                        Thread.ResetAbort();
                    }
                    else
                    {
                        // Invoke wraps the script's exception in TargetInvocationException, so the
                        // inner exception is printed.
                        Console.Error.WriteLine(ex.InnerException ?? ex);
                    }
                }
                finally
                {
                    // Cleared before the callback, so the callback already sees the script as
                    // stopped.
                    running = false;
                    onScriptFinished();
                }
            }) { IsBackground = true };
            // A background thread does not keep the process alive.
            scriptThread.Start();
        }

        /// <inheritdoc/>
        public void StopScript()
        {
            // Does nothing before the first start. Thread.Abort works only on .NET Framework.
            scriptThread?.Abort();
        }

        /// <inheritdoc/>
        public bool IsScriptRunning() => running;

        /// <summary>
        /// Calls back when the script is compiled, and so can be debugged.
        /// </summary>
        public void ReadyToDebug(StartDebugDelegate onStartDebug)
        {
            // Compiles only if no compile has succeeded yet. On failure the callback is never
            // called.
            if (Compiled || Compile())
            {
                onStartDebug();
            }
        }
    }
}
