using System.Collections.Generic;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
    /// <summary>
    /// Code completion for an expression typed in the watch window.
    /// </summary>
    public interface ICodeCompletionService
    {
        /// <summary>
        /// Gets the symbols that may be typed at a position of the expression.
        /// </summary>
        IEnumerable<Symbol> GetRecommendedSymbols(string expressionToEvaluate, int positionInExpression, bool excludeKeywords);

        /// <summary>
        /// Gets the parameters of the call the position of the expression is in; <c>null</c> outside a call.
        /// </summary>
        ParameterInfo GetParameterInfo(string expressionToEvaluate, int positionInExpression);
    }
}
