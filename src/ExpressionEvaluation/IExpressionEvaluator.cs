using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// Evaluates expressions of the watch and immediate windows while the debuggee is paused.
    /// </summary>
    public interface IExpressionEvaluator
    {
        /// <summary>
        /// Evaluates one expression typed in the watch or immediate window into a single result
        /// node.
        /// </summary>
        Task<EvaluationResult> EvaluateExpressionAsync(string expression, CancellationToken cancellationToken = default);

        /// <summary>
        /// Evaluates the nodes listed under expression when its result is expanded.
        /// </summary>
        Task<IEnumerable<EvaluationResult>> EvaluateChildrenAsync(string expression, CancellationToken cancellationToken = default);

        /// <summary>
        /// Assigns the value of the right side expression to the left side expression.
        /// </summary>
        Task<EvaluationResult> SetExpressionValueAsync(string leftSideExpression, string rightSideExpression, CancellationToken cancellationToken = default);

        /// <summary>
        /// Evaluates the current exception of the paused debuggee into a result node.
        /// </summary>
        Task<EvaluationResult> EvaluateCurrentExceptionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets code completion for expressions typed at a position of the script.
        /// </summary>
        /// <param name="keyConfiguration">The keys; <c>null</c> takes the keys of the script's language.</param>
        ICodeCompletionService GetCodeCompletionService(ExecutionPosition position, KeyConfiguration keyConfiguration);
    }
}
