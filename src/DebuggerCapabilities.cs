using System;

namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// What a debugger can do.
    /// </summary>
    [Flags]
    public enum DebuggerCapabilities
    {
        /// <summary>
        /// Flag values are powers of two and combine; 3 means both capabilities.
        /// </summary>
        None = 0,
        CanRunToCursor = 1,
        CanSwitchStackFrame = 2
    }
}
