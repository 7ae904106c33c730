namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// A position in a script file where execution is.
    /// </summary>
    public class ExecutionPosition
    {
        public string File { get; set; }

        public int Line { get; set; }

        /// <summary>
        /// Nothing here checks that StartLine is not after EndLine or that Line falls between them.
        /// </summary>
        public int StartLine { get; set; }

        public int EndLine { get; set; }

        public int StartColumn { get; set; }

        public int EndColumn { get; set; }
    }
}
