using Veldevik.Scripter.Debugger.ExpressionEvaluation;

namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// The part of a script debugger that its services use.
    /// </summary>
    public interface IScriptDebuggerBase
    {
        /// <summary>
        /// Gets the current state.
        /// </summary>
        DebuggerState State { get; }

        /// <summary>
        /// Gets the script being debugged.
        /// </summary>
        IScriptRunBase ScriptRun { get; }

        /// <summary>
        /// Gets what the debugger can do.
        /// </summary>
        DebuggerCapabilities Capabilities { get; }

        /// <summary>
        /// Gets the evaluator of watch and immediate window expressions.
        /// </summary>
        IExpressionEvaluator ExpressionEvaluator { get; }

        /// <summary>
        /// Gets the service that resolves scope information from the script's files.
        /// </summary>
        IScopeResolutionService ScopeResolutionService { get; }
    }
}
