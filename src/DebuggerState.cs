namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// The state of a script debugger.
    /// </summary>
    public enum DebuggerState
    {
        /// <summary>
        /// The implicit values run from 0 to 3 in declared order, so NotStarted is the default
        /// value.
        /// </summary>
        NotStarted,
        Starting,
        Started,
        Paused
    }
}
