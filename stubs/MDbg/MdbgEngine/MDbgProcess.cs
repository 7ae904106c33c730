// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The process being debugged. The debuggee runs in this process: CreateProcess instruments the script's
// executable (see Instrumenter), loads it from memory and, on the first Go, runs its entry point on a new
// thread. The process stops in a sequence point hook: on an enabled breakpoint, at the end of a step, on
// AsyncStop or on the entry breakpoint; then every thread that reaches a hook waits, and a stopped thread
// runs the evaluations queued on it. What the script logs with Debugger.Log is posted as OnLogMessage. It
// cannot do what needs a debugger outside the process: attaching (Attach only watches the other process
// until it exits), hosting the script in another application, native frames and first-chance exception
// events.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Samples.Debugging.CorDebug;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    public class MDbgProcess
    {
        private readonly object sync = new object();
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(true);
        private readonly List<DebuggeeThread> threads = new List<DebuggeeThread>();
        private Assembly assembly;
        private CorModule module;
        private List<InstrumentedMethod> methods = new List<InstrumentedMethod>();
        private string[] arguments;
        private Thread mainThread;
        private Process watchedProcess;
        private bool started;
        private bool stopped = true;
        private bool exited;
        private bool asyncStopRequested;
        private bool entryBreakpointPending;
        private StepRequest step;
        private DebuggeeThread activeThread;

        internal MDbgProcess()
        {
            Breakpoints = new MDbgBreakpointCollection(this);
            Threads = new MDbgThreadCollection(this);
            Modules = new MDbgModuleCollection(this);
            CorProcess = new CorProcess(this, System.Diagnostics.Process.GetCurrentProcess().Id);
        }

        public event EventHandler<CustomPostCallbackEventArgs> PostDebugEvent;

        public MDbgBreakpointCollection Breakpoints { get; }

        public MDbgThreadCollection Threads { get; }

        public MDbgModuleCollection Modules { get; }

        public CorProcess CorProcess { get; }

        public DebugModeFlag DebugMode { get; set; }

        public bool EnableUserEntryBreakpoint { get; set; }

        public MDbgBreakpoint EntryBreakpoint { get; set; }

        public bool JmcEnabled { get; set; }

        /// <summary>
        /// Gets the path of the executable.
        /// </summary>
        public string Name { get; private set; }

        public bool IsAlive
        {
            get
            {
                lock (sync)
                {
                    return (started || watchedProcess != null) && !exited;
                }
            }
        }

        public bool IsRunning
        {
            get
            {
                lock (sync)
                {
                    return !stopped && !exited;
                }
            }
        }

        /// <summary>
        /// Gets the event that is set while the process is stopped.
        /// </summary>
        public WaitHandle StopEvent => stopEvent;

        public object StopReason { get; private set; }

        internal bool IsKilled { get; private set; }

        internal IEnumerable<InstrumentedMethod> Methods => methods;

        internal CorModule ScriptModule => module;

        internal DebuggeeThread ActiveThread
        {
            get
            {
                lock (sync)
                {
                    return activeThread != null && activeThread.Thread.IsAlive ? activeThread : null;
                }
            }

            set
            {
                lock (sync)
                {
                    activeThread = value;
                }
            }
        }

        internal IList<DebuggeeThread> LiveThreads
        {
            get
            {
                lock (sync)
                {
                    return exited ? new List<DebuggeeThread>() : threads.Where(x => x.Thread.IsAlive).ToList();
                }
            }
        }

        /// <summary>
        /// Instruments the executable and loads it; it runs on the first <see cref="Go"/>.
        /// </summary>
        public void CreateProcess(string fileName, string commandLine)
        {
            Name = Path.GetFullPath(fileName);
            // Arguments are split on spaces outside double quotes, and the quotes are dropped;
            // unlike the Windows rules a real process gets, a backslash does not escape a quote.
            arguments = SplitCommandLine(commandLine).Skip(1).ToArray();
            var image = Instrumenter.Instrument(this, Name, out methods);
            AssemblyResolver.AddDirectory(Path.GetDirectoryName(Name));
            assembly = Assembly.Load(image);
            module = CorModule.Register(assembly, Name, image);
            foreach (var method in methods)
            {
                method.Method = assembly.ManifestModule.ResolveMethod(method.Token);
                method.Module = module;
            }
        }

        /// <summary>
        /// Watches another process until it exits: it cannot be stopped or inspected from here.
        /// </summary>
        public void Attach(int processId)
        {
            Name = processId.ToString();
            watchedProcess = System.Diagnostics.Process.GetProcessById(processId);
            watchedProcess.EnableRaisingEvents = true;
            watchedProcess.Exited += (o, e) => Exit();
            if (watchedProcess.HasExited)
            {
                Exit();
            }
        }

        public WaitHandle Detach()
        {
            lock (sync)
            {
                watchedProcess?.Dispose();
                watchedProcess = null;
                Breakpoints.DeleteAll();
                step = null;
                asyncStopRequested = false;
                // After Detach the script goes on in this process with its hooks in place, and its
                // main thread is a background thread that ends with this process; a detached
                // debuggee runs on as a process of its own.
                return Resume();
            }
        }

        public WaitHandle Go()
        {
            lock (sync)
            {
                var queued = threads.Where(x => x.QueuedEvaluation != null).ToList();
                if (!exited && queued.Count > 0)
                {
                    // The evaluation runs on its stopped thread; the process stays stopped.
                    foreach (var thread in queued)
                    {
                        thread.PendingEvaluation = thread.QueuedEvaluation;
                        thread.QueuedEvaluation = null;
                    }

                    StopReason = null;
                    stopEvent.Reset();
                    Monitor.PulseAll(sync);
                    return stopEvent;
                }

                step = null;
                return Resume();
            }
        }

        public WaitHandle AsyncStop()
        {
            lock (sync)
            {
                if (!stopped && !exited)
                {
                    // A thread honours the request only when it next reaches a sequence point
                    // hook, so a script that is blocked, sleeping or running code without sequence
                    // points does not stop; ICorDebug's Stop halts the process at once.
                    asyncStopRequested = true;
                }

                return stopEvent;
            }
        }

        public WaitHandle StepInto(bool nativeStepping) => Step(StepKind.Into);

        public WaitHandle StepOver(bool nativeStepping) => Step(StepKind.Over);

        public WaitHandle StepOut() => Step(StepKind.Out);

        /// <summary>
        /// Ends the debuggee: its threads are aborted.
        /// </summary>
        public void Kill()
        {
            List<DebuggeeThread> toAbort;
            lock (sync)
            {
                IsKilled = true;
                toAbort = threads.Where(x => x.Thread.IsAlive && x.Thread != Thread.CurrentThread).ToList();
            }

            foreach (var thread in toAbort)
            {
                // Abort takes effect only once the thread is back in managed code and runs its
                // finally blocks, and the thread calling Kill is spared; terminating a real
                // process ends it at once.
                thread.Thread.Abort();
            }

            Exit();
        }

        public MDbgFunction ResolveFunctionName(MDbgModule module, string className, string functionName)
        {
            var type = module.CorModule.Assembly.GetType(className, false);
            return type == null ? null : new MDbgFunction(this, new CorFunction(type, functionName));
        }

        public CorType ResolveType(string typeName)
        {
            var type = new[] { assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies())
                .Where(x => x != null && !x.IsDynamic)
                .Select(x => x.GetType(typeName, false))
                .FirstOrDefault(x => x != null);
            return type == null ? null : CorType.Get(type);
        }

        public CorClass ResolveClass(string className)
        {
            return ResolveType(className)?.Class;
        }

        internal MDbgFunction GetFunction(InstrumentedMethod method)
        {
            return new MDbgFunction(this, new CorFunction(method.Method), method);
        }

        internal void SetThreadsSuspended(bool suspended, DebuggeeThread exceptThisThread)
        {
            lock (sync)
            {
                foreach (var thread in threads.Where(x => x != exceptThisThread))
                {
                    thread.IsSuspended = suspended;
                }

                Monitor.PulseAll(sync);
            }
        }

        internal void QueueEvaluation(DebuggeeThread thread, CorEval evaluation)
        {
            lock (sync)
            {
                thread.QueuedEvaluation = evaluation;
            }
        }

        internal void AbortEvaluation(DebuggeeThread thread, CorEval evaluation)
        {
            lock (sync)
            {
                if (thread.PendingEvaluation == evaluation || thread.QueuedEvaluation == evaluation)
                {
                    // The thread is not stopped in a hook, so the evaluation never ran.
                    thread.PendingEvaluation = null;
                    thread.QueuedEvaluation = null;
                    evaluation.SetException(new ThreadStateException("The thread is not stopped where it can evaluate."));
                    StopReason = new EvalExceptionStopReason(evaluation);
                    stopEvent.Set();
                    return;
                }
            }

            if (thread.RunningEvaluation == evaluation)
            {
                thread.Thread.Abort();
            }
        }

        internal int OnSequencePoint(InstrumentedMethod method, int offset, object[] locals, object[] arguments)
        {
            var thread = GetThread(Thread.CurrentThread);
            if (thread.RunningEvaluation != null)
            {
                return -1;
            }

            thread.Update(method, offset, locals, arguments);
            CustomPostCallbackEventArgs debugEvent;
            lock (sync)
            {
                // A thread that has not reached a hook keeps running while the process is stopped;
                // the runtime's debugger freezes every managed thread when the process stops.
                WaitWhileStopped(thread);
                if (exited || !ShouldStop(thread, method, offset, out debugEvent))
                {
                    return -1;
                }

                Stop(thread);
                thread.IsInHook = true;
            }

            Raise(debugEvent);
            ServeUntilResumed(thread);
            thread.IsInHook = false;
            return thread.TakeJumpIndex();
        }

        /// <summary>
        /// Posts a message the script logged; the script goes on, once the process is not stopped.
        /// </summary>
        internal void OnLogMessage(string message)
        {
            var thread = GetThread(Thread.CurrentThread);
            lock (sync)
            {
                if (thread.RunningEvaluation == null)
                {
                    WaitWhileStopped(thread);
                }

                if (exited)
                {
                    return;
                }
            }

            Raise(new CustomPostCallbackEventArgs(ManagedCallbackType.OnLogMessage, new CorLogMessageEventArgs(message)));
        }

        internal void Exit()
        {
            lock (sync)
            {
                if (exited)
                {
                    return;
                }

                exited = true;
                stopped = true;
                StopReason = new ProcessExitedStopReason();
                stopEvent.Set();
                Monitor.PulseAll(sync);
            }

            Raise(new CustomPostCallbackEventArgs(ManagedCallbackType.OnProcessExit, null));
        }

        private static IEnumerable<string> SplitCommandLine(string commandLine)
        {
            var quoted = false;
            var current = new System.Text.StringBuilder();
            foreach (var c in commandLine + " ")
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ' ' && !quoted)
                {
                    if (current.Length > 0)
                    {
                        yield return current.ToString();
                        current.Clear();
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
        }

        private DebuggeeThread GetThread(Thread thread)
        {
            lock (sync)
            {
                var result = threads.FirstOrDefault(x => x.Thread == thread);
                if (result == null)
                {
                    // Apart from the main thread, a thread becomes known only when it first
                    // reaches a hook or logs, so threads that never do are absent from
                    // LiveThreads; the runtime reports each thread as it is created.
                    result = new DebuggeeThread(this, thread);
                    threads.Add(result);
                }

                return result;
            }
        }

        private WaitHandle Step(StepKind kind)
        {
            lock (sync)
            {
                var thread = ActiveThread;
                var top = thread?.GetStack().LastOrDefault();
                step = top == null ? null : new StepRequest
                {
                    Thread = thread,
                    Kind = kind,
                    Depth = thread.Depth,
                    Method = top.Method,
                    Line = top.Method.GetSequencePoint(top.Offset)?.StartLine ?? 0
                };
                if (thread != null)
                {
                    thread.PendingBreakpoint = null;
                }

                return Resume();
            }
        }

        // Called with the lock held.
        private WaitHandle Resume()
        {
            if (exited || assembly == null)
            {
                // An attached process is only watched: it is never held, so it counts as stopped.
                return stopEvent;
            }

            stopped = false;
            StopReason = null;
            stopEvent.Reset();
            Monitor.PulseAll(sync);
            if (!started && assembly != null)
            {
                started = true;
                mainThread = new Thread(RunEntryPoint) { IsBackground = true, Name = Path.GetFileName(Name) };
                GetThread(mainThread);
                mainThread.Start();
            }

            return stopEvent;
        }

        // Called with the lock held: the thread becomes the active thread of the stopped process. The stop
        // event is set before the debug event is posted, whose handler may already tell the process to go.
        private void Stop(DebuggeeThread thread)
        {
            stopped = true;
            stopEvent.Set();
            asyncStopRequested = false;
            step = null;
            activeThread = thread;
        }

        // Called with the lock held; decides whether the thread stops here, and which debug event, if any, tells it.
        private bool ShouldStop(DebuggeeThread thread, InstrumentedMethod method, int offset, out CustomPostCallbackEventArgs debugEvent)
        {
            debugEvent = null;
            if (entryBreakpointPending && thread.Thread == mainThread && EntryBreakpoint != null)
            {
                entryBreakpointPending = false;
                debugEvent = new CustomPostCallbackEventArgs(ManagedCallbackType.OnBreakpoint, new CorBreakpointEventArgs(EntryBreakpoint.CorBreakpoint));
                return true;
            }

            var breakpoint = Breakpoints.FindActive(method, offset);
            if (step != null && step.Thread == thread && step.IsComplete(thread, method, offset) && (!JmcEnabled || method.Module.IsJustMyCode))
            {
                // A breakpoint where a step ends is hit when the process next goes, as the runtime does.
                thread.PendingBreakpoint = breakpoint;
                return true;
            }

            if (breakpoint != null)
            {
                debugEvent = new CustomPostCallbackEventArgs(ManagedCallbackType.OnBreakpoint, new CorBreakpointEventArgs(breakpoint));
                return true;
            }

            return asyncStopRequested;
        }

        // Called with the lock held: waits while another thread holds the process stopped, running evaluations.
        private void WaitWhileStopped(DebuggeeThread thread)
        {
            while (!exited)
            {
                var evaluation = thread.PendingEvaluation;
                if (evaluation != null)
                {
                    thread.PendingEvaluation = null;
                    Monitor.Exit(sync);
                    try
                    {
                        thread.RunEvaluation(evaluation);
                    }
                    finally
                    {
                        Monitor.Enter(sync);
                    }

                    StopReason = evaluation.ThrewException
                        ? (object)new EvalExceptionStopReason(evaluation)
                        : new EvalCompleteStopReason(evaluation);
                    stopEvent.Set();
                    continue;
                }

                if (!stopped && !thread.IsSuspended)
                {
                    return;
                }

                Monitor.Wait(sync);
            }
        }

        private void ServeUntilResumed(DebuggeeThread thread)
        {
            CustomPostCallbackEventArgs debugEvent;
            lock (sync)
            {
                WaitWhileStopped(thread);
                var breakpoint = thread.PendingBreakpoint;
                thread.PendingBreakpoint = null;
                if (exited || breakpoint == null || !breakpoint.IsActive)
                {
                    return;
                }

                Stop(thread);
                debugEvent = new CustomPostCallbackEventArgs(ManagedCallbackType.OnBreakpoint, new CorBreakpointEventArgs(breakpoint));
            }

            Raise(debugEvent);
            ServeUntilResumed(thread);
        }

        private void RunEntryPoint()
        {
            var thread = GetThread(Thread.CurrentThread);
            try
            {
                if (EnableUserEntryBreakpoint)
                {
                    var entryMethod = methods.FirstOrDefault(x => x.Method == assembly.EntryPoint);
                    var entryPoint = entryMethod?.SequencePoints.FirstOrDefault();
                    EntryBreakpoint = entryPoint == null ? null : new MDbgBreakpoint(
                        Breakpoints,
                        new BreakpointLineNumberLocation(entryPoint.Document, entryPoint.StartLine),
                        new[] { new CorBreakpoint(entryMethod, entryPoint.Offset) });
                    entryBreakpointPending = EntryBreakpoint != null;
                }

                Raise(new CustomPostCallbackEventArgs(ManagedCallbackType.OnModuleLoad, new CorModuleEventArgs(module)));
                try
                {
                    var entryPoint = assembly.EntryPoint;
                    entryPoint.Invoke(null, entryPoint.GetParameters().Length == 0 ? null : new object[] { arguments });
                }
                catch (TargetInvocationException ex) when (!(ex.InnerException is ThreadAbortException))
                {
                    thread.Exception = ex.InnerException;
                    lock (sync)
                    {
                        WaitWhileStopped(thread);
                        Stop(thread);
                    }

                    Raise(new CustomPostCallbackEventArgs(ManagedCallbackType.OnException, new CorExceptionEventArgs(thread.CorThread, true)));
                    ServeUntilResumed(thread);
                }

                // The debuggee counts as exited once the entry point returns, even while threads
                // it started still run; a real process lives on until its last foreground thread
                // ends.
                Exit();
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
            }
        }

        private void Raise(CustomPostCallbackEventArgs debugEvent)
        {
            if (debugEvent != null)
            {
                PostDebugEvent?.Invoke(this, debugEvent);
            }
        }

        private enum StepKind
        {
            Into,
            Over,
            Out
        }

        private class StepRequest
        {
            public DebuggeeThread Thread;
            public StepKind Kind;
            public int Depth;
            public InstrumentedMethod Method;
            public int Line;

            public bool IsComplete(DebuggeeThread thread, InstrumentedMethod method, int offset)
            {
                var depth = thread.Depth;
                var line = method.GetSequencePoint(offset)?.StartLine ?? 0;
                var otherLine = method != Method || line != Line;
                switch (Kind)
                {
                    case StepKind.Into:
                        return depth != Depth || otherLine;
                    case StepKind.Over:
                        return depth < Depth || (depth == Depth && otherLine);
                    default:
                        // A step out ends at the first hook reached at a smaller depth, the
                        // caller's next sequence point, so the rest of the calling statement has
                        // already run; the runtime's stepper stops at the return into the caller.
                        return depth < Depth;
                }
            }
        }
    }
}
