namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// A thread of the process being debugged.
    /// </summary>
    public class ThreadInfo
    {
        public int ThreadId { get; set; }

        public string Title { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Nullable: a thread may have no current line.
        /// </summary>
        public int? Line { get; set; }

        public string File { get; set; }

        public bool HasNoManagedFrames { get; set; }
    }
}
