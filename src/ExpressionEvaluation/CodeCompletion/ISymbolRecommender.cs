using System.Collections.Generic;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
    /// <summary>
    /// Recommends the symbols that may be typed at a position of an expression.
    /// </summary>
    public interface ISymbolRecommender
    {
        /// <summary>
        /// positionInExpression is an offset into expressionToEvaluate; the character just before
        /// it is the last one typed.
        /// </summary>
        IEnumerable<Symbol> GetRecommendedSymbols(string expressionToEvaluate, int positionInExpression, bool excludeKeywords);
    }
}
