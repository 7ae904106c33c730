using System.Collections.Generic;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
    /// <summary>
    /// Represents a caching version of symbol recommender.
    /// This symbol recommender caches recommendations if the expression so
    /// far has not been changed when the next symbol is recommended.
    /// This significantly improves recommender time performance.
    /// (ex: when recommending names after typing period, the recommender engine
    /// is called three times before the user sees recommendations.)
    /// </summary>
    public class CachingSymbolRecommender : ISymbolRecommender
    {
        private ISymbolRecommender recommender;
        private IEnumerable<Symbol> cachedSymbols;
        private string lastExpression;
        private bool lastExcludeKeywords;
        private ISet<char> expressionSeparators;
        private KeyConfiguration keyConfiguration;

        /// <summary>
        /// Initializes a new instance of the <see cref="CachingSymbolRecommender"/> class.
        /// </summary>
        /// <param name="recommender"> an underlying symbol recommender. </param>
        /// <param name="keyConfiguration"> the key configuration. </param>
        public CachingSymbolRecommender(ISymbolRecommender recommender, KeyConfiguration keyConfiguration)
        {
            this.recommender = recommender;
            this.keyConfiguration = keyConfiguration;
        }

        private ISet<char> ExpressionSeparators
        {
            get
            {
                // Built once from the configuration; later changes to ExpressionSeparators are not
                // seen.
                return this.expressionSeparators ?? (this.expressionSeparators = new HashSet<char>(this.keyConfiguration.ExpressionSeparators));
            }
        }

        /// <inheritdoc />
        public IEnumerable<Symbol> GetRecommendedSymbols(
            string expressionToEvaluate,
            int positionInExpression,
            bool excludeKeywords)
        {
            // A change to excludeKeywords always forces a new lookup because the cached list was
            // built with the other setting.
            if (this.NeedToClearCache(expressionToEvaluate, positionInExpression) || excludeKeywords != this.lastExcludeKeywords)
            {
                this.cachedSymbols = null;
            }

            if (this.cachedSymbols == null)
            {
                this.cachedSymbols = this.recommender.GetRecommendedSymbols(
                    expressionToEvaluate,
                    positionInExpression,
                    excludeKeywords);
            }

            // Recorded on every call, so the next call is compared with this expression whether or
            // not the cache was used.
            this.lastExpression = expressionToEvaluate;
            this.lastExcludeKeywords = excludeKeywords;

            return this.cachedSymbols;
        }

        private static char GetLastCharacter(string expressionToEvaluate, int positionInExpression)
        {
            // The character just before the position, i.e. the last one typed; '\0' when out of
            // range, e.g. position 0.
            int pos = positionInExpression - 1;
            if (pos >= 0 && pos < expressionToEvaluate.Length)
            {
                return expressionToEvaluate[pos];
            }
            else
            {
                return '\0';
            }
        }

        private static string GetStringBeforePositionInExpression(string expressionToEvaluate, int positionInExpression)
        {
            int pos = positionInExpression - 1;
            if (pos >= 0 && pos < expressionToEvaluate.Length)
            {
                // Excludes the last typed character: for "ab.c" at position 4 this gives "ab.".
                return expressionToEvaluate.Substring(0, pos);
            }
            else
            {
                return string.Empty;
            }
        }

        private bool NeedToClearCache(string expressionToEvaluate, int positionInExpression)
        {
            // On the first call the cache is still empty, so there is nothing to clear.
            if (lastExpression == null)
            {
                return false;
            }

            if (lastExpression == expressionToEvaluate)
            {
                return false;
            }

            char lastChar = GetLastCharacter(expressionToEvaluate, positionInExpression);
            // Typing a separator starts a new part of the expression, so earlier recommendations
            // no longer apply.
            if (this.ExpressionSeparators.Contains(lastChar))
            {
                return true;
            }

            var s = GetStringBeforePositionInExpression(expressionToEvaluate, positionInExpression);
            // Kept while the text before the last character equals or extends the previous
            // expression; e.g. previous "ab." and now "ab.c" keeps the cache.
            return s != this.lastExpression && !s.StartsWith(lastExpression);
        }
    }
}
