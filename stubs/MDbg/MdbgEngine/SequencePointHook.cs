// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The instrumented script calls this before each of its sequence points, where the debuggee stops, and
// instead of Debugger.Log.
namespace Microsoft.Samples.Debugging.MdbgEngine
{
    public static class SequencePointHook
    {
        /// <summary>
        /// Called before a sequence point with the method's locals and arguments, which are stored back afterwards.
        /// </summary>
        /// <returns>The index of the sequence point to jump to, or -1 to go on.</returns>
        public static int OnSequencePoint(int methodId, int offset, object[] locals, object[] arguments)
        {
            var method = InstrumentedMethod.Get(methodId);
            return method.Process.OnSequencePoint(method, offset, locals, arguments);
        }

        /// <summary>
        /// Called instead of System.Diagnostics.Debugger.Log, with the calling method's id.
        /// </summary>
        public static void OnLog(int level, string category, string message, int methodId)
        {
            InstrumentedMethod.Get(methodId).Process.OnLogMessage(message);
        }
    }
}
