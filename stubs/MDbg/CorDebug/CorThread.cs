// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A thread of the debuggee.
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorThread
    {
        internal CorThread(DebuggeeThread thread)
        {
            Thread = thread;
        }

        /// <summary>
        /// Gets the exception that escaped the thread, if any.
        /// </summary>
        public CorValue CurrentException => Thread.Exception == null ? null : CorValue.Create(Thread.Exception, typeof(System.Exception));

        internal DebuggeeThread Thread { get; }

        public CorEval CreateEval() => new CorEval(Thread);
    }
}
