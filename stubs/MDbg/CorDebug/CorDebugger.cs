// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The debugger object of a runtime version.
namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorDebugger
    {
        internal CorDebugger(string runtimeVersion)
        {
            RuntimeVersion = runtimeVersion;
        }

        internal string RuntimeVersion { get; }
    }
}
