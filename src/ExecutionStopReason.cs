/*
 * Lists the reasons reported in ExecutionStoppedEventArgs.StopReason when the debuggee stops.
 */
namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Why execution stopped.
    /// </summary>
    public enum ExecutionStopReason
    {
        BreakpointHit,
        Break,
        ExceptionUnhandled,
        ExceptionOccured,
        StepOver,
        SetNextStatement
    }
}
