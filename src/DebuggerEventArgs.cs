/*
 * Defines the EventArgs payloads that the debugger's events carry. Most are property bags that the
 * sender fills in through setters. BreakpointEventArgs instead takes its breakpoint in the
 * constructor and keeps it read-only. DebuggingStarted, DebuggingStopped and ExecutionResumed
 * carry no data and only signal that the event happened.
 */
using System;

namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Carries both sides of a thread switch: the thread that became active and the thread that
    /// stopped being active.
    /// </summary>
    public class ActiveThreadChangedEventArgs : EventArgs
    {
        public ThreadInfo ActivatedThread { get; set; }

        public ThreadInfo DeactivatedThread { get; set; }

        public string ErrorMessage { get; set; }
    }

    public class BreakpointEventArgs : EventArgs
    {
        public BreakpointEventArgs(Breakpoint breakpoint)
        {
            Breakpoint = breakpoint;
        }

        public Breakpoint Breakpoint { get; }
    }

    public class DebuggerErrorOccuredEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// Gives both the state left and the state entered, so a handler can react to a specific
    /// transition.
    /// </summary>
    public class DebuggerStateChangedEventArgs : EventArgs
    {
        public DebuggerState OldState { get; set; }

        public DebuggerState NewState { get; set; }
    }

    public class DebuggingStartedEventArgs : EventArgs
    {
    }

    public class DebuggingStoppedEventArgs : EventArgs
    {
    }

    public class ExecutionResumedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// StopReason says why execution stopped and Position says where; Exception is an
    /// ExceptionDescription.
    /// </summary>
    public class ExecutionStoppedEventArgs : EventArgs
    {
        public ExecutionPosition Position { get; set; }

        public ExecutionStopReason StopReason { get; set; }

        public ExceptionDescription Exception { get; set; }
    }

    public class LogMessageReceivedEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class StackFrameSwitchedEventArgs : EventArgs
    {
        public StackFrame Frame { get; set; }
    }
}
