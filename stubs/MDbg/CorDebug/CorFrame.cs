// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A frame of the debuggee's call stack. The instruction pointer can be moved, in the frame where the
// thread is stopped, to another sequence point of the same method outside protected regions.
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorFrame
    {
        // ERROR_INVALID_PARAMETER, as the error the Win32 message is read from.
        private const int ErrorInvalidParameter = 87;

        internal CorFrame(DebuggeeThread thread, ShadowFrame frame)
        {
            Thread = thread;
            Frame = frame;
        }

        internal DebuggeeThread Thread { get; }

        internal ShadowFrame Frame { get; }

        public bool CanSetIP(int offset, out int errorCode)
        {
            var canSet = Thread.IsStoppedIn(Frame)
                && Frame.Method.GetJumpIndex(Frame.Offset) >= 0
                && Frame.Method.GetJumpIndex(offset) >= 0;
            errorCode = canSet ? 0 : ErrorInvalidParameter;
            return canSet;
        }

        public void SetIP(int offset)
        {
            int errorCode;
            if (!CanSetIP(offset, out errorCode))
            {
                throw new System.ComponentModel.Win32Exception(errorCode);
            }

            Thread.JumpTo(Frame, offset);
        }
    }
}
