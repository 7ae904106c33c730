namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Manages the breakpoints of a script.
    /// </summary>
    public interface IScriptBreakpoints
    {
        /// <summary>
        /// Gets the breakpoints.
        /// </summary>
        Breakpoint[] Breakpoints { get; }

        /// <summary>
        /// Adds a breakpoint at a line of a file.
        /// </summary>
        void AddBreakpoint(string filePath, int lineNumber);

        /// <summary>
        /// Removes a breakpoint.
        /// </summary>
        /// <returns><c>true</c> if the breakpoint was found and removed.</returns>
        bool RemoveBreakpoint(Breakpoint breakpoint);

        /// <summary>
        /// Enables or disables a breakpoint.
        /// </summary>
        void EnableBreakpoint(Breakpoint breakpoint, bool enable);
    }
}
