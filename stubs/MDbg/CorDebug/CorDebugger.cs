// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The debugger object that processes are created with; the stand-in debugs in this process, whatever
// the runtime version asked for.
namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorDebugger
    {
        internal CorDebugger()
        {
        }
    }
}
