namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// The call stack of the active thread.
    /// </summary>
    public class StackFramesRetrievalResult
    {
        public StackFrame[] Frames { get; set; }
    }

    /// <summary>
    /// The threads of the process being debugged.
    /// </summary>
    public class ThreadsRetrievalResult
    {
        public ThreadInfo[] Threads { get; set; }
    }

    /// <summary>
    /// The names of the variables in scope.
    /// </summary>
    public class VariablesRetrievalResult
    {
        public string[] VariableNames { get; set; }
    }
}
