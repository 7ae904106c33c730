// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The arguments of the debug events the debugger handles.
using System;

namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorBreakpointEventArgs : EventArgs
    {
        internal CorBreakpointEventArgs(CorBreakpoint breakpoint)
        {
            Breakpoint = breakpoint;
        }

        public CorBreakpoint Breakpoint { get; }
    }

    public class CorExceptionEventArgs : EventArgs
    {
        internal CorExceptionEventArgs(CorThread thread, bool unhandled)
        {
            Thread = thread;
            Unhandled = unhandled;
        }

        public CorThread Thread { get; }

        public bool Unhandled { get; }
    }

    public class CorModuleEventArgs : EventArgs
    {
        internal CorModuleEventArgs(CorModule module)
        {
            Module = module;
        }

        public CorModule Module { get; }
    }

    /// <summary>
    /// A message the debuggee logged with Debugger.Log.
    /// </summary>
    public class CorLogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Only the message is kept in this stub; the real log message also carries a level and a
        /// log switch name.
        /// </summary>
        internal CorLogMessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
