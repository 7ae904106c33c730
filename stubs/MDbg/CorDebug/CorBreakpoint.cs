// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A breakpoint bound to a sequence point of a method of the debuggee.
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorBreakpoint
    {
        internal CorBreakpoint(InstrumentedMethod method, int offset)
        {
            Method = method;
            Offset = offset;
            IsActive = true;
        }

        public bool IsActive { get; internal set; }

        internal InstrumentedMethod Method { get; }

        internal int Offset { get; }
    }
}
