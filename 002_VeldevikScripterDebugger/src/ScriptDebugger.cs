/*
 * Runs an out-of-process debug session for a compiled script on top of the MDbg engine, by
 * launching the script host or attaching to a running process. Public methods may be called from
 * any thread; they queue commands that one dedicated debugger thread runs. That thread, started by
 * StartDebugging or AttachToProcessAsync, loops in DispatchCommandsUntilTermination. The loop
 * either drains queued commands or, after an asynchronous stop or step, waits on the debuggee's
 * wait handle and then runs the stored completion handler. Engine callbacks enter through
 * DispatchDebugEvent and mostly route their work through the same command mechanism. Every State
 * change is made under a lock and raises StateChanged, and all events can be marshalled through
 * EventsSyncAction.
 */
using Veldevik.Common;
using Veldevik.Scripter.Debugger.ExpressionEvaluation;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.Roslyn;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.MdbgEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Many public commands call VerifyIfStarted and throw until State is Run or Break, so one of
    /// the start methods must run first.
    /// </summary>
    public class ScriptDebugger : IScriptDebugger, IScriptDebuggerBase, IDisposable, IDebuggerCommandDispatcher
    {
        /// <summary>
        /// Internal reasons for a stop; GetStopReason translates Break, BreakpointHit, StepComplete
        /// and ExceptionUnhandled into the public ExecutionStopReason values.
        /// </summary>
        internal enum ExecutionPositionChangeReason
        {
            BreakpointHit,
            Break,
            ExceptionUnhandled,
            ExceptionOccured,
            StepComplete,
        }

        /// <summary>
        /// Each member is a distinct single-bit value, so members can be OR-combined into one
        /// access mask.
        /// </summary>
        [Flags]
        internal enum ThreadAccess
        {
            TERMINATE = (0x0001),
            SUSPEND_RESUME = (0x0002),
            GET_CONTEXT = (0x0008),
            SET_CONTEXT = (0x0010),
            SET_INFORMATION = (0x0020),
            QUERY_INFORMATION = (0x0040),
            SET_THREAD_TOKEN = (0x0080),
            IMPERSONATE = (0x0100),
            DIRECT_IMPERSONATION = (0x0200)
        }

        /// <summary>
        /// Unit of work queued for the debugger thread; ExecuteQueuedDebuggerCommands runs Action
        /// and then sets ActionCompletedEvent even when Action throws, so the task handed back to
        /// the caller always completes.
        /// </summary>
        internal class DebuggerCommand
        {
            public Action Action { get; set; }

            public AutoResetEvent ActionCompletedEvent { get; set; }

            public string DiagnosticName { get; set; }
        }

        /// <summary>
        /// Created on first use by the Breakpoints getter. It is the user-side list that
        /// LoadStartupBreakpoints and SynchronizeBreakpointsState mirror into MDbg breakpoints.
        /// </summary>
        private ScriptBreakpoints breakpoints;

        /// <summary>
        /// Frame index chosen through SwitchToStackFrame; null means expression evaluation uses the
        /// top user-code frame. Every resume, break or breakpoint hit resets it to null.
        /// </summary>
        private int? currentFrameIndex;

        /// <summary>
        /// While non-null, the dispatch loop stops taking queued commands and waits on this handle
        /// instead. The loop clears it just before running debuggeeOperationCompletionHandler.
        /// </summary>
        private WaitHandle debuggeeOperationCompletionEvent;

        private Action debuggeeOperationCompletionHandler;

        private MDbgProcess debuggeeProcess;

        /// <summary>
        /// Managed id of the thread running StartAndWaitForTerminate;
        /// ExecuteCommandInDebuggerThread compares against it to run commands inline rather than
        /// queue them.
        /// </summary>
        private int debuggerThreadId;

        private ExpressionEvaluationService expressionEvaluationService;

        /// <summary>
        /// Marked volatile because OnExceptionUnhandled sets it before queuing any work, and the
        /// debugger thread reads it. Once set, Continue does nothing and step completion handlers
        /// return without reporting a stop.
        /// </summary>
        private volatile bool failedOnUnhandledException;

        private string generatedModulesPath;

        private Process hostProcess;

        private StartDebuggingOptions options;

        /// <summary>
        /// Fallback for MyCodeModules when no explicit list was given. It holds only the script
        /// host's executable module path.
        /// </summary>
        private string[] scriptModules;

        private string[] myCodeModules;

        /// <summary>
        /// Prevents a second AttachToProcessAsync from starting another session; it is cleared when
        /// the session ends or the attach fails.
        /// </summary>
        private bool processAttached = false;

        private int processId;

        /// <summary>
        /// Set once the stop command has run, so a later StopDebuggingImpl (for example, on process
        /// exit after a user stop) returns without touching the process again.
        /// </summary>
        private bool processReset;

        /// <summary>
        /// A value selects attach mode, and null selects launch mode. StartAndWaitForTerminate,
        /// OnEntryBreakpointHit and StopDebuggingImpl all branch on it.
        /// </summary>
        private int? processToAttachToId;

        /// <summary>
        /// One-shot breakpoint: ExecutionPositionChanged deletes it on any stop, whether or not
        /// this breakpoint caused the stop.
        /// </summary>
        private MDbgBreakpoint runToPositionBreakpoint;

        private IScriptRun scriptRun;

        /// <summary>
        /// Set when the unhandled exception is a stack overflow. Position, frame, thread and
        /// next-statement requests then return empty or failed results without walking the stack.
        /// </summary>
        private bool stackOverflowExceptionUnhandled;

        private DebuggerState state;

        private MDbgValue unhandledExceptionObject;

        /// <summary>
        /// Set when a step ends on an enabled, bound breakpoint inside the same function. The
        /// breakpoint event that follows is then resumed instead of reported as a second stop at
        /// the same place.
        /// </summary>
        private bool skipBreakpointOnStepWorkaround;

        /// <summary>
        /// Released when an attach attempt finishes, on success or failure, so that
        /// AttachToProcessAsync can return.
        /// </summary>
        private AutoResetEvent attachToProcessEvent = new AutoResetEvent(false);

        /// <summary>
        /// Auto-reset signal that the command queue is non-empty. It stays set until the dispatch
        /// loop waits on it, so a command queued during a pending debuggee operation is not lost.
        /// </summary>
        private AutoResetEvent debuggerCommandAvailableEvent = new AutoResetEvent(false);

        private Queue<DebuggerCommand> debuggerCommandsQueue = new Queue<DebuggerCommand>();

        /// <summary>
        /// Set by StopDebuggingImpl. It is index 0 in every wait set of the dispatch loop, so
        /// termination wins over other handles signalled at the same time.
        /// </summary>
        private AutoResetEvent debuggerResetEvent = new AutoResetEvent(false);

        /// <summary>
        /// Lets StopDebuggingImpl abandon a pending debuggee-operation wait, so that its stop
        /// command can run.
        /// </summary>
        private AutoResetEvent cancelOperationCompletionWaitEvent = new AutoResetEvent(false);

        private ScriptDebuggerLog log = new ScriptDebuggerLog();

        /// <summary>
        /// Run-to-position breakpoint requested before the session started. LoadStartupBreakpoints
        /// creates it and then clears this field.
        /// </summary>
        private RunToPositionBreakpoint runToPositionStartupBreakpoint;

        private IExpressionEvaluator expressionEvaluator;

        private IScopeResolutionService scopeResolutionService;

        private LegacyEvaluatorAdapter legacyEvaluatorAdapter;

        /// <summary>
        /// Guards only the state field; the State setter raises events outside this lock.
        /// </summary>
        private object stateLock = new object();

        /// <summary>
        /// Exception captured on the debugger thread during attach and rethrown by
        /// AttachToProcessAsync on the caller's side.
        /// </summary>
        private Exception attachToProcessException;

        /// <summary>
        /// Per-session cache of source line counts, keyed case-insensitively by path; Initialize
        /// clears it.
        /// </summary>
        private Dictionary<string, int> lineCountBySourceFilePath = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);

        public ScriptDebugger()
        {
            State = DebuggerState.None;
            // A new debugger starts idle with default options; StartDebugging or
            // AttachToProcessAsync replaces the options.
            options = StartDebuggingOptions.Default;
        }

        ~ScriptDebugger()
        {
            // Dispose(bool) is an empty virtual hook here, so finalization only matters to
            // subclasses that override it.
            Dispose(false);
        }

        /// <summary>
        /// This event is raised before a command to continue execution is issued to debuggee operating system thread.
        /// </summary>
        public event EventHandler BeforeContinue;

        /// <summary>
        /// This event is raised before a command to step into, over or out is issued to debuggee operating system thread.
        /// </summary>
        public event EventHandler BeforeStep;

        /// <summary>
        /// This event is raised before a command to stop debugging is issued to debuggee operating system thread.
        /// </summary>
        public event EventHandler BeforeStop;

        /// <summary>
        /// This event is raised from debugger thread when active thread changes.
        /// </summary>
        public event EventHandler<ActiveThreadChangedEventArgs> ActiveThreadChanged;

        /// <summary>
        /// This event is raised from debugger thread when an error occures while trying to start and perform debugging.
        /// </summary>
        public event EventHandler<DebuggerErrorOccuredEventArgs> DebuggerErrorOccured;

        /// <summary>
        /// This event is raised from debugger thread when debugging starts.
        /// </summary>
        public event EventHandler<DebuggingStartedEventArgs> DebuggingStarted;

        /// <summary>
        /// This event is raised from debugger thread when debugging stops.
        /// </summary>
        public event EventHandler<DebuggingStoppedEventArgs> DebuggingStopped;

        /// <summary>
        /// This event is raised from debugger thread when debuggee execution resumes due to a debug command like Continue, StepInto, StepOver or StepOut.
        /// </summary>
        public event EventHandler<ExecutionResumedEventArgs> ExecutionResumed;

        /// <summary>
        /// This event is raised from debugger thread when debuggee execution stops due to a breakpoint hit, exception occured, step finished or break.
        /// </summary>
        public event EventHandler<ExecutionStoppedEventArgs> ExecutionStopped;

        /// <summary>
        /// This event is raised from debugger thread when debugger receives a log message from debuggee operating system thread.
        /// </summary>
        public event EventHandler<LogMessageReceivedEventArgs> LogMessageReceived;

        /// <summary>
        /// This event is raised from debugger thread when active stack frame is changed.
        /// </summary>
        public event EventHandler<StackFrameSwitchedEventArgs> StackFrameSwitched;

        /// <summary>
        /// This event is raised from debugger thread when state is changed due to debugging initiation, break, execution resume or debugging stop.
        /// </summary>
        public event EventHandler<DebuggerStateChangedEventArgs> StateChanged;

        /// <summary>
        /// The base interface sees the same script object as the public ScriptRun property.
        /// </summary>
        IScriptRunBase IScriptDebuggerBase.ScriptRun => scriptRun;

        public IScriptBreakpoints Breakpoints
        {
            get
            {
                // Created lazily and kept for the debugger's lifetime, so breakpoints set before a
                // session are available to LoadStartupBreakpoints.
                if (breakpoints == null) breakpoints = new ScriptBreakpoints(this);
                return breakpoints;
            }
        }

        /// <summary>
        /// If this action is not null, it will be invoked for all debugger events with event method and its arguments passed.
        /// This can be practical when debugger is running in a separate thread and needs to raise events synchronously.
        /// In this case events can be raised not just in original debugger thread but instead this action can be used to marshal this call to the UI thread.
        /// </summary>
        public Action<Delegate> EventsSyncAction { get; set; }

        public string GeneratedModulesPath
        {
            get
            {
                // A value set through the setter wins; null or empty falls back to the TEMP-based
                // default below.
                if (!string.IsNullOrEmpty(generatedModulesPath))
                    return generatedModulesPath;

                // The default directory is recomputed on every read and created if it is missing.
                var path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), ScriptConsts.DefaultModuleGeneratedDirectory);
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                return path;
            }
            set => generatedModulesPath = value;
        }

        public bool IsStarted
        {
            get
            {
                var state = State;
                // Start does not count as started, so commands issued while the process is still
                // launching throw in VerifyIfStarted.
                return state == DebuggerState.Run || state == DebuggerState.Break;
            }
        }

        /// <summary>
        /// Gets or sets script object that will be debugged.
        /// </summary>
        public IScriptRun ScriptRun
        {
            get
            {
                return scriptRun;
            }
            set
            {
                // Assigning the same instance again does nothing.
                if (ReferenceEquals(scriptRun, value))
                    return;
                scriptRun = value;
            }
        }

        public DebuggerState State
        {
            get
            {
                lock (stateLock)
                    return state;
            }
            private set
            {
                // The swap happens under the lock, but logging and RaiseStateChanged run after the
                // lock is released. Handlers can therefore read State without contending for the
                // lock. Setting the same value raises no event.
                var oldState = default(DebuggerState);
                var newState = default(DebuggerState);

                lock (stateLock)
                {
                    if (state == value)
                        return;
                    oldState = state;
                    newState = value;
                    state = value;
                }
                Log($"Old state: {oldState} New state: {newState}");
                RaiseStateChanged(new DebuggerStateChangedEventArgs() { OldState = oldState, NewState = newState });
            }
        }

        /// <summary>
        /// Fixed set of capabilities: call stack, current exception and expression evaluation.
        /// </summary>
        public DebuggerCapabilities Capabilities => DebuggerCapabilities.CallStack
    | DebuggerCapabilities.CurrentException
    | DebuggerCapabilities.ExpressionEvaluation;

        public IExpressionEvaluator ExpressionEvaluator
        {
            get
            {
                if (expressionEvaluator == null)
                {
                    // The evaluator receives a lambda rather than the service itself, so each
                    // evaluation resolves ExpressionEvaluationService at call time.
                    expressionEvaluator = new ExpressionEvaluator(this, this, () => ExpressionEvaluationService);
                }
                return expressionEvaluator;
            }
        }

        public IScopeResolutionService ScopeResolutionService
        {
            get
            {
                if (scopeResolutionService == null)
                {
                    scopeResolutionService = new ScopeResolutionService(this);
                }
                return scopeResolutionService;
            }
        }

        /// <summary>
        /// Gets or sets script modules that will belong to My Code and will be stepped into.
        /// </summary>
        public string[] MyCodeModules
        {
            // Falls back to scriptModules when no explicit list was set; StartAndWaitForTerminate
            // assigns both at session start.
            get => myCodeModules ?? scriptModules;
            set => myCodeModules = value;
        }

        private ExpressionEvaluationService ExpressionEvaluationService
        {
            get
            {
                if (expressionEvaluationService == null)
                {
                    // With no ScriptRun, the language defaults to C#; an unsupported language
                    // throws.
                    var language = ScriptRun?.ScriptLanguage ?? ScriptLanguage.CSharp;
                    switch (language)
                    {
                        case ScriptLanguage.CSharp:
                        case ScriptLanguage.CSharpScriptOnly:
                            // The service captures debuggeeProcess as it is at creation.
                            // Initialize nulls this field so that the next read builds a service
                            // for the new session's process.
                            expressionEvaluationService = new ExpressionEvaluationServiceCSharp(debuggeeProcess, TryGetCurrentManagedFrameForExpressionEvaluation, Log, ScopeResolutionService);
                            break;
                        case ScriptLanguage.VisualBasic:
                        case ScriptLanguage.VisualBasicScriptOnly:
                            expressionEvaluationService = new ExpressionEvaluationServiceVisualBasic(debuggeeProcess, TryGetCurrentManagedFrameForExpressionEvaluation, Log, ScopeResolutionService);
                            break;
                        default:
                            throw Check.GetEnumValueNotSupportedException(language);
                    }
                }
                return expressionEvaluationService;
            }
        }

        private LegacyEvaluatorAdapter LegacyEvaluatorAdapter
        {
            get
            {
                if (legacyEvaluatorAdapter == null)
                {
                    // Backs the three public Evaluate methods. It is created once, with the
                    // service instance current at that moment.
                    legacyEvaluatorAdapter = new LegacyEvaluatorAdapter(this, this, ExpressionEvaluationService);
                }
                return legacyEvaluatorAdapter;
            }
        }

        /// <summary>
        /// Activates thread with specified TID.
        /// </summary>
        /// <param name="threadId"></param>
        /// <returns>
        /// If there is no thread with specified TID, <see cref="ActiveThreadChanged"/> event is raised with <see cref="ActiveThreadChangedEventArgs.ErrorMessage"/> set to string describing reason for failure.
        /// When thread with specified TID is successfully activated, <see cref="ActiveThreadChanged"/> event is raised with thread information.
        /// </returns>
        public void ActivateThread(int threadId)
        {
            VerifyIfStarted();
            ExecuteCommandInDebuggerThread(() =>
            {
                // Searches only threads currently known to the process. Both success and failure
                // are reported through ActiveThreadChanged rather than through a return value.
                var thread = debuggeeProcess.Threads.Cast<MDbgThread>().FirstOrDefault(x => x.Id == threadId);
                if (thread != null)
                    SetActiveThread(thread);
                else RaiseActiveThreadChanged(new ActiveThreadChangedEventArgs { ErrorMessage = $"Thread with ID = {threadId} not found." });
            });
        }

        /// <summary>
        /// Attaches to already running process.
        /// </summary>
        /// <param name="processId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Asynchronous <see cref="Task"/> that completes when attach is complete.</returns>
        public async Task AttachToProcessAsync(int processId, CancellationToken cancellationToken = default)
        {
            await AttachToProcessAsync(processId, StartDebuggingOptions.Default, cancellationToken);
        }

        /// <summary>
        /// Attaches to already running process.
        /// </summary>
        /// <param name="processId"></param>
        /// <param name="options"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Asynchronous <see cref="Task"/> that completes when attach is complete.</returns>
        public async Task AttachToProcessAsync(int processId, StartDebuggingOptions options, CancellationToken cancellationToken = default)
        {
            // A second call while attached returns immediately without error and without changing
            // options.
            if (processAttached)
                return;

            this.options = options;
            processToAttachToId = processId;
            processAttached = true;
            State = DebuggerState.Start;
            // The background thread becomes the debugger thread and runs the whole session until
            // termination.
            new Thread(StartAndWaitForTerminate) { IsBackground = true }.Start();
            // Waits on a pool thread for the debugger thread to finish attaching or to fail.
            await Task.Run(() => attachToProcessEvent.WaitOne(), cancellationToken);
            // An attach failure on the debugger thread is rethrown here to the awaiting caller.
            if (attachToProcessException != null)
                throw attachToProcessException;
        }

        /// <summary>
        /// Pauses asynchronous debuggee execution immediately as if a user hit pause button.
        /// </summary>
        /// <returns>ExecutionStopped event is raised with <see cref="ExecutionStoppedEventArgs.StopReason"/> set to <see cref="ExecutionStopReason.Pause"/> when debuggee stops.</returns>
        public void Break()
        {
            VerifyIfStarted();
            ExecuteCommandInDebuggerThread(() =>
            {
                // State becomes Break before the asynchronous stop has completed. The completion
                // handler then picks a thread with user source (or managed frames) as active and
                // raises ExecutionStopped with Pause.
                currentFrameIndex = null; // discard current frame selection

                State = DebuggerState.Break;
                var waitHandle = debuggeeProcess.AsyncStop();
                SetDebuggeeOperationCompletedHandler(waitHandle,
                    () =>
                    {
                        SetFirstUserThreadAsActive();
                        OnExecutionStopped(ExecutionPositionChangeReason.Break);
                    });
            });
        }

        /// <summary>
        /// Deletes all generated script modules that are saved on disk.
        /// </summary>
        public void ClearTemporaryGeneratedModules()
        {
            // Only files directly in the directory are deleted. Each failed delete is ignored so
            // the remaining files are still tried, and any failure around the directory itself is
            // ignored as well.
            try
            {
                var path = GeneratedModulesPath;
                if (Directory.Exists(path))
                {
                    var directoryInfo = new DirectoryInfo(path);
                    foreach (var fileInfo in directoryInfo.GetFiles())
                    {
                        try
                        {
                            fileInfo.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Continues asynchronous debuggee execution.
        /// </summary>
        /// <returns>ExecutionResumed event is raised if debuggee is able to run.</returns>
        public void Continue()
        {
            VerifyIfStarted();
            // BeforeContinue is raised on the caller's thread before the command is queued.
            RaiseBeforeContinue();
            ExecuteCommandInDebuggerThread(() =>
            {
                currentFrameIndex = null; // discard current frame selection.
                // After an unhandled exception, the debuggee is not resumed and no
                // ExecutionResumed event is raised.
                if (failedOnUnhandledException)
                    return;
                debuggeeProcess.Go();
                State = DebuggerState.Run;
                RaiseExecutionResumed(new ExecutionResumedEventArgs());
            });
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        public void EnableBreakpoint(string filePath, int lineNumber, bool enable)
        {
            VerifyIfStarted();
            ExecuteCommandInDebuggerThread(() =>
            {
                // Only an existing, bound MDbg breakpoint at that file and line changes; otherwise
                // the call does nothing.
                var breakpoint = FindBreakpoint(filePath, lineNumber);
                if (breakpoint == null)
                    return;
                if (!breakpoint.IsBound)
                    return;

                PauseIfNeededAndExecuteAction(() => { breakpoint.Enabled = enable; });
            });
        }

        /// <summary>
        /// Evaluates current exception if any and returns detailed information.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>
        /// Task with <see cref="ExpressionEvaluationResult"/> with all current exception information when current exception is available.
        /// If current exception is not available, <see cref="ExpressionEvaluationResult.IsSuccess"/> will be false.
        /// </returns>
        public Task<ExpressionEvaluationResult> EvaluateCurrentExceptionAsync(CancellationToken cancellationToken = default)
        {
            // None of the three Evaluate methods call VerifyIfStarted; they delegate to the
            // adapter as they are.
            return LegacyEvaluatorAdapter.EvaluateCurrentExceptionAsync(cancellationToken);
        }

        /// <summary>
        /// Evaluates single expression.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns><see cref="ExpressionEvaluationResult"/> with all expression evaluation information.</returns>
        public Task<ExpressionEvaluationResult> EvaluateExpressionAsync(ExpressionEvaluationRequest request, CancellationToken cancellationToken = default)
        {
            return LegacyEvaluatorAdapter.EvaluateExpressionAsync(request, cancellationToken);
        }

        /// <summary>
        /// Evaluates multiple expressions.
        /// </summary>
        /// <param name="requests"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Multiple <see cref="ExpressionEvaluationResult"/> with all expression evaluation information for all specified expressions.</returns>
        public Task<IEnumerable<ExpressionEvaluationResult>> EvaluateExpressionsAsync(IEnumerable<ExpressionEvaluationRequest> requests, CancellationToken cancellationToken = default)
        {
            return LegacyEvaluatorAdapter.EvaluateExpressionsAsync(requests, cancellationToken);
        }

        /// <summary>
        /// Gets current execution position.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>Asynchronous <see cref="Task"/> contating <see cref="ExecutionPosition"/>. If current position could not be detemined, it will be set to null.</returns>
        public async Task<ExecutionPosition> GetExecutionPositionAsync(CancellationToken cancellationToken = default)
        {
            ExecutionPosition result = null;

            Exception exception = null;
            // Task.Run unwraps the Task that ExecuteCommandInDebuggerThread returns, so the await
            // lasts until the command has run on the debugger thread.
            await Task.Run(() =>
            {
                return ExecuteCommandInDebuggerThread(() =>
                {
                    // Returns null when not in Break or after a stack overflow, because stack
                    // walks are skipped in those cases.
                    if (stackOverflowExceptionUnhandled)
                        return;
                    if (State != DebuggerState.Break)
                        return;

                    try
                    {
                        var executionPosition = TryGetCurrentExecutionPosition();
                        if (executionPosition == null)
                            return;
                        result = GetExecutionPositionFromMdbgPosition(executionPosition);
                    }
                    catch (Exception e)
                    {
                        // The exception is captured in the closure and rethrown on the caller's
                        // side. Otherwise ExecuteQueuedDebuggerCommands would only report it
                        // through DebuggerErrorOccured.
                        exception = e;
                    }
                });
            }, cancellationToken);

            if (exception != null)
                throw exception;

            return result;
        }

        /// <summary>
        /// Gets call stack for active thread.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>
        /// Asynchronous <see cref="Task"/> with <see cref="StackFramesRetrievalResult"/> that can contain array of <see cref="StackFrame"/> when current position could be determined and active thread has managed frames.
        /// Otherwise <see cref="StackFramesRetrievalResult.Frames"/> will be empty.
        /// </returns>
        public async Task<StackFramesRetrievalResult> GetStackFramesAsync(CancellationToken cancellationToken = default)
        {
            var result = new StackFramesRetrievalResult();

            Exception exception = null;
            await Task.Run(() =>
            {
                return ExecuteCommandInDebuggerThread(() =>
                {
                    if (stackOverflowExceptionUnhandled)
                        return;
                    if (State != DebuggerState.Break)
                        return;

                    var frames = new List<StackFrame>();
                    try
                    {
                        // Used only to flag the matching frame as IsTop; the walk below covers all
                        // frames of the active thread, native ones included.
                        var topFrame = TryGetTopManagedStackFrame();
                        var frameIndex = 0;
                        // A frame that throws while being described is skipped. Index counts only
                        // the frames added, and SwitchToStackFrame later uses Index to pick from
                        // the active thread's Frames array.
                        foreach (MDbgFrame frame in debuggeeProcess.Threads.Active.Frames)
                        {
                            try
                            {
                                // A frame without a source position or function gets an empty
                                // module name, so IsMyCode is false for it unless Just My Code is
                                // disabled.
                                string moduleName = frame.SourcePosition == null || frame.Function == null ? string.Empty : frame.Function.Module.CorModule.Name;
                                frames.Add(new StackFrame
                                {
                                    Name = frame.ToString(),
                                    Line = frame.SourcePosition?.Line,
                                    IsManaged = frame.IsManaged,
                                    IsMyCode = IsMyCode(moduleName),
                                    IsTop = frame == topFrame,
                                    Index = frameIndex++,
                                    File = frame.SourcePosition == null ? null : frame.SourcePosition.Path
                                });
                            }
                            catch (Exception)
                            {
                            }
                        }
                        result.Frames = frames.ToArray();
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                });
            }, cancellationToken);

            if (exception != null)
                throw exception;

            return result;
        }

        /// <summary>
        /// Gets all threads of debuggee process.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>Array of <see cref="ThreadInfo"/> containing information about all threads of debuggee process.</returns>
        public async Task<ThreadsRetrievalResult> GetThreadsAsync(CancellationToken cancellationToken = default)
        {
            var result = new ThreadsRetrievalResult();

            Exception exception = null;
            await Task.Run(() =>
            {
                return ExecuteCommandInDebuggerThread(() =>
                {
                    if (stackOverflowExceptionUnhandled)
                        return;
                    if (State != DebuggerState.Break)
                        return;

                    try
                    {
                        // Each thread is described by GetThreadInfo, which tolerates per-thread
                        // failures; an exception here comes only from listing the threads.
                        result.Threads = debuggeeProcess.Threads.Cast<MDbgThread>().Select(GetThreadInfo).ToArray();
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                });
            }, cancellationToken);

            if (exception != null)
                throw exception;

            return result;
        }

        /// <summary>
        /// Gets all variables and compile time constants in current scope.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>Array of <see cref="VariableInScope"/> containing information about all variables and compile time constants in current scope.</returns>
        public async Task<VariablesRetrievalResult> GetVariablesInScopeAsync(CancellationToken cancellationToken = default)
        {
            // The state is checked on the caller's thread before queuing; outside Break, an empty
            // result returns without touching the debugger thread.
            if (!IsStarted)
                return new VariablesRetrievalResult();
            if (State != DebuggerState.Break)
                return new VariablesRetrievalResult();

            VariablesRetrievalResult result = null;

            Exception exception = null;
            await Task.Run(() =>
            {
                return ExecuteCommandInDebuggerThread(() =>
                {
                    try
                    {
                        result = ExpressionEvaluationService.GetVariablesInScope();
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                });
            }, cancellationToken);

            if (exception != null)
                throw exception;

            return result;
        }

        /// <summary>
        /// Starts debugging process. Before the process is running attempts to compile the script if it was not compiled and updated.
        /// </summary>
        /// <returns><see cref="IsStarted"/> shall be true upon successful completion.</returns>
        public void StartDebugging()
        {
            StartDebugging(StartDebuggingOptions.Default);
        }

        /// <summary>
        /// Starts debugging process. Before the process is running attempts to compile the script if it was not compiled and updated.
        /// </summary>
        /// <param name="options">Controls behaviour of the debugger.</param>
        /// <returns><see cref="IsStarted"/> shall be true upon successful completion.</returns>
        public void StartDebugging(StartDebuggingOptions options)
        {
            // A null options argument means defaults. A missing script or a session already past
            // None throws before anything changes.
            if (options == null)
                options = StartDebuggingOptions.Default;
            if (ScriptRun == null)
                throw new InvalidOperationException("Script property is null.");
            if (State != DebuggerState.None)
                throw new InvalidOperationException("Debugging is already in progress.");

            this.options = options;
            processToAttachToId = null;

            // The script is switched to out-of-process mode before compiling, so that it runs in a
            // separate debuggee process.
            ScriptRun.ScriptMode = ScriptMode.Outproc;
            // Recompiles only when the script is not compiled, with modules written to
            // GeneratedModulesPath so the debuggee loads them from disk.
            ReinitializeScriptIfNeeded();

            var host = ScriptRun.ScriptHost;
            var compileFailed = host.CompileFailed;
            // If compiling failed, State stays None and no event is raised; the call just returns.
            if (!compileFailed)
            {
                State = DebuggerState.Start;
                // Startup continues on the new background thread, and DebuggingStarted is raised
                // later from there.
                new Thread(StartAndWaitForTerminate) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Executes one statement and stops in the next statement.
        /// If next statement is a method invocation, stops before it's called.
        /// </summary>
        /// <returns>ExecutionStopped event is raised with <see cref="ExecutionStoppedEventArgs.StopReason"/> set to <see cref="ExecutionStopReason.StepComplete"/> when debuggee stops.</returns>
        public void StepInto()
        {
            // StepInto and StepOver both go through Step. BeforeStep is raised synchronously
            // before the command is queued.
            VerifyIfStarted();
            RaiseBeforeStep();
            ExecuteCommandInDebuggerThread(() =>
            {
                Step(true);
            });
        }

        /// <summary>
        /// Sets current execution position to specified line if possible.
        /// Make sure you are setting position within the same method.
        /// </summary>
        /// <param name="lineNumber"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Successfull or failed result.</returns>
        public async Task<Common.Result> TrySetNextStatementAsync(int lineNumber, CancellationToken cancellationToken = default)
        {
            VerifyIfStarted();

            // This failure is what the caller gets when the command returns early, such as outside
            // Break or after a stack overflow.
            var result = Common.Result.Fail("Failed to set next statement.");
            Exception exception = null;
            await Task.Run(() =>
            {
                return ExecuteCommandInDebuggerThread(() =>
                {
                    if (stackOverflowExceptionUnhandled)
                        return;
                    if (State != DebuggerState.Break)
                        return;

                    try
                    {
                        result = TrySetNextStatementImpl(lineNumber);
                        if (result.IsSuccess)
                        {
                            // The cached stack walk must be dropped, or the position read next
                            // would still show the old IP.
                            debuggeeProcess.Threads.Active.InvalidateStackWalker();

                            // If no user-code position can be found after the jump, success is
                            // returned without raising any events.
                            var executionPosition = GetExecutionPositionFromMdbgPosition(TryGetCurrentExecutionPosition());
                            if (executionPosition == null)
                                return;

                            // A Resumed/Stopped pair with StopReason Jump lets listeners move
                            // their current-line marker. The reported line is the requested line,
                            // not one read back from the frame.
                            RaiseExecutionResumed(new ExecutionResumedEventArgs());
                            RaiseExecutionStopped(new ExecutionStoppedEventArgs
                            {
                                Position = new ExecutionPosition
                                {
                                    File = executionPosition.File,
                                    Line = lineNumber,
                                    StartLine = lineNumber,
                                    EndLine = lineNumber
                                },
                                StopReason = ExecutionStopReason.Jump
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                });
            }, cancellationToken);

            if (exception != null)
                throw exception;

            return result;
        }

        /// <summary>
        /// Executes all remaining statements in the current method and stops after the method returns. Has the same effect as using Step Into to move into the method and then using Step Into repeatedly to move through all the statements in the method.
        /// </summary>
        /// <returns>ExecutionStopped event is raised with <see cref="ExecutionStoppedEventArgs.StopReason"/> set to <see cref="ExecutionStopReason.StepComplete"/> when debuggee stops.</returns>
        public void StepOut()
        {
            VerifyIfStarted();
            RaiseBeforeStep();
            ExecuteCommandInDebuggerThread(() =>
            {
                // Unlike Step, StepOut does not check whether the debuggee is already running
                // before issuing the step.
                State = DebuggerState.Run;
                RaiseExecutionResumed(new ExecutionResumedEventArgs());
                var waitHandle = debuggeeProcess.StepOut();
                SetDebuggeeOperationCompletedHandler(waitHandle, () =>
                {
                    OnExecutionStopped(ExecutionPositionChangeReason.StepComplete);
                });
            });
        }

        /// <summary>
        /// Executes one statement and stops in the next statement.
        /// If next statement is a method invocation, method is executed without interruptions and next statement is the returned position.
        /// </summary>
        /// <returns>ExecutionStopped event is raised with <see cref="ExecutionStoppedEventArgs.StopReason"/> set to <see cref="ExecutionStopReason.StepComplete"/> when debuggee stops.</returns>
        public void StepOver()
        {
            VerifyIfStarted();
            RaiseBeforeStep();
            ExecuteCommandInDebuggerThread(() =>
            {
                Step(false);
            });
        }

        /// <summary>
        /// Stops debugging.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>Asynchronous <see cref="Task"/> that completes when debugging is stopped.</returns>
        public async Task StopDebuggingAsync(CancellationToken cancellationToken = default)
        {
            VerifyIfStarted();
            RaiseBeforeStop();
            // BeforeStop is raised on the caller's thread; the actual stop runs as a command on
            // the debugger thread.
            await StopDebuggingImpl(cancellationToken);
        }

        /// <summary>
        /// Switches active stack frame.
        /// </summary>
        /// <param name="frame">Stack frame to switch to.</param>
        /// <returns>StackFrameSwitched event is raised with new active stack frame</returns>
        public void SwitchToStackFrame(StackFrame frame)
        {
            VerifyIfStarted();
            ExecuteCommandInDebuggerThread(() =>
            {
                // The index only changes which frame expression evaluation uses (see
                // TryGetCurrentManagedFrameForExpressionEvaluation); the next resume or stop
                // resets it.
                currentFrameIndex = frame.Index;
                RaiseStackFrameSwitched(new StackFrameSwitchedEventArgs { Frame = frame });
            });
        }

        /// <summary>
        /// Sets new or updates existing breakpoint that will be hit after debuggee hits other breakpoints or steps are performed.
        /// </summary>
        /// <param name="breakpoint">Breakpoint to set.</param>
        public void SetRunToPositionBreakpoint(RunToPositionBreakpoint breakpoint)
        {
            // Before the session is started (including during Start), the breakpoint is stored and
            // created later by LoadStartupBreakpoints.
            if (!IsStarted)
            {
                runToPositionStartupBreakpoint = breakpoint;
                return;
            }

            ExecuteCommandInDebuggerThread(() =>
            {
                // Creating a breakpoint may require the debuggee to be stopped, so a running
                // debuggee is paused briefly around the change.
                PauseIfNeededAndExecuteAction(() =>
                {
                    RecreateRunToPositionBreakpoint(breakpoint);
                });
            });
        }

        public Task ExecuteCommandInDebuggerThread(Action action)
        {
            // Wraps the action so it returns null, and uses the delegate's method name as the
            // diagnostic name in the log.
            return ExecuteCommandInDebuggerThread<object>(() =>
            {
                action();
                return null;
            }, action.Method.Name);
        }

        /// <summary>
        /// Same as ExecuteCommandInDebuggerThread, but an exception thrown by the action is carried
        /// back and rethrown to the awaiting caller instead of going to DebuggerErrorOccured.
        /// </summary>
        public async Task ExecuteCommandInDebuggerThreadAndMarshalException(Action action)
        {
            Exception exception = null;
            await ExecuteCommandInDebuggerThread<object>(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    exception = e;
                }
                return null;
            }, action.Method.Name);
            if (exception != null)
                throw exception;
        }

        internal void AddBreakpoint(string filePath, int lineNumber)
        {
            VerifyIfStarted();
            ExecuteCommandInDebuggerThread(() =>
            {
                // The full path is stored, so FindBreakpoint, which compares with
                // Path.GetFullPath, can match it later.
                PauseIfNeededAndExecuteAction(() => debuggeeProcess.Breakpoints.CreateBreakpoint(Path.GetFullPath(filePath), lineNumber));
            });
        }

        internal void RemoveBreakpoint(string filePath, int lineNumber)
        {
            VerifyIfStarted();
            ExecuteCommandInDebuggerThread(() =>
            {
                var breakpoint = FindBreakpoint(filePath, lineNumber);
                if (breakpoint == null)
                    return;
                PauseIfNeededAndExecuteAction(() => breakpoint.Delete());
            });
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Every Raise method goes through SyncRaiseEvent, so EventsSyncAction can marshal all
        /// events to another thread. Each is virtual so subclasses can intercept.
        /// </summary>
        protected virtual void RaiseBeforeContinue()
        {
            SyncRaiseEvent(() => BeforeContinue?.Invoke(this, EventArgs.Empty));
        }

        protected virtual void RaiseBeforeStep()
        {
            SyncRaiseEvent(() => BeforeStep?.Invoke(this, EventArgs.Empty));
        }

        protected virtual void RaiseBeforeStop()
        {
            SyncRaiseEvent(() => BeforeStop?.Invoke(this, EventArgs.Empty));
        }

        protected virtual void RaiseActiveThreadChanged(ActiveThreadChangedEventArgs e)
        {
            SyncRaiseEvent(() => ActiveThreadChanged?.Invoke(this, e));
        }

        protected virtual void RaiseDebuggerErrorOccured(DebuggerErrorOccuredEventArgs e)
        {
            SyncRaiseEvent(() => DebuggerErrorOccured?.Invoke(this, e));
        }

        protected virtual void RaiseDebuggingStarted(DebuggingStartedEventArgs e)
        {
            SyncRaiseEvent(() => DebuggingStarted?.Invoke(this, e));
        }

        protected virtual void RaiseDebuggingStopped(DebuggingStoppedEventArgs e)
        {
            SyncRaiseEvent(() => DebuggingStopped?.Invoke(this, e));
        }

        protected virtual void RaiseExecutionResumed(ExecutionResumedEventArgs e)
        {
            SyncRaiseEvent(() => ExecutionResumed?.Invoke(this, e));
        }

        protected virtual void RaiseExecutionStopped(ExecutionStoppedEventArgs e)
        {
            SyncRaiseEvent(() => ExecutionStopped?.Invoke(this, e));
        }

        protected virtual void RaiseLogMessageReceived(LogMessageReceivedEventArgs e)
        {
            SyncRaiseEvent(() => LogMessageReceived?.Invoke(this, e));
        }

        protected virtual void RaiseStackFrameSwitched(StackFrameSwitchedEventArgs e)
        {
            SyncRaiseEvent(() => StackFrameSwitched?.Invoke(this, e));
        }

        protected virtual void RaiseStateChanged(DebuggerStateChangedEventArgs e)
        {
            SyncRaiseEvent(() => StateChanged?.Invoke(this, e));
        }

        private static bool AreSourcePositionsEqual(MDbgSourcePosition a, MDbgSourcePosition b)
        {
            // A null on either side counts as unequal. A step from or to an unknown position
            // therefore never looks like a step that stayed put.
            if (a == null || b == null)
                return false;
            return a.Line == b.Line && string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);
        }

        private static MDbgBreakpoint FindBreakpoint(MDbgBreakpointCollection breakpoints, string filePath, int lineNumber)
        {
            // Only line-number breakpoints are considered. The file is compared as a full path,
            // ignoring case, so "script.cs" relative to the working directory matches
            // "C:\Work\Script.cs" when both resolve to the same path. The first match wins.
            return breakpoints.Cast<MDbgBreakpoint>()
                .FirstOrDefault(x =>
                {
                    var lineNumberLocation = x.Location as BreakpointLineNumberLocation;
                    if (lineNumberLocation != null && string.Equals(lineNumberLocation.FileName, Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase) && lineNumberLocation.LineNumber == lineNumber)
                        return true;
                    return false;
                });
        }

        private static string GetCurrentlyExecutedFunctionName(MDbgProcess process)
        {
            // Returns null when there is no active thread, no current frame (that exception is
            // swallowed) or no function. Step compares these names to detect a change of function.
            if (!process.Threads.HaveActive)
                return null;
            var frame = default(MDbgFrame);
            try
            {
                frame = process.Threads.Active.CurrentFrame;
            }
            catch (MDbgNoCurrentFrameException)
            {
            }
            if (frame == null)
                return null;
            var function = frame.Function;
            if (function == null)
                return null;
            return function.FullName;
        }

        private static bool IsPositionOnActiveBreakpoint(MDbgBreakpointCollection breakpoints, MDbgSourcePosition position)
        {
            if (position == null)
                return false;
            var breakpoint = FindBreakpoint(breakpoints, position.Path, position.Line);
            if (breakpoint == null)
                return false;
            // Only a bound and enabled breakpoint counts; an unbound or disabled breakpoint at the
            // same line does not.
            return breakpoint.IsBound && breakpoint.Enabled;
        }

        private Common.Result TrySetNextStatementImpl(int lineNumber)
        {
            if (!debuggeeProcess.Threads.HaveActive)
                return Common.Result.Fail("Process has no active threads.");
            // Uses the active thread's current frame, not a frame chosen through
            // SwitchToStackFrame.
            var frame = debuggeeProcess.Threads.Active.CurrentFrame;
            if (frame == null)
                return Common.Result.Fail("Process has no current frame.");
            var function = frame.Function;
            if (function == null)
                return Common.Result.Fail("Process has no current function.");
            // The line is mapped to an IP inside the current function only, so a line in another
            // method fails at this step.
            if (!function.GetIPFromLine(lineNumber, out int ip))
                return Common.Result.Fail("Failed to get IP from line. Make sure you are setting next statement withing the same function, and there is a statement in the specified line.");
            // The runtime's error code is turned into readable text through Win32Exception.
            if (!frame.CorFrame.CanSetIP(ip, out int errorCode))
                return Common.Result.Fail(new Win32Exception(errorCode).Message);
            frame.CorFrame.SetIP(ip);
            return Common.Result.Ok();
        }

        private void SynchronizeBreakpointsState()
        {
            // Re-applies the user-side enabled flag wherever the underlying runtime breakpoints
            // disagree with it. For example, Enabled = true over two runtime breakpoints, one
            // active and one not, gives isActive = false, so Enabled is set again. With both
            // active, isActive = true and isInactive = false = !true, so nothing changes.
            foreach (Breakpoint breakpoint in Breakpoints.Breakpoints)
            {
                var mdbgBreakpoint = FindBreakpoint(breakpoint.FilePath, breakpoint.LineNumber);
                // Unbound breakpoints are skipped; they are checked again after the next module
                // load.
                if (mdbgBreakpoint == null || !mdbgBreakpoint.IsBound)
                    continue;
                var corBreakpoints = mdbgBreakpoint.CorBreakpoints.Cast<CorBreakpoint>();
                var isActive = corBreakpoints.All(x => x.IsActive);
                var isInactive = corBreakpoints.All(x => !x.IsActive);
                if (isActive != breakpoint.Enabled || isInactive != !breakpoint.Enabled)
                    mdbgBreakpoint.Enabled = breakpoint.Enabled;
            }
        }

        private void DispatchCommandsUntilTermination()
        {
            while (true)
            {
                var waitHandles = default(WaitHandle[]);
                // With no pending debuggee operation, the loop waits for queued commands. With one
                // pending, it waits for its completion or its cancellation instead, so commands
                // are not run while the debuggee is mid-operation.
                if (debuggeeOperationCompletionEvent == null)
                    waitHandles = new[] { debuggerResetEvent, debuggerCommandAvailableEvent };
                else waitHandles = new[] { debuggerResetEvent, debuggeeOperationCompletionEvent, cancelOperationCompletionWaitEvent };

                int waitHandleIndex = WaitHandle.WaitAny(waitHandles);

                switch (waitHandleIndex)
                {
                    // The reset event ends the loop, and StartAndWaitForTerminate then tears the
                    // session down.
                    case 0:
                        {
                            return;
                        }
                    case 1:
                        {
                            if (debuggeeOperationCompletionEvent == null)
                            {
                                ExecuteQueuedDebuggerCommands();
                            }
                            else
                            {
                                // Cleared before the handler runs, so the handler may install a
                                // new pending operation, as Step does when it steps again.
                                debuggeeOperationCompletionEvent = null;

                                if (debuggeeOperationCompletionHandler != null)
                                {
                                    var handler = debuggeeOperationCompletionHandler;
                                    debuggeeOperationCompletionHandler();

                                    // The handler reference is cleared only if the handler did not
                                    // replace itself. A chained handler installed during the call
                                    // survives for the next completion.
                                    if (handler == debuggeeOperationCompletionHandler)
                                        debuggeeOperationCompletionHandler = null;
                                }
                            }
                            break;
                        }
                    case 2:
                        {
                            // A cancelled wait drops the pending operation without running its
                            // handler.
                            debuggeeOperationCompletionEvent = null;
                            break;
                        }
                }
            }
        }

        private void DispatchDebugEvent(CustomPostCallbackEventArgs e)
        {
            // Callback types without a case here are only logged.
            Log($"Debug Event: {e.CallbackType}");

            switch (e.CallbackType)
            {
                case ManagedCallbackType.OnBreakpoint:
                    OnBreakpoint((CorBreakpointEventArgs)e.CallbackArgs);
                    break;

                case ManagedCallbackType.OnBreak:
                    OnBreak();
                    break;

                case ManagedCallbackType.OnException:
                    OnException((CorExceptionEventArgs)e.CallbackArgs);
                    break;

                case ManagedCallbackType.OnProcessExit:
                    // Process exit goes through the same stop path as a user-requested stop;
                    // processReset makes a repeated stop a no-op.
                    StopDebuggingImpl().Wait();
                    break;

                case ManagedCallbackType.OnModuleLoad:
                    OnModuleLoad((CorModuleEventArgs)e.CallbackArgs);
                    break;

                case ManagedCallbackType.OnLogMessage:
                    OnLogMessage((CorLogMessageEventArgs)e.CallbackArgs);
                    break;
            }
        }

        private Task<T> ExecuteCommandInDebuggerThread<T>(Func<T> action, string name)
        {
            var result = default(T);
            var actionCompletedEvent = new AutoResetEvent(false);
            // On the debugger thread, the action runs inline, which avoids waiting on a queue that
            // only this thread drains.
            if (Thread.CurrentThread.ManagedThreadId == debuggerThreadId)
            {
                action();
                actionCompletedEvent.Set();
            }
            else
            {
                // Enqueue is done under the queue lock because other threads enqueue while the
                // debugger thread dequeues.
                lock (debuggerCommandsQueue)
                {
                    debuggerCommandsQueue.Enqueue(new DebuggerCommand
                    {
                        Action = () => result = action(),
                        ActionCompletedEvent = actionCompletedEvent,
                        DiagnosticName = name
                    });
                }
                debuggerCommandAvailableEvent.Set();
            }

            var tcs = new TaskCompletionSource<T>();
            // A one-shot thread-pool wait turns the completion event into Task completion. The
            // result is read from the closure after the event fires, and the registration is
            // released once the task finishes.
            var rwh = ThreadPool.RegisterWaitForSingleObject(actionCompletedEvent, (state1, timedOut) => tcs.TrySetResult(result), null, Timeout.Infinite, true);
            var task = tcs.Task;
            task.ContinueWith(_ => rwh.Unregister(null));
            return task;
        }

        private void ExecuteQueuedDebuggerCommands()
        {
            while (true)
            {
                var command = default(DebuggerCommand);
                lock (debuggerCommandsQueue)
                {
                    if (debuggerCommandsQueue.Count == 0)
                        break;
                    // If a previous command started a debuggee operation, draining stops here. The
                    // event is re-set so the remaining commands run after that operation
                    // completes.
                    if (debuggeeOperationCompletionEvent != null)
                    {
                        debuggerCommandAvailableEvent.Set();
                        break;
                    }
                    command = debuggerCommandsQueue.Dequeue();
                }

                Log("Executing command: " + command.DiagnosticName);
                try
                {
                    command.Action();
                }
                catch (Exception e)
                {
                    // A failing command is reported through DebuggerErrorOccured instead of
                    // stopping the loop, and its completion event is still set below.
                    RaiseDebuggerErrorOccured(new DebuggerErrorOccuredEventArgs { Exception = e });
                }
                Log("Finished command: " + command.DiagnosticName);

                if (command.ActionCompletedEvent != null)
                    command.ActionCompletedEvent.Set();
            }
        }

        private void ExecutionPositionChanged(MDbgSourcePosition executionPosition, ExecutionPositionChangeReason reason)
        {
            // Any stop removes the run-to-position breakpoint, whatever the position or reason,
            // which makes it one-shot.
            if (runToPositionBreakpoint != null)
                DeleteRunToPositionBreakpoint();
        }

        private MDbgBreakpoint FindBreakpoint(string filePath, int lineNumber)
        {
            return FindBreakpoint(debuggeeProcess.Breakpoints, filePath, lineNumber);
        }

        private string GetCallStackString(CorThread thread, string linePrefix)
        {
            try
            {
                // Each frame becomes one line with the given prefix. Frames that fail to format
                // are skipped, and any wider failure yields an empty string.
                var frames = debuggeeProcess.Threads.Lookup(thread).Frames;
                var result = new StringBuilder();
                foreach (MDbgFrame frame in frames)
                {
                    try
                    {
                        result.AppendLine(linePrefix + frame.ToString());
                    }
                    catch (Exception)
                    {
                    }
                }
                return result.ToString();
            }
            catch
            {
            }
            return string.Empty;
        }

        private ExecutionPosition GetExecutionPositionFromMdbgPosition(MDbgSourcePosition position)
        {
            // A null position maps to null, which callers treat as "position unknown".
            if (position == null)
                return null;
            return new ExecutionPosition
            {
                Line = position.Line,
                StartColumn = position.StartColumn,
                EndColumn = position.EndColumn,
                StartLine = position.StartLine,
                EndLine = position.EndLine,
                File = position.Path
            };
        }

        private string GetExeParameters()
        {
            // Arguments are joined with spaces, and any argument containing a space is wrapped in
            // quotes. For example, ["a b", "c"] gives "\"a b\" c".
            if (options.Arguments == null)
                return string.Empty;
            return string.Join(" ", options.Arguments.Select(x => x.Contains(" ") ? "\"" + x + "\"" : x));
        }

        private MDbgThread GetFirstThreadWithManagedFrames()
        {
            // A thread whose frames cannot be read (COMException) is passed over. Only managed
            // frames with a named function count.
            return debuggeeProcess.Threads.Cast<MDbgThread>().FirstOrDefault(x =>
            {
                var frames = default(IEnumerable<MDbgFrame>);
                try
                {
                    frames = x.Frames;
                }
                catch (COMException)
                {
                    return false;
                }
                return frames.Any(f => f.IsManaged && f.Function != null && !string.IsNullOrEmpty(f.Function.FullName));
            });
        }

        private MDbgThread GetFirstThreadWithSourcePosition()
        {
            // Preferred over GetFirstThreadWithManagedFrames because it requires a frame whose
            // source file exists on disk.
            return debuggeeProcess.Threads.Cast<MDbgThread>().FirstOrDefault(x =>
            {
                var frames = default(IEnumerable<MDbgFrame>);
                try
                {
                    frames = x.Frames;
                }
                catch (COMException)
                {
                    return false;
                }
                return frames.Any(f => f.SourcePosition != null && File.Exists(f.SourcePosition.Path));
            });
        }

        private ExecutionStopReason GetStopReason(ExecutionPositionChangeReason reason)
        {
            // ExceptionOccured has no case here and falls through to the throwing default.
            switch (reason)
            {
                case ExecutionPositionChangeReason.Break:
                    return ExecutionStopReason.Pause;
                case ExecutionPositionChangeReason.BreakpointHit:
                    return ExecutionStopReason.BreakpointHit;
                case ExecutionPositionChangeReason.StepComplete:
                    return ExecutionStopReason.StepComplete;
                case ExecutionPositionChangeReason.ExceptionUnhandled:
                    return ExecutionStopReason.ExceptionUnhandled;
                default:
                    throw new Exception();
            }
        }

        private ThreadInfo GetThreadInfo(MDbgThread thread)
        {
            // Title falls back to the current (or last listed) frame's text when the thread has no
            // user-code frame. Any failure leaves the defaults, so one bad thread does not break
            // GetThreadsAsync.
            var title = string.Empty;
            var position = default(MDbgSourcePosition);
            var hasNoManagedFrames = false;
            try
            {
                var frame = TryGetTopUserCodeStackFrame(thread);
                if (frame != null)
                {
                    position = frame.SourcePosition;
                    title = position == null ? "(No source position information)" : position.ToString();
                }
                else
                {
                    var mdbgFrame = thread.HaveCurrentFrame ? thread.CurrentFrame : thread.Frames.LastOrDefault();
                    title = mdbgFrame == null ? "(No source position information)" : mdbgFrame.ToString();
                    // Reported only on the fallback path, where no user-code frame was found.
                    hasNoManagedFrames = !thread.Frames.Any(x => x.IsManaged && x.Function != null);
                }
            }
            catch (Exception)
            {
            }
            // With no active thread, -1 is compared against the thread id, so IsActive is false
            // for every thread.
            return new ThreadInfo
            {
                Title = title,
                ThreadId = thread.Id,
                IsActive = thread.Id == (debuggeeProcess.Threads.HaveActive ? debuggeeProcess.Threads.Active.Id : -1),
                Line = position?.Line,
                File = position?.Path,
                HasNoManagedFrames = hasNoManagedFrames
            };
        }

        private void Initialize()
        {
            // Runs at the start and in the finally block of StartAndWaitForTerminate, both on the
            // debugger thread. That is why debuggerThreadId is set to the current thread and why
            // queued commands from a previous session are dropped.
            expressionEvaluationService = null;
            currentFrameIndex = null;
            failedOnUnhandledException = false;
            processReset = false;
            debuggerThreadId = Thread.CurrentThread.ManagedThreadId;
            debuggerCommandsQueue.Clear();
            cancelOperationCompletionWaitEvent.Reset();
            debuggeeOperationCompletionEvent = null;
            debuggeeProcess = null;
            debuggeeOperationCompletionHandler = null;
            scriptModules = null;
            myCodeModules = null;
            processId = 0;
            runToPositionBreakpoint = null;
            stackOverflowExceptionUnhandled = false;
            skipBreakpointOnStepWorkaround = false;
            lineCountBySourceFilePath.Clear();
        }

        private bool IsEntryBreakpoint(CorBreakpoint breakpoint)
        {
            var entryBreakpoint = debuggeeProcess.EntryBreakpoint;
            // The entry breakpoint exists only in launch mode and is deleted once hit, so this is
            // false afterwards.
            return entryBreakpoint != null && entryBreakpoint.CorBreakpoint.Equals(breakpoint);
        }

        private bool IsMyCode(string moduleName)
        {
            // With Just My Code disabled, every module counts as user code, which makes every
            // frame with an existing source file a user-code frame.
            if (options.DisableJustMyCode)
                return true;
            if (MyCodeModules == null)
                return false;
            // Module names are compared by file name without extension, ignoring case;
            // "C:\Temp\Script.dll" matches a listed "script.exe".
            var name = Path.GetFileNameWithoutExtension(moduleName);
            var result = MyCodeModules.Any(mn => name.Equals(Path.GetFileNameWithoutExtension(mn), StringComparison.OrdinalIgnoreCase));
            return result;
        }

        private bool IsRunToPositionBreakpoint(CorBreakpoint breakpoint)
        {
            return runToPositionBreakpoint != null && runToPositionBreakpoint.CorBreakpoint.Equals(breakpoint);
        }

        private void RecreateRunToPositionBreakpoint(RunToPositionBreakpoint breakpoint)
        {
            if (runToPositionBreakpoint != null)
                DeleteRunToPositionBreakpoint();
            // Only one run-to-position breakpoint exists at a time; any previous one is deleted
            // first.
            runToPositionBreakpoint = debuggeeProcess.Breakpoints.CreateBreakpoint(Path.GetFullPath(breakpoint.FilePath), breakpoint.LineNumber);
        }

        private void LoadStartupBreakpoints()
        {
            var process = debuggeeProcess;

            // The startup run-to-position request is applied once and then forgotten.
            if (runToPositionStartupBreakpoint != null)
            {
                RecreateRunToPositionBreakpoint(runToPositionStartupBreakpoint);
                runToPositionStartupBreakpoint = null;
            }

            foreach (Breakpoint breakpoint in Breakpoints.Breakpoints)
            {
                // A breakpoint is created for every user breakpoint. Its Enabled flag is applied
                // only if it bound at once; others are handled by SynchronizeBreakpointsState on
                // later module loads.
                MDbgBreakpoint mdbgBreakpoint = process.Breakpoints.CreateBreakpoint(Path.GetFullPath(breakpoint.FilePath), breakpoint.LineNumber);
                if (mdbgBreakpoint.IsBound)
                    mdbgBreakpoint.Enabled = breakpoint.Enabled;
            }
        }

        private void Log(string message)
        {
            log.Log(message);
        }

        private void OnBreak()
        {
            ExecuteCommandInDebuggerThread(() =>
            {
                // Runs as a command, so the stop is reported from the debugger thread with the
                // frame selection reset.
                currentFrameIndex = null; // discard current frame selection

                OnExecutionStopped(ExecutionPositionChangeReason.Break);
            });
        }

        private void OnBreakpoint(CorBreakpointEventArgs e)
        {
            ExecuteCommandInDebuggerThread(() =>
            {
                var breakpoint = e.Breakpoint;
                // Entry and run-to-position breakpoints are checked before ordinary hits because
                // each has its own follow-up handling.
                if (IsEntryBreakpoint(breakpoint))
                {
                    OnEntryBreakpointHit();
                    return;
                }
                if (IsRunToPositionBreakpoint(breakpoint))
                {
                    OnRunToPositionBreakpointHit();
                    return;
                }

                OnBreakpointHit();
            });
        }

        private void OnBreakpointHit()
        {
            currentFrameIndex = null; // discard current frame selection

            var executionPosition = TryGetCurrentExecutionPosition();
            // When the preceding step already stopped on this breakpoint, the debuggee is resumed
            // at once, and the wait makes sure it is running before the command ends.
            if (skipBreakpointOnStepWorkaround)
            {
                skipBreakpointOnStepWorkaround = false;
                debuggeeProcess.Go().WaitOne();
            }
            else if (executionPosition == null || string.IsNullOrEmpty(executionPosition.Path) || !File.Exists(executionPosition.Path))
            {
                // A hit with no user-code position whose source exists on disk is not reported;
                // the debuggee just keeps running.
                debuggeeProcess.Go();
            }
            else
            {
                State = DebuggerState.Break;
                ExecutionPositionChanged(executionPosition, ExecutionPositionChangeReason.BreakpointHit);
                RaiseExecutionStopped(new ExecutionStoppedEventArgs
                {
                    Position = GetExecutionPositionFromMdbgPosition(executionPosition),
                    StopReason = ExecutionStopReason.BreakpointHit
                });
            }
        }

        private void OnEntryBreakpointHit()
        {
            var debuggeeProcess = this.debuggeeProcess;
            // The entry breakpoint is removed and disabled, so the entry stop happens only once
            // per launch.
            if (debuggeeProcess.EntryBreakpoint != null)
            {
                debuggeeProcess.EntryBreakpoint.Delete();
                debuggeeProcess.EntryBreakpoint = null;
                debuggeeProcess.EnableUserEntryBreakpoint = false;
            }
            // In attach mode, breakpoints were already loaded by StartAndWaitForTerminate, so only
            // launch mode loads them here.
            if (!processToAttachToId.HasValue)
                LoadStartupBreakpoints();

            if (options.BreakOnStart)
            {
                var executionPosition = TryGetCurrentExecutionPosition();
                // With BreakOnStart, if the entry point has no user source, the debugger
                // single-steps until user code appears. If the debuggee exits meanwhile,
                // DebuggingStarted is never raised.
                if (executionPosition == null) // if entry position is not source breakpoint, try to find one.
                {
                    StepIntoUntilUserCodeAvailable();
                    if (!debuggeeProcess.IsAlive)
                        return;
                }

                RaiseDebuggingStarted(new DebuggingStartedEventArgs());
                // The first user-code position is then reported like an ordinary breakpoint hit.
                OnBreakpointHit();
            }
            else
            {
                debuggeeProcess.Go();
                State = DebuggerState.Run;
                RaiseDebuggingStarted(new DebuggingStartedEventArgs());
            }
        }

        private void StepIntoUntilUserCodeAvailable()
        {
            // The loop has a time limit of DebuggerConsts.WaitForUserCodeInSeconds. Past it, the
            // exception propagates out of the current command to the command's caller or error
            // path.
            var sufficientTimeout = TimeSpan.FromSeconds(DebuggerConsts.WaitForUserCodeInSeconds);
            var timer = new Stopwatch();
            timer.Start();
            while (debuggeeProcess.IsAlive && TryGetCurrentExecutionPosition() == null)
            {
                debuggeeProcess.StepInto(false).WaitOne();
                if (timer.Elapsed > sufficientTimeout)
                    throw new Exception("Unable to step until user script entry point is found.");
            }
        }

        private void OnException(CorExceptionEventArgs e)
        {
            // Only unhandled exceptions stop the debuggee here; first-chance exceptions are
            // ignored.
            if (e.Unhandled)
                OnExceptionUnhandled(e);
        }

        private void OnExceptionOccured(CorExceptionEventArgs e)
        {
            ExecuteCommandInDebuggerThread(() =>
            {
                var waitHandle = debuggeeProcess.AsyncStop();
                SetDebuggeeOperationCompletedHandler(waitHandle,
                    () =>
                    {
                        if (e.Thread.CurrentException == null)
                            return;

                        var exception = new MDbgValue(debuggeeProcess, e.Thread.CurrentException);
                        var type = exception.TypeName;
                        // A missing-file exception whose file name contains that assembly name is
                        // resumed silently. The name and message are read from the exception
                        // object's private fields.
                        if (type == "System.IO.FileNotFoundException")
                        {
                            var fileName = exception.GetField("_fileName").GetStringValue(false);
                            if (fileName.IndexOf("System.Web.Http.XmlSerializer") >= 0)
                            {
                                debuggeeProcess.Go();
                                return;
                            }
                        }
                        var message = exception.GetField("_message").GetStringValue(false);
                        OnExecutionStopped(ExecutionPositionChangeReason.ExceptionOccured, new ExceptionDescription
                        {
                            ExceptionEvaluationExpression = "$exception",
                            ExceptionType = type,
                            Message = message,
                        });
                    });
            });
        }

        private void OnExceptionUnhandled(CorExceptionEventArgs e)
        {
            // The flag is set on the callback's thread before any queued work runs, so a Continue
            // already in the queue does nothing.
            failedOnUnhandledException = true;
            ExecuteCommandInDebuggerThread(() =>
            {
                var waitHandle = debuggeeProcess.AsyncStop();
                SetDebuggeeOperationCompletedHandler(waitHandle,
                    () =>
                    {
                        var exception = new MDbgValue(debuggeeProcess, e.Thread.CurrentException);
                        unhandledExceptionObject = exception;
                        var message = exception.GetField("_message").GetStringValue(false);
                        var type = exception.TypeName;
                        // An execution-engine exception with no user-code position ends the
                        // session instead of reporting a stop; the returned task is not awaited.
                        if (type == "System.ExecutionEngineException" && TryGetCurrentExecutionPosition() == null)
                        {
                            StopDebuggingAsync();
                            return;
                        }
                        // After a stack overflow, stack inspection commands return early (see
                        // stackOverflowExceptionUnhandled).
                        stackOverflowExceptionUnhandled = type == "System.StackOverflowException";
                        OnExecutionStopped(ExecutionPositionChangeReason.ExceptionUnhandled, new ExceptionDescription
                        {
                            ExceptionEvaluationExpression = "$exception",
                            ExceptionType = type,
                            Message = message,
                        });
                    });
            });
        }

        private MDbgSourcePosition OnExecutionStopped(ExecutionPositionChangeReason reason, ExceptionDescription exception = null)
        {
            // Reads the current user-code position and then reports it; the overload below is used
            // directly when the caller already has the position.
            State = DebuggerState.Break;
            var executionPosition = TryGetCurrentExecutionPosition();
            return OnExecutionStopped(reason, executionPosition, exception);
        }

        private MDbgSourcePosition OnExecutionStopped(ExecutionPositionChangeReason reason, MDbgSourcePosition executionPosition, ExceptionDescription exception = null)
        {
            State = DebuggerState.Break;
            // The run-to-position breakpoint is cleared before listeners hear about the stop.
            ExecutionPositionChanged(executionPosition, reason);
            RaiseExecutionStopped(new ExecutionStoppedEventArgs
            {
                Position = GetExecutionPositionFromMdbgPosition(executionPosition),
                StopReason = GetStopReason(reason),
                Exception = exception
            });
            return executionPosition;
        }

        private void OnLogMessage(CorLogMessageEventArgs e)
        {
            // Log messages from the debuggee are forwarded from the debugger thread as
            // LogMessageReceived.
            ExecuteCommandInDebuggerThread(() =>
            {
                RaiseLogMessageReceived(new LogMessageReceivedEventArgs { Message = e.Message });
            });
        }

        private void OnModuleLoad(CorModuleEventArgs callbackArgs)
        {
            var moduleName = callbackArgs.Module.Name;
            // Just My Code status is set on the module inside the callback itself, before any
            // queued work, so stepping treats the module as user code from the start.
            if (!options.DisableJustMyCode && IsMyCode(moduleName))
                callbackArgs.Module.SetJmcStatus(true, null);

            ExecuteCommandInDebuggerThread(() =>
            {
                // When the loaded module is the process executable and no entry breakpoint exists,
                // breakpoints are loaded and the session is reported as started here rather than
                // in OnEntryBreakpointHit.
                if (moduleName != null && Path.GetFileName(debuggeeProcess.Name) == Path.GetFileName(moduleName) && debuggeeProcess.EntryBreakpoint == null)
                {
                    LoadStartupBreakpoints();
                    State = DebuggerState.Run;
                    RaiseDebuggingStarted(new DebuggingStartedEventArgs());
                }

                // Runs after every module load, so breakpoints that bind to newly loaded code get
                // the user's enabled flag.
                SynchronizeBreakpointsState();
            });
        }

        private void OnRunToPositionBreakpointHit()
        {
            // The one-shot breakpoint is deleted first; the hit is then handled like any user
            // breakpoint, including the skip and no-source cases.
            DeleteRunToPositionBreakpoint();
            OnBreakpointHit();
        }

        private void DeleteRunToPositionBreakpoint()
        {
            // Callers check runToPositionBreakpoint for null before calling this.
            runToPositionBreakpoint.Delete();
            runToPositionBreakpoint = null;
        }

        private void PauseIfNeededAndExecuteAction(Action action)
        {
            // Changing breakpoints needs a stopped debuggee. A running one is stopped, changed and
            // resumed inside the completion handler, so State passes through Break back to Run.
            if (debuggeeProcess.IsRunning)
            {
                var waitHandle = debuggeeProcess.AsyncStop();
                SetDebuggeeOperationCompletedHandler(waitHandle,
                    () =>
                    {
                        State = DebuggerState.Break;
                        action();
                        debuggeeProcess.Go();
                        State = DebuggerState.Run;
                    });
            }
            else
            {
                action();
            }
        }

        private bool ReinitializeScriptIfNeeded()
        {
            // Returns true only when a compile happened and succeeded. Cached scope data is reset
            // first because compiling produces new modules.
            if (!ScriptRun.Compiled)
            {
                scopeResolutionService?.Reset();
                ScriptRun.ScriptHost.GenerateModulesOnDisk = true;
                ScriptRun.ScriptHost.ModulesDirectoryPath = GeneratedModulesPath;
                if (ScriptRun.Compile())
                    return true;
            }
            return false;
        }

        private void SetActiveThread(MDbgThread thread)
        {
            // The previous thread is described before switching, so the event carries both the old
            // and the new active thread.
            ThreadInfo prevThread = debuggeeProcess.Threads.HaveActive ? GetThreadInfo(debuggeeProcess.Threads.Active) : null;
            debuggeeProcess.Threads.Active = thread;
            RaiseActiveThreadChanged(new ActiveThreadChangedEventArgs
            {
                ActivatedThread = GetThreadInfo(thread),
                DeactivatedThread = prevThread
            });
        }

        private void SetDebuggeeOperationCompletedHandler(WaitHandle completionEvent, Action handler)
        {
            // Only one debuggee operation can be pending; a new call replaces the previous handle
            // and handler.
            debuggeeOperationCompletionHandler = handler;
            debuggeeOperationCompletionEvent = completionEvent;
        }

        private void SetFirstUserThreadAsActive()
        {
            // Prefers a thread with user source on disk, then one with named managed frames. If
            // neither exists, the active thread stays unchanged.
            var thread = GetFirstThreadWithSourcePosition();
            if (thread == null)
            {
                thread = GetFirstThreadWithManagedFrames();
                if (thread == null)
                    return;
            }
            SetActiveThread(thread);
        }

        private void StartAndWaitForTerminate()
        {
            try
            {
                // The previous attach error is cleared and all per-session state is reset on this
                // thread, which also makes it the debugger thread.
                attachToProcessException = null;
                Initialize();
                var processFileName = string.Empty;
                // The executable is chosen in order: the attached process's main module, then the
                // configured host application, then the script host's executable.
                if (processToAttachToId.HasValue)
                    processFileName = Process.GetProcessById(processToAttachToId.Value).MainModule.FileName;
                else if (!string.IsNullOrEmpty(options.HostApplication))
                    processFileName = options.HostApplication;
                else if (ScriptRun != null)
                    processFileName = ScriptRun?.ScriptHost.ExecutableModulePath;

                // Taken from options, so null here makes MyCodeModules fall back to scriptModules.
                MyCodeModules = options.MyCodeModules;
                scriptModules = scriptRun == null ? null : new[] { scriptRun.ScriptHost.ExecutableModulePath };

                var parameters = GetExeParameters();

                Version minVersion = null;
                // The engine targets .NET Core only when the script host says it references that
                // runtime; minVersion receives the minimum version it requires.
                bool useLatestDotNetCore = ScriptRun != null && ScriptRun.ScriptHost.ReferencesDotNetCoreRuntime(out minVersion);

                var engine = new MDbgEngine(useLatestDotNetCore);
                // StopOnExceptionEnhanced is turned off in the engine's options before any process
                // is created.
                engine.Options.StopOnExceptionEnhanced = false;

                // A missing executable is reported as DebuggerErrorOccured followed by
                // DebuggingStopped; no debuggee is started.
                if (!File.Exists(processFileName))
                {
                    RaiseDebuggerErrorOccured(new DebuggerErrorOccuredEventArgs { Exception = new ArgumentException($"Unable to start process for debugging. File {processFileName} does not exist.") });
                    State = DebuggerState.None;
                    RaiseDebuggingStopped(new DebuggingStoppedEventArgs());
                    return;
                }

                string launchVersion = MdbgVersionPolicy.GetDefaultLaunchVersion(processFileName);

                // The callback builds the MDbg process for the created debugger. It attaches or
                // launches, and stores the process and its id for the rest of the session.
                DebuggerFactory.CreateDebugger(launchVersion, processToAttachToId, processFileName, parameters, !string.IsNullOrEmpty(options.HostApplication), useLatestDotNetCore, minVersion, CoreClrLauncher.GetDotNetExePath,
                    debugger =>
                    {
                        var process = engine.Processes.CreateLocalProcess(debugger);
                        process.DebugMode = DebugModeFlag.Migration;
                        // Every engine callback for this process is routed to DispatchDebugEvent.
                        process.PostDebugEvent += (o, e) => DispatchDebugEvent(e);
                        if (processToAttachToId.HasValue)
                        {
                            process.Attach(processToAttachToId.Value);
                        }
                        else
                        {
                            // In launch mode, a user entry breakpoint is requested so that
                            // OnEntryBreakpointHit can load breakpoints before user code runs. The
                            // command line repeats the quoted executable path as the first
                            // argument.
                            process.EnableUserEntryBreakpoint = true;
                            process.CreateProcess(processFileName, $"\"{processFileName}\" {parameters}");
                        }
                        process.JmcEnabled = !options.DisableJustMyCode;
                        processId = process.CorProcess.Id;
                        debuggeeProcess = process;
                    });

                if (processToAttachToId.HasValue)
                {
                    // In attach mode, the debuggee is run and then stopped so that breakpoints can
                    // be created while it is stopped. It is then resumed, and only after that is
                    // the waiting AttachToProcessAsync released.
                    debuggeeProcess.Go().WaitOne();
                    debuggeeProcess.AsyncStop().WaitOne();
                    LoadStartupBreakpoints();
                    debuggeeProcess.Go();
                    attachToProcessEvent.Set();
                    State = DebuggerState.Run;
                    RaiseDebuggingStarted(new DebuggingStartedEventArgs());
                }
                else debuggeeProcess.Go();

                // Blocks until StopDebuggingImpl sets debuggerResetEvent; everything below is
                // session teardown.
                DispatchCommandsUntilTermination();

                State = DebuggerState.None;
                processAttached = false;

                if (hostProcess != null)
                {
                    hostProcess = null;
                }

                RaiseDebuggingStopped(new DebuggingStoppedEventArgs());
            }
            catch (Exception e)
            {
                // A failure during startup or the session is reported and State returns to None.
                // In attach mode, the awaiting AttachToProcessAsync is released with the
                // exception.
                RaiseDebuggerErrorOccured(new DebuggerErrorOccuredEventArgs { Exception = e });
                State = DebuggerState.None;
                if (processToAttachToId.HasValue)
                {
                    processAttached = false;
                    attachToProcessException = e;
                    attachToProcessEvent.Set();
                }
            }
            finally
            {
                // State is reset again on exit, which also drops any commands still queued.
                Initialize();
            }
        }

        private void Step(bool stepInto)
        {
            // A step requested while already running is ignored.
            if (State == DebuggerState.Run)
                return;
            currentFrameIndex = null; // discard current frame selection

            var process = debuggeeProcess;
            State = DebuggerState.Run;
            RaiseExecutionResumed(new ExecutionResumedEventArgs());
            MDbgSourcePosition positionBeforeStep = null;
            var functionBeforeStep = GetCurrentlyExecutedFunctionName(process);
            // Stepping into from a frame outside user code becomes a step over, so stepping does
            // not descend into other non-user code.
            if (stepInto && functionBeforeStep != null)
            {
                if (!IsMyCode(process.Threads.Active.CurrentFrame.Function.Module.CorModule.Name))
                    stepInto = false;
            }

            var waitHandle = default(WaitHandle);
            if (stepInto)
            {
                // The starting position is recorded only for step-into, where it is needed to
                // detect a step that did not move.
                positionBeforeStep = TryGetCurrentExecutionPosition();
                waitHandle = process.StepInto(false);
            }
            else waitHandle = process.StepOver(false);

            SetDebuggeeOperationCompletedHandler(waitHandle,
                () =>
                {
                    State = DebuggerState.Break;
                    if (failedOnUnhandledException)
                        return;
                    var positionAfterStep = TryGetCurrentExecutionPosition();
                    var functionAfterStep = GetCurrentlyExecutedFunctionName(process);

                    // Stepping past the last line of a script with no class would leave user code,
                    // so execution continues instead of stopping.
                    if (IsSteppingOutOfClasslessScript(positionAfterStep, functionAfterStep))
                    {
                        Continue();
                        return;
                    }

                    // If the step lands on an active breakpoint in the same function, the matching
                    // breakpoint event is skipped later in OnBreakpointHit.
                    if (IsPositionOnActiveBreakpoint(debuggeeProcess.Breakpoints, positionAfterStep))
                        skipBreakpointOnStepWorkaround = functionBeforeStep == functionAfterStep;

                    var shouldFireStopEvent = true;
                    if (stepInto && AreSourcePositionsEqual(positionAfterStep, positionBeforeStep))
                    {
                        if (functionBeforeStep != functionAfterStep) // step out?
                            debuggeeProcess.StepOut().WaitOne();
                        Step(true);
                        shouldFireStopEvent = false;
                    }
                    if (shouldFireStopEvent)
                        OnExecutionStopped(ExecutionPositionChangeReason.StepComplete, positionAfterStep);
                });
        }

        private int GetSourceFileLineCount(string filePath)
        {
            // Each file is counted once per session; Initialize clears the cache.
            if (!lineCountBySourceFilePath.TryGetValue(filePath, out int count))
            {
                count = Common.SourceFileUtility.GetLinesCount(filePath);
                lineCountBySourceFilePath.Add(filePath, count);
            }
            return count;
        }

        private bool IsSteppingOutOfClasslessScript(MDbgSourcePosition positionAfterStep, string functionAfterStep)
        {
            // Only the two fixed function names, one per supported script language, are treated as
            // the top level of a script with no class.
            if (functionAfterStep != "Script+<<Initialize>>d__0.MoveNext" && functionAfterStep != "Script+VB$StateMachine_1_<Initialize>.MoveNext")
                return false;
            // A span that reaches the file's last line counts as leaving the script. For example,
            // in a 40-line file, StartLine 12 and EndLine 40 gives true, while a single-line span
            // never does.
            if (positionAfterStep.StartLine == positionAfterStep.EndLine)
                return false;
            return positionAfterStep.EndLine == GetSourceFileLineCount(positionAfterStep.Path);
        }

        private async Task StopDebuggingImpl(CancellationToken cancellationToken = default)
        {
            // Pending commands are discarded and any pending operation wait is cancelled, so the
            // stop command queued next runs promptly.
            lock (debuggerCommandsQueue)
            {
                debuggerCommandsQueue.Clear();
                cancelOperationCompletionWaitEvent.Set();
            }
            await Task.Run(() =>
            {
                return ExecuteCommandInDebuggerThread(() =>
                {
                    runToPositionStartupBreakpoint = null;
                    if (processReset)
                        return;
                    // The debuggee is stopped first. In attach mode, breakpoints are removed and
                    // the debugger detaches, leaving the process running; in launch mode, the
                    // process is killed.
                    if (debuggeeProcess.IsAlive)
                    {
                        debuggeeProcess.AsyncStop().WaitOne();
                        if (processToAttachToId.HasValue)
                        {
                            debuggeeProcess.Breakpoints.DeleteAll();
                            debuggeeProcess.Detach().WaitOne();
                            processAttached = false;
                            if (hostProcess != null)
                            {
                                hostProcess.Kill();
                                processAttached = false;
                            }
                            hostProcess = null;
                        }
                        else if (debuggeeProcess.IsAlive)
                        {
                            debuggeeProcess.Kill();
                        }
                    }
                    // Marks the stop as done and wakes the dispatch loop through index 0 so that
                    // the session ends.
                    processReset = true;
                    debuggerResetEvent.Set();
                });
            }, cancellationToken);
        }

        private void SyncRaiseEvent(Action action)
        {
            // With EventsSyncAction set, the raise is handed to it, for example to marshal the
            // call to a UI thread; otherwise handlers run on the current thread.
            if (EventsSyncAction != null)
                EventsSyncAction(action);
            else action();
        }

        private MDbgSourcePosition TryGetCurrentExecutionPosition()
        {
            // Null means the active thread has no frame in user code with an existing source file.
            var frame = TryGetCurrentUserCodeStackFrame();
            return frame == null ? null : frame.SourcePosition;
        }

        private MDbgFrame TryGetCurrentManagedFrameForExpressionEvaluation()
        {
            // A frame selected through SwitchToStackFrame is looked up by index in the active
            // thread's frames; otherwise the top user-code frame is used.
            return currentFrameIndex.HasValue
                ? debuggeeProcess.Threads.Active.Frames.ToArray()[currentFrameIndex.Value]
                : TryGetCurrentUserCodeStackFrame();
        }

        private MDbgFrame TryGetCurrentStackFrame()
        {
            var process = debuggeeProcess;
            var frame = default(MDbgFrame);
            // Returns the active thread's current frame as is, managed or not, or null when there
            // is none or it cannot be read.
            if (process.Threads.HaveActive)
            {
                try
                {
                    var thread = process.Threads.Active;
                    if (thread.HaveCurrentFrame)
                        frame = thread.CurrentFrame;
                }
                catch (Exception)
                {
                }
            }
            return frame;
        }

        private MDbgFrame TryGetCurrentUserCodeStackFrame()
        {
            var process = debuggeeProcess;
            if (process.Threads.HaveActive)
                return TryGetTopUserCodeStackFrame(process.Threads.Active);
            return null;
        }

        private MDbgFrame TryGetTopManagedStackFrame()
        {
            var process = debuggeeProcess;
            var frame = default(MDbgFrame);
            if (process.Threads.HaveActive)
            {
                try
                {
                    var thread = process.Threads.Active;
                    if (thread.HaveCurrentFrame)
                    {
                        // Walks up from the current frame to the first managed frame, or null if
                        // there is none.
                        var tempFrame = thread.CurrentFrame;
                        while (tempFrame != null && !tempFrame.IsManaged) tempFrame = tempFrame.NextUp;
                        frame = tempFrame;
                    }
                }
                catch (Exception)
                {
                }
            }
            return frame;
        }

        private MDbgFrame TryGetTopUserCodeStackFrame(MDbgThread thread)
        {
            var frame = default(MDbgFrame);
            try
            {
                if (thread.HaveCurrentFrame)
                {
                    var tempFrame = thread.CurrentFrame;
                    // Walks up from the current frame until it finds one that is managed, has a
                    // source file that exists on disk, has a function, and whose module counts as
                    // user code. Any failure during the walk yields null.
                    while (tempFrame != null && (!tempFrame.IsManaged || tempFrame.SourcePosition == null || !File.Exists(tempFrame.SourcePosition.Path) || tempFrame.Function == null || !IsMyCode(tempFrame.Function.Module.CorModule.Name)))
                        tempFrame = tempFrame.NextUp;
                    frame = tempFrame;
                }
            }
            catch (Exception)
            {
            }

            return frame;
        }

        private void VerifyIfStarted()
        {
            // Commands that need a running session throw unless State is Run or Break.
            if (!IsStarted)
                throw new InvalidOperationException("Debugging is not started at the moment.");
        }
    }
}
