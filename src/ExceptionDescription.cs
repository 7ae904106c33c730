namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// The exception on which execution stopped.
    /// </summary>
    public class ExceptionDescription
    {
        /// <summary>
        /// Gets or sets the expression that evaluates the exception.
        /// </summary>
        public string ExceptionEvaluationExpression { get; set; }

        /// <summary>
        /// Plain text; the exception object itself is reached by evaluating
        /// ExceptionEvaluationExpression.
        /// </summary>
        public string ExceptionType { get; set; }

        public string Message { get; set; }
    }
}
