/*
 * Test fixture shared by the debugger tests. Each session writes the code to its own temp folder,
 * wires a ScriptRun and a ScriptDebugger to it, and records stops, state changes, errors and the
 * end of debugging in thread-safe collections. The helpers block on those collections with the
 * 60-second Timeout, so a debugger that never responds fails the test instead of hanging it.
 * Dispose stops a debugger that is still started.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Veldevik.Scripter.Debugger.ExpressionEvaluation;
using Xunit;

namespace Veldevik.Scripter.Debugger.Tests
{
    /// <summary>
    /// A script written to a folder of its own, and a debugger for it that records what it raises.
    /// Lines are found by the markers the script puts in comments, such as //@loop.
    /// </summary>
    internal sealed class ScriptSession : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        public ScriptSession(string code, ScriptLanguage language = ScriptLanguage.CSharp, ScriptSource source = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "VeldevikDebuggerTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // The extension follows the language: .vb for Visual Basic, .cs for anything else.
            File = Path.Combine(Folder, language == ScriptLanguage.VisualBasic ? "Script.vb" : "Script.cs");
            System.IO.File.WriteAllText(File, code);
            // A ScriptSource passed by the caller is used as is, and its Files is replaced with
            // this session's single script file.
            Source = source ?? new ScriptSource();
            Source.Files = new[] { File };
            Run = new ScriptRun(Source, language);
            // Generated modules go under the session folder, so sessions do not share them.
            Debugger = new ScriptDebugger { ScriptRun = Run, GeneratedModulesPath = Path.Combine(Folder, "modules") };
            Debugger.ExecutionStopped += (s, e) => Stops.Add(e);
            Debugger.StateChanged += (s, e) => States.Enqueue(e.NewState);
            // Ended stays set once debugging stops, until someone calls Reset on it.
            Debugger.DebuggingStopped += (s, e) => Ended.Set();
            Debugger.DebuggerErrorOccured += (s, e) => Errors.Enqueue(e.Exception);
        }

        public string Folder { get; }

        public string File { get; }

        public ScriptSource Source { get; }

        public ScriptRun Run { get; }

        public ScriptDebugger Debugger { get; }

        public BlockingCollection<ExecutionStoppedEventArgs> Stops { get; } = new BlockingCollection<ExecutionStoppedEventArgs>();

        public ConcurrentQueue<DebuggerState> States { get; } = new ConcurrentQueue<DebuggerState>();

        public ConcurrentQueue<Exception> Errors { get; } = new ConcurrentQueue<Exception>();

        public ManualResetEventSlim Ended { get; } = new ManualResetEventSlim();

        public IExpressionEvaluator Evaluator => Debugger.ExpressionEvaluator;

        public int Line(string marker)
        {
            var lines = System.IO.File.ReadAllLines(File);
            // FindIndex is zero-based, so the +1 gives a 1-based line (Line("b") in the
            // run-control Script: index 17, so 18). The first line containing "@" plus the marker
            // wins, and a marker that is not found gives 0.
            return Array.FindIndex(lines, x => x.Contains("@" + marker)) + 1;
        }

        public ExecutionStoppedEventArgs Start(StartDebuggingOptions options = null)
        {
            Debugger.StartDebugging(options ?? StartDebuggingOptions.Default);
            return NextStop();
        }

        public ExecutionStoppedEventArgs NextStop()
        {
            // The stop event is taken first; the Paused wait that follows means the next step,
            // continue or evaluation is only sent once the debugger reports Paused.
            Assert.True(Stops.TryTake(out var stop, Timeout), "The script did not stop.");
            WaitFor(() => Debugger.State == DebuggerState.Paused);
            return stop;
        }

        public void WaitForEnd()
        {
            Assert.True(Ended.Wait(Timeout), "Debugging did not stop.");
        }

        public string Evaluate(string expression)
        {
            var result = Evaluator.EvaluateExpressionAsync(expression).Result;
            // Any result that is not a ValueEvaluationResult is cast to ErrorEvaluationResult, so
            // another result type would throw an InvalidCastException.
            return result is ValueEvaluationResult value ? value.ValueString : "error: " + ((ErrorEvaluationResult)result).ErrorMessage;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // The condition is polled every 20 ms, and the assertion fails the test once the
            // 60-second deadline passes.
            var deadline = DateTime.UtcNow + Timeout;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out.");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // Only a started debugger is stopped. The results of both waits are ignored, so
            // Dispose returns after at most two timeouts even if stopping stalls.
            if (Debugger.IsStarted)
            {
                Debugger.StopDebuggingAsync().Wait(Timeout);
                Ended.Wait(Timeout);
            }
        }
    }
}
