namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// A value in the debuggee, independent of the debugging engine.
    /// </summary>
    internal abstract class DebuggerValue
    {
        /// <summary>
        /// Arrays get no Results View node.
        /// </summary>
        public abstract bool IsArrayType { get; }

        public abstract string Name { get; }
    }
}
