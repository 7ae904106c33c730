/*
 * Integration tests for ScriptDebugger run control: breakpoints, stepping, break, stop,
 * run-to-cursor, set-next-statement, call stack, threads, logging, attach, Just My Code and event
 * dispatch. Each test builds a ScriptSession on one of two scripts, configures the debugger,
 * starts it and asserts on the stops, states and errors the session records. Script lines carry
 * //@ markers that session.Line turns into 1-based line numbers, so assertions follow the script
 * text rather than fixed numbers. Commands sent while paused come after session.Start or NextStop,
 * which wait until the debugger reports Paused.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Veldevik.Scripter.Debugger.Tests
{
    public class RunControlTests
    {
        /// <summary>
        /// Main sets a = 2, calls Square(2) so b = 4, then sets counter = 6 and prints it. Markers
        /// sit on each statement and on the opening braces of Main and Square.
        /// </summary>
        private const string Script = @"using System;
using System.Threading;
namespace Demo
{
    class Program
    {
        static int counter;

        static int Square(int x)
        { //@enterSquare
            int result = x * x; //@square
            return result;
        }

        static void Main(string[] args)
        { //@enterMain
            int a = 2; //@a
            int b = Square(a); //@b
            counter = a + b; //@counter
            Console.WriteLine(counter); //@print
        }
    }
}
";

        /// <summary>
        /// The worker thread runs Work and is joined before Main starts an endless loop. This gives
        /// one test a second thread to inspect and gives other tests a script that only ends when
        /// debugging is stopped.
        /// </summary>
        private const string LoopScript = @"using System.Threading;
class Program
{
    static int counter;

    static void Main()
    {
        var worker = new Thread(Work);
        worker.Start();
        worker.Join(); //@join
        while (true)
        {
            counter++; //@loop
            Thread.Sleep(5);
        }
    }

    static void Work()
    {
        int w = 7; //@work
    }
}
";

        [Fact]
        public void StartDebuggingStopsAtABreakpointAndEndsWithTheScript()
        {
            using (var session = new ScriptSession(Script))
            {
                var started = 0;
                // Counts DebuggingStarted raises, so the assertion below shows the event fires
                // once for one start.
                session.Debugger.DebuggingStarted += (s, e) => started++;
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("b"));

                var stop = session.Start();

                Assert.Equal(ExecutionStopReason.BreakpointHit, stop.StopReason);
                Assert.Equal(session.File, stop.Position.File);
                Assert.Equal(session.Line("b"), stop.Position.Line);
                Assert.Equal(1, started);
                // A start followed by a breakpoint hit moves through Starting and Started to
                // Paused; States is in the order the changes were raised.
                Assert.Equal(new[] { DebuggerState.Starting, DebuggerState.Started, DebuggerState.Paused }, session.States.ToArray());
                session.Debugger.Continue();
                // With no further breakpoints the script runs to its end, and the debugger returns
                // to NotStarted.
                session.WaitForEnd();
                Assert.Equal(DebuggerState.NotStarted, session.Debugger.State);
            }
        }

        [Fact]
        public void BreakOnStartStopsOnTheFirstLineOfTheScript()
        {
            using (var session = new ScriptSession(Script))
            {
                var stop = session.Start(new StartDebuggingOptions { BreakOnStart = true });

                // BreakOnStart stops on the line with Main's opening brace (enterMain), before the
                // first statement.
                Assert.Equal(session.Line("enterMain"), stop.Position.Line);
            }
        }

        [Fact]
        public void MissingExecutableRaisesAnError()
        {
            using (var session = new ScriptSession(Script))
            {
                // StartDebugging is not expected to throw here: the missing host executable shows
                // up as a single error in Errors and as the end of debugging.
                session.Debugger.StartDebugging(new StartDebuggingOptions { HostApplication = Path.Combine(session.Folder, "Missing.exe") });

                session.WaitForEnd();
                Assert.Contains("does not exist", Assert.Single(session.Errors).Message);
                Assert.Equal(DebuggerState.NotStarted, session.Debugger.State);
            }
        }

        [Fact]
        public void BreakpointsChangedBeforeTheStartAndWhilePausedAreHonoured()
        {
            using (var session = new ScriptSession(Script))
            {
                var breakpoints = session.Debugger.Breakpoints;
                breakpoints.AddBreakpoint(session.File, session.Line("a"));
                breakpoints.AddBreakpoint(session.File, session.Line("b"));
                breakpoints.AddBreakpoint(session.File, session.Line("counter"));
                // Breakpoints keeps the order of adding, so index 1 is the breakpoint on line b;
                // disabling it lets the run skip that line after the stop at a.
                breakpoints.Breakpoints[1].Enabled = false;

                Assert.Equal(session.Line("a"), session.Start().Position.Line);
                // Index 2 is the breakpoint on the counter line; RemoveBreakpoint returns true
                // because it was in the list.
                Assert.True(breakpoints.RemoveBreakpoint(breakpoints.Breakpoints[2]));
                breakpoints.AddBreakpoint(session.File, session.Line("print"));
                // A breakpoint with an empty file path, added while paused, must yield exactly one
                // ArgumentException through the error event without stopping the run.
                breakpoints.AddBreakpoint(string.Empty, 1);
                // Going on from a: b is disabled and counter was removed, so the next stop is at
                // print, which was added while paused.
                session.Debugger.Continue();

                Assert.Equal(session.Line("print"), session.NextStop().Position.Line);
                Assert.IsType<ArgumentException>(Assert.Single(session.Errors));
            }
        }

        [Fact]
        public void StepsStopWhereADebuggerStops()
        {
            using (var session = new ScriptSession(Script))
            {
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("b"));
                session.Start();

                // From line b: StepInto enters Square at its opening brace, StepOver moves to the
                // square line, StepOut returns to Main at the counter line, and StepOver moves to
                // print.
                session.Debugger.StepInto();
                var into = session.NextStop();
                session.Debugger.StepOver();
                var over = session.NextStop();
                session.Debugger.StepOut();
                var stepOut = session.NextStop();
                session.Debugger.StepOver();
                var overCall = session.NextStop();

                Assert.Equal(session.Line("enterSquare"), into.Position.Line);
                Assert.Equal(session.Line("square"), over.Position.Line);
                Assert.Equal(session.Line("counter"), stepOut.Position.Line);
                Assert.Equal(session.Line("print"), overCall.Position.Line);
                // The last stop reports StepOver, not BreakpointHit, because no breakpoint is set
                // at print.
                Assert.Equal(ExecutionStopReason.StepOver, overCall.StopReason);
            }
        }

        [Fact]
        public void ContinueAfterAStepOntoABreakpointStopsAtTheNextBreakpoint()
        {
            using (var session = new ScriptSession(Script))
            {
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("b"));
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("counter"));
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("print"));
                session.Start();

                // The step lands on the counter line, which has a breakpoint. Continue must then
                // go on to print rather than stop again on the counter line.
                session.Debugger.StepOver();
                var step = session.NextStop();
                session.Debugger.Continue();
                var next = session.NextStop();

                Assert.Equal(session.Line("counter"), step.Position.Line);
                Assert.Equal(ExecutionStopReason.BreakpointHit, next.StopReason);
                Assert.Equal(session.Line("print"), next.Position.Line);
            }
        }

        [Fact]
        public void BreakStopsARunningLoopAndStopDebuggingEndsIt()
        {
            using (var session = new ScriptSession(LoopScript))
            {
                // No breakpoints are set, so the script runs freely. Waiting for Started and then
                // 200 ms lets the worker finish and the main loop get going before Break.
                session.Debugger.StartDebugging();
                ScriptSession.WaitFor(() => session.Debugger.State == DebuggerState.Started);
                Thread.Sleep(200);

                session.Debugger.Break();
                var stop = session.NextStop();
                session.Debugger.Continue();
                ScriptSession.WaitFor(() => session.Debugger.State == DebuggerState.Started);
                // The bool from Wait is ignored; WaitForEnd below is what fails the test if
                // debugging does not end.
                session.Debugger.StopDebuggingAsync().Wait(ScriptSession.Timeout);

                Assert.Equal(ExecutionStopReason.Break, stop.StopReason);
                // A break can land on any statement of the loop, so the line is accepted within
                // two lines either side of the counter++ marker.
                Assert.InRange(stop.Position.Line, session.Line("loop") - 2, session.Line("loop") + 2);
                session.WaitForEnd();
            }
        }

        [Fact]
        public void StopDebuggingWhilePausedEndsTheScript()
        {
            using (var session = new ScriptSession(LoopScript))
            {
                // The breakpoint is inside the endless loop, so the script is paused when
                // StopDebuggingAsync is called and can only end by being stopped.
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("loop"));
                session.Start();

                session.Debugger.StopDebuggingAsync().Wait(ScriptSession.Timeout);

                session.WaitForEnd();
                Assert.Equal(DebuggerState.NotStarted, session.Debugger.State);
            }
        }

        [Fact]
        public void RunsToTheCursorSetBeforeTheStartAndWhilePaused()
        {
            using (var session = new ScriptSession(Script))
            {
                // A run-to-position point set before the start acts as the first stop; a second
                // one set while paused gives the next stop after Continue.
                session.Debugger.SetRunToPositionBreakpoint(new RunToPositionBreakpoint { FilePath = session.File, LineNumber = session.Line("b") });
                var first = session.Start();
                session.Debugger.SetRunToPositionBreakpoint(new RunToPositionBreakpoint { FilePath = session.File, LineNumber = session.Line("print") });
                session.Debugger.Continue();
                var second = session.NextStop();

                Assert.Equal(session.Line("b"), first.Position.Line);
                Assert.Equal(session.Line("print"), second.Position.Line);
            }
        }

        [Fact]
        public void SetNextStatementSkipsStatementsOfTheSameMethod()
        {
            using (var session = new ScriptSession(Script))
            {
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("b"));
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("print"));
                session.Start();

                // The square line lies in Square, not in Main where execution is paused, so this
                // is expected to fail with the "Failed to get IP from line." message.
                var outside = session.Debugger.TrySetNextStatementAsync(session.Line("square")).Result;
                var inside = session.Debugger.TrySetNextStatementAsync(session.Line("counter")).Result;
                // A successful move raises its own ExecutionStopped with reason SetNextStatement,
                // which has to be taken before Continue.
                var moved = session.NextStop();
                session.Debugger.Continue();
                // Waits for the breakpoint at print, after counter has been assigned.
                session.NextStop();

                Assert.True(outside.IsFailure);
                Assert.StartsWith("Failed to get IP from line.", outside.ErrorMessage);
                Assert.True(inside.IsSuccess);
                Assert.Equal(ExecutionStopReason.SetNextStatement, moved.StopReason);
                Assert.Equal(session.Line("counter"), moved.Position.Line);
                // Execution jumped from b to counter, so the call to Square never ran and b keeps
                // its default 0: counter = 2 + 0 = 2 rather than 6.
                Assert.Equal("2", session.Evaluate("counter"));
            }
        }

        [Fact]
        public void CallStackShowsTheFramesAndAFrameCanBeSwitchedTo()
        {
            using (var session = new ScriptSession(Script))
            {
                StackFrame switched = null;
                // The switch event is awaited with WaitFor below instead of being read straight
                // after SwitchToStackFrame.
                session.Debugger.StackFrameSwitched += (s, e) => switched = e.Frame;
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("square"));
                session.Start();

                var position = session.Debugger.GetExecutionPositionAsync().Result;
                // Paused inside Square: frame 0 is Square at the square line and is the top frame,
                // and frame 1 is Main at line b, where the call was made.
                var frames = session.Debugger.GetStackFramesAsync().Result.Frames;
                session.Debugger.SwitchToStackFrame(frames[1]);

                Assert.Equal(session.Line("square"), position.Line);
                // Only the part of each frame name before the first space is compared.
                Assert.Equal(new[] { "Demo.Program.Square", "Demo.Program.Main" }, frames.Select(x => x.Name.Split(' ')[0]));
                Assert.Equal(new int?[] { session.Line("square"), session.Line("b") }, frames.Select(x => x.Line));
                Assert.Equal(new[] { true, false }, frames.Select(x => x.IsTop));
                Assert.All(frames, x => Assert.True(x.IsMyCode));
                ScriptSession.WaitFor(() => switched != null);
                // After switching to Main's frame, evaluation uses Main's locals, where a is 2.
                Assert.Equal("2", session.Evaluate("a"));
            }
        }

        [Fact]
        public void ThreadsAreListedAndAnotherCanBeActivated()
        {
            using (var session = new ScriptSession(LoopScript))
            {
                // A BlockingCollection lets the test wait for the event with a timeout.
                var changed = new BlockingCollection<ActiveThreadChangedEventArgs>();
                session.Debugger.ActiveThreadChanged += (s, e) => changed.Add(e);
                // The breakpoint is in Work. While the worker is stopped there, main is blocked in
                // Join, so Single expects exactly one active thread (the worker) and one inactive
                // thread (main).
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("work"));
                session.Start();

                var threads = session.Debugger.GetThreadsAsync().Result.Threads;
                var worker = threads.Single(x => x.IsActive);
                var main = threads.Single(x => !x.IsActive);
                session.Debugger.ActivateThread(main.ThreadId);
                Assert.True(changed.TryTake(out var activated, ScriptSession.Timeout));

                Assert.Equal(session.Line("work"), worker.Line);
                Assert.Equal(session.Line("join"), main.Line);
                Assert.Equal(main.ThreadId, activated.ActivatedThread.ThreadId);
                // After main is activated, the execution position follows it to the join line.
                Assert.Equal(session.Line("join"), session.Debugger.GetExecutionPositionAsync().Result.Line);
            }
        }

        [Fact]
        public void MessagesTheScriptLogsReachLogMessageReceivedInOrder()
        {
            // The two Log calls use different levels, and the second passes a null category; the
            // assertion below checks both messages arrive in call order.
            using (var session = new ScriptSession(@"class P
{
    static void Main()
    {
        System.Diagnostics.Debugger.Log(0, ""cat"", ""first"");
        System.Diagnostics.Debugger.Log(2, null, ""second"");
    }
}"))
            {
                var messages = new ConcurrentQueue<string>();
                session.Debugger.LogMessageReceived += (s, e) => messages.Enqueue(e.Message);

                session.Debugger.StartDebugging();

                session.WaitForEnd();
                Assert.Equal(new[] { "first", "second" }, messages);
            }
        }

        [Fact]
        public void AttachWatchesAProcessUntilItExits()
        {
            // Two separate sleep processes serve as attach targets, so the debugger is attached,
            // detached by the target's exit, and attached again.
            using (var session = new ScriptSession(Script))
            using (var process = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            using (var second = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                session.Debugger.AttachToProcessAsync(process.Id).Wait(ScriptSession.Timeout);
                ScriptSession.WaitFor(() => session.Debugger.State == DebuggerState.Started);

                // Killing the attached process is what ends debugging here.
                process.Kill();

                session.WaitForEnd();
                Assert.Equal(DebuggerState.NotStarted, session.Debugger.State);

                // Ended is a manual-reset event and stays set after the first end; without Reset,
                // the next WaitForEnd would return at once.
                session.Ended.Reset();
                session.Debugger.AttachToProcessAsync(second.Id).Wait(ScriptSession.Timeout);
                Assert.True(session.Debugger.IsStarted);
                second.Kill();
                session.WaitForEnd();

                // After two attach sessions, a normal start must still reach the breakpoint.
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("b"));
                Assert.Equal(session.Line("b"), session.Start().Position.Line);
            }
        }

        [Fact]
        public void AttachToAProcessThatDoesNotExistFails()
        {
            using (var session = new ScriptSession(Script))
            {
                // int.MaxValue is used as a process id expected not to exist. Wait wraps the
                // failure in an AggregateException, and GetBaseException unwraps it to the
                // ArgumentException. The second attempt shows a failed attach leaves the debugger
                // able to try again.
                var error = Assert.ThrowsAny<Exception>(() => session.Debugger.AttachToProcessAsync(int.MaxValue).Wait(ScriptSession.Timeout));
                var again = Assert.ThrowsAny<Exception>(() => session.Debugger.AttachToProcessAsync(int.MaxValue).Wait(ScriptSession.Timeout));

                Assert.IsType<ArgumentException>(error.GetBaseException());
                Assert.IsType<ArgumentException>(again.GetBaseException());
                Assert.Equal(DebuggerState.NotStarted, session.Debugger.State);
            }
        }

        [Fact]
        public void BreakpointsOutsideMyCodeAreSkippedUnlessJustMyCodeIsDisabled()
        {
            using (var skipped = new ScriptSession(Script))
            using (var stopped = new ScriptSession(Script))
            {
                // The list names only a module other than the script, so the script's code is not
                // treated as my code.
                var myCode = new[] { "OtherModule.dll" };
                skipped.Debugger.Breakpoints.AddBreakpoint(skipped.File, skipped.Line("b"));
                stopped.Debugger.Breakpoints.AddBreakpoint(stopped.File, stopped.Line("b"));

                skipped.Debugger.StartDebugging(new StartDebuggingOptions { MyCodeModules = myCode });
                // The skipped session runs to the end without any stop, while the stopped session,
                // with DisableJustMyCode, still halts at line b.
                skipped.WaitForEnd();
                var stop = stopped.Start(new StartDebuggingOptions { MyCodeModules = myCode, DisableJustMyCode = true });

                Assert.Empty(skipped.Stops);
                Assert.Equal(stopped.Line("b"), stop.Position.Line);
            }
        }

        [Fact]
        public void EventsAreRaisedThroughTheSyncAction()
        {
            using (var session = new ScriptSession(Script))
            {
                var synced = 0;
                // Every event is handed to this delegate, which counts it and invokes it on the
                // calling thread.
                session.Debugger.EventsSyncAction = action =>
                {
                    Interlocked.Increment(ref synced);
                    action.DynamicInvoke();
                };

                session.Debugger.StartDebugging();
                session.WaitForEnd();

                // Only a lower bound is checked, since the test does not fix how many events a
                // full run raises.
                Assert.True(synced >= 4);
            }
        }

        [Fact]
        public void GeneratedModulesAreCleared()
        {
            using (var session = new ScriptSession(Script))
            {
                // A stale file is placed in the session's modules folder so clearing has something
                // to delete.
                var module = Path.Combine(session.Debugger.GeneratedModulesPath, "Old.exe");
                Directory.CreateDirectory(session.Debugger.GeneratedModulesPath);
                File.WriteAllText(module, string.Empty);

                session.Debugger.ClearTemporaryGeneratedModules();

                Assert.False(File.Exists(module));
                // A new ScriptDebugger's default GeneratedModulesPath must exist as a directory.
                Assert.True(Directory.Exists(new ScriptDebugger().GeneratedModulesPath));
            }
        }
    }
}
