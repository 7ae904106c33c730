namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
    /// <summary>
    /// The keys code completion reacts to.
    /// </summary>
    public class KeyConfiguration
    {
        /// <summary>
        /// The Visual Basic set below drops '[', ']', ';', '!' and '|'.
        /// </summary>
        public static readonly char[] DefaultCompletionKeys = { '.', '(', ')', '[', ']', ',', ';', ' ', '=', '+', '-', '*', '/', '<', '>', '!', '&', '|' };

        /// <summary>
        /// CompletionKeys defaults to the shared DefaultCompletionKeys array, so editing its
        /// elements changes every configuration using the default.
        /// </summary>
        public static readonly char[] VisualBasicCompletionKeys = { '.', '(', ')', ',', ' ', '=', '+', '-', '*', '/', '<', '>', '&' };

        /// <summary>
        /// Gets or sets the keys that commit the selected completion.
        /// </summary>
        public char[] CompletionKeys { get; set; } = DefaultCompletionKeys;

        /// <summary>
        /// Gets or sets a value indicating whether a match of the same case is preferred.
        /// </summary>
        public bool PrioritizeCaseSensitiveMatch { get; set; }

        /// <summary>
        /// Gets or sets the characters that end one part of an expression and start the next.
        /// </summary>
        public char[] ExpressionSeparators { get; set; } = { '.', '(', ')', '[', ']', '{', '}', ',', ';', ' ', '=', '+', '-', '*', '/', '%', '<', '>', '!', '&', '|', '^', '~', '?', ':' };
    }
}
