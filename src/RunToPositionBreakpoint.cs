namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// The position to run to (run to cursor).
    /// </summary>
    public class RunToPositionBreakpoint
    {
        /// <summary>
        /// Gets or sets the path of the file.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Gets or sets the line number, starting at 1.
        /// </summary>
        public int LineNumber { get; set; }
    }
}
