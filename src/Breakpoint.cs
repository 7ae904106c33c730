namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// A breakpoint at a line of a script file.
    /// </summary>
    public class Breakpoint
    {
        /// <summary>
        /// Notified only when Enabled actually changes; the constructor never notifies it.
        /// </summary>
        private readonly IScriptBreakpoints owner;
        private bool enabled = true;

        public Breakpoint(IScriptBreakpoints owner, string filePath, int lineNumber)
        {
            this.owner = owner;
            FilePath = filePath;
            LineNumber = lineNumber;
        }

        /// <summary>
        /// Gets the path of the file.
        /// </summary>
        public string FilePath { get; }

        /// <summary>
        /// Gets the line number, starting at 1.
        /// </summary>
        public int LineNumber { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the breakpoint is enabled; setting it enables or disables the breakpoint.
        /// </summary>
        public bool Enabled
        {
            get => enabled;
            set
            {
                // Only a real change reaches the owner, so setting the current value again never
                // calls EnableBreakpoint.
                if (enabled != value)
                {
                    // Updated before the owner is told, so the owner already reads the new value
                    // through Enabled.
                    enabled = value;
                    owner.EnableBreakpoint(this, value);
                }
            }
        }
    }
}
