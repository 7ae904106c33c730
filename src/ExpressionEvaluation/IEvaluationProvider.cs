using System.Collections.Generic;
using Veldevik.Common;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// Evaluates an expression, and its children, in the way its format specifiers ask.
    /// </summary>
    internal interface IEvaluationProvider
    {
        /// <summary>
        /// Evaluates the expression into one result, in the way its format specifiers ask.
        /// </summary>
        EvaluationResult Evaluate(string expression);

        /// <summary>
        /// Evaluates the child nodes shown when the expression is expanded.
        /// </summary>
        IEnumerable<EvaluationResult> EvaluateChildren(string expression);

        /// <summary>
        /// Evaluates the value an expression stands for in this provider's view.
        /// </summary>
        Result<DebuggerValue> EvaluateValue(string expression);
    }
}
