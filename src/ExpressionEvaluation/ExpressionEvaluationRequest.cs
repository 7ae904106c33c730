namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// A request of the legacy expression evaluation.
    /// </summary>
    public class ExpressionEvaluationRequest
    {
        public ExpressionEvaluationRequest(string expression)
        {
            Expression = expression;
        }

        public string Expression { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the children of the value are evaluated too.
        /// </summary>
        public bool ExpandValues { get; set; }
    }

    /// <summary>
    /// A result of the legacy expression evaluation.
    /// </summary>
    public class ExpressionEvaluationResult
    {
        public string Expression { get; set; }

        public ExpressionEvaluationResultItem Result { get; set; }

        public ExpressionEvaluationResultItem[] Children { get; set; }
    }

    /// <summary>
    /// A value, or an error, of the legacy expression evaluation.
    /// </summary>
    public class ExpressionEvaluationResultItem
    {
        public string Expression { get; set; }

        public string Value { get; set; }

        public string Type { get; set; }

        public bool CanExpand { get; set; }

        public string ErrorMessage { get; set; }
    }
}
