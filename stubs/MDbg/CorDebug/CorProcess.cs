// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The process of the debuggee: the debuggee runs in this process.
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorProcess
    {
        internal CorProcess(MDbgProcess process, int id)
        {
            Process = process;
            Id = id;
        }

        public int Id { get; }

        internal MDbgProcess Process { get; }

        /// <summary>
        /// Suspends or resumes all threads but one: a suspended thread does not run on when the process goes.
        /// </summary>
        public void SetAllThreadsDebugState(CorDebugThreadState state, CorThread exceptThisThread)
        {
            Process.SetThreadsSuspended(state == CorDebugThreadState.THREAD_SUSPEND, exceptThisThread?.Thread);
        }
    }
}
