/*
 * Answers completion requests for a watch expression typed at one position of a running script.
 * The constructor builds a single SyntaxDataProvider for that script and position. Symbol requests
 * go through a caching recommender. Parameter-info requests reuse the same provider and go to the
 * retriever for the script's language.
 */
using System.Collections.Generic;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
    /// <summary>
    /// Code completion for expressions typed at a position of a script, from the script's Roslyn compilation.
    /// </summary>
    public class CodeCompletionService : ICodeCompletionService
    {
        private readonly IScriptRun scriptRun;
        private readonly SyntaxDataProvider syntaxDataProvider;
        private readonly ISymbolRecommender symbolRecommender;

        public CodeCompletionService(IScriptRun scriptRun, ExecutionPosition position, KeyConfiguration keyConfiguration)
        {
            this.scriptRun = scriptRun;
            // The provider is shared by both request paths, so symbol lists and parameter info see
            // the same script context.
            syntaxDataProvider = new SyntaxDataProvider(scriptRun, position);
            // Caching wraps the plain recommender, which takes the key configuration so the cache
            // can use the completion keys.
            symbolRecommender = new CachingSymbolRecommender(new SymbolRecommender(syntaxDataProvider), keyConfiguration);
        }

        /// <inheritdoc/>
        public IEnumerable<Symbol> GetRecommendedSymbols(string expressionToEvaluate, int positionInExpression, bool excludeKeywords)
        {
            return symbolRecommender.GetRecommendedSymbols(expressionToEvaluate, positionInExpression, excludeKeywords);
        }

        /// <inheritdoc/>
        public ParameterInfo GetParameterInfo(string expressionToEvaluate, int positionInExpression)
        {
            // The provider places the expression into the script source and maps the caret to
            // PositionInSource.
            var syntaxData = syntaxDataProvider.PrepareSyntaxData(expressionToEvaluate, positionInExpression);
            // Null means no syntax could be prepared; callers then get no parameter info.
            if (syntaxData == null)
            {
                return null;
            }

            // The token before the position: the position itself may be past the end of the call.
            var node = syntaxData.Tree.GetRoot().FindToken(syntaxData.PositionInSource - 1).Parent;
            // Any language other than Visual Basic falls to the C# retriever.
            return scriptRun.ScriptLanguage == ScriptLanguage.VisualBasic
                ? ParameterInfoRetrieverVisualBasic.GetParameterInfo(syntaxData.Model, node, syntaxData.PositionInSource)
                : ParameterInfoRetrieverCSharp.GetParameterInfo(syntaxData.Model, node, syntaxData.PositionInSource);
        }
    }
}
