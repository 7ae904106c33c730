// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The debug events posted to the debugger, the reasons a process stops, and the exception for a thread
// without frames.
using System;
using Microsoft.Samples.Debugging.CorDebug;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    /// <summary>
    /// Only six kinds are listed in this stub; the real enum also names step completion, evaluation
    /// completion and other callbacks.
    /// </summary>
    public enum ManagedCallbackType
    {
        OnBreakpoint,
        OnBreak,
        OnException,
        OnProcessExit,
        OnModuleLoad,
        OnLogMessage
    }

    public class CustomPostCallbackEventArgs : EventArgs
    {
        internal CustomPostCallbackEventArgs(ManagedCallbackType callbackType, object callbackArgs)
        {
            CallbackType = callbackType;
            CallbackArgs = callbackArgs;
        }

        public ManagedCallbackType CallbackType { get; }

        public object CallbackArgs { get; }
    }

    public class EvalCompleteStopReason
    {
        internal EvalCompleteStopReason(CorEval eval)
        {
            Eval = eval;
        }

        public CorEval Eval { get; }
    }

    public class EvalExceptionStopReason
    {
        internal EvalExceptionStopReason(CorEval eval)
        {
            Eval = eval;
        }

        public CorEval Eval { get; }
    }

    public class ProcessExitedStopReason
    {
    }

    public class MDbgNoCurrentFrameException : Exception
    {
        public MDbgNoCurrentFrameException()
            : base("The thread has no current frame.")
        {
        }
    }

    /// <summary>
    /// Finds a source file whose path in the symbols does not exist here.
    /// </summary>
    public interface ISourceFileLocationResolver
    {
        bool ResolveLocation(string filePathFromSymbols, out string resolvedPath);
    }
}
