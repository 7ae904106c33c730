namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Contains constants of the debugger.
    /// </summary>
    public static class DebuggerConsts
    {
        /// <summary>
        /// How long to step, at most, until the first line of user code is reached.
        /// </summary>
        public const int WaitForUserCodeInSeconds = 10;
    }
}
