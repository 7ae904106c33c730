namespace Veldevik.Scripter.Debugger
{
    public class ErrorMessages
    {
        /// <summary>
        /// User-facing text returned per expression when evaluation is refused.
        /// </summary>
        public const string UnableToEvaluteExpressionWhileRunning = "Unable to evaluate expression while running.";
        public const string UnableToEvaluteExpressionWhenNotStarted = "Unable to evaluate expression: debugging not started.";
    }
}
