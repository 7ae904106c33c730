/*
 * A settable description of one call-stack frame, as listed in StackFramesRetrievalResult.Frames.
 */
namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// A frame of the call stack.
    /// </summary>
    public class StackFrame
    {
        public string Name { get; set; }

        /// <summary>
        /// Nullable, so a frame with no source line can still be listed.
        /// </summary>
        public int? Line { get; set; }

        public string File { get; set; }

        public bool IsManaged { get; set; }

        public bool IsMyCode { get; set; }

        public bool IsTop { get; set; }

        public int Index { get; set; }
    }
}
