namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Contains error messages.
    /// </summary>
    public class ErrorMessages
    {
        /// <summary>
        /// Unable to evaluete expression while running.
        /// </summary>
        public const string UnableToEvaluteExpressionWhileRunning =
            "Unable to evaluate expression while running.";

        /// <summary>
        /// Unable to evaluete expression when debugging is not started.
        /// </summary>
        public const string UnableToEvaluteExpressionWhenNotStarted =
            "Unable to evaluate expression: debugging not started.";
    }
}
