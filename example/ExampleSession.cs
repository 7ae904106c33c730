/*
 * Wraps one script file in a ScriptDebugger for the example: the constructor writes the code to
 * disk, builds the ScriptRun and debugger, and turns each debugger event into an indented console
 * line. The ExecutionStopped and DebuggingStopped handlers feed two blocking queues. WaitForStop
 * and WaitForEnd drain those queues with a 60-second timeout, so the caller blocks until the
 * debugger reports back. Line finds marker comments in the written file so that callers can refer
 * to lines by name.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Veldevik.Scripter.Debugger;

namespace Veldevik.Scripter.Debugger.Example
{
    /// <summary>
    /// A debugger for one script file, whose events are printed as the IDE would show them.
    /// </summary>
    internal class ExampleSession
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Each item taken by WaitForStop or WaitForEnd consumes one event. A stop or end that no
        /// one waits for stays queued and would satisfy the next wait instead of a new event.
        /// </summary>
        private readonly BlockingCollection<ExecutionStoppedEventArgs> stops = new BlockingCollection<ExecutionStoppedEventArgs>();
        private readonly BlockingCollection<string> ends = new BlockingCollection<string>();

        public ExampleSession(string folder, string fileName, string code, ScriptLanguage language)
        {
            File = Path.Combine(folder, fileName);
            System.IO.File.WriteAllText(File, code);
            var scriptRun = new ScriptRun(new ScriptSource { Files = new[] { File }, RootNamespace = "Samples" }, language);
            Debugger = new ScriptDebugger { ScriptRun = scriptRun, GeneratedModulesPath = Path.Combine(folder, "modules") };
            // The debugger hands every event to this action as a delegate. It is counted, then run
            // synchronously by DynamicInvoke on the thread that called the action.
            Debugger.EventsSyncAction = action =>
            {
                EventCount++;
                action.DynamicInvoke();
            };
            Debugger.StateChanged += (s, e) => Print("state {0} -> {1}", e.OldState, e.NewState);
            Debugger.DebuggingStarted += (s, e) => Print("debugging started");
            Debugger.DebuggerErrorOccured += (s, e) => Print("error: {0}", e.Exception.Message);
            Debugger.ActiveThreadChanged += (s, e) => Print("active thread {0} at line {1}", e.ActivatedThread?.ThreadId, e.ActivatedThread?.Line);
            Debugger.StackFrameSwitched += (s, e) => Print("switched to frame {0} at line {1}", e.Frame.Index, e.Frame.Line);
            Debugger.ExecutionStopped += (s, e) =>
            {
                Print("stopped ({0}) at {1}:{2}{3}", e.StopReason, Path.GetFileName(e.Position?.File), e.Position?.Line,
                    e.Exception == null ? string.Empty : ", " + e.Exception.ExceptionType + ": " + e.Exception.Message);
                stops.Add(e);
            };
            Debugger.LogMessageReceived += (s, e) => Print("log message: {0}", e.Message);
            Debugger.DebuggingStopped += (s, e) =>
            {
                Print("debugging stopped");
                ends.Add(File);
            };
        }

        public string File { get; }

        public ScriptDebugger Debugger { get; }

        public int EventCount { get; private set; }

        public static void Print(string format, params object[] args)
        {
            Console.WriteLine("  " + format, args);
        }

        public int Line(string marker)
        {
            // Returns the 1-based number of the first line containing "@" plus the marker. For
            // example, "//@b" at index 23 gives 24. A missing marker makes FindIndex return -1, so
            // the result is 0.
            return Array.FindIndex(System.IO.File.ReadAllLines(File), x => x.Contains("@" + marker)) + 1;
        }

        public ExecutionStoppedEventArgs WaitForStop()
        {
            if (!stops.TryTake(out var stop, Timeout))
            {
                throw new TimeoutException("The script did not stop.");
            }

            // The stop event may be taken before State reads Paused, so this polls every 10 ms
            // until it does, and it has no timeout of its own. Commands issued after the return
            // then find the debugger paused.
            while (Debugger.State != DebuggerState.Paused)
            {
                System.Threading.Thread.Sleep(10);
            }

            return stop;
        }

        public void WaitForEnd()
        {
            if (!ends.TryTake(out _, Timeout))
            {
                throw new TimeoutException("Debugging did not stop.");
            }
        }
    }
}
