/*
 * Holds fixed error texts for the expression evaluator; CannotResolveType ends with a colon and
 * space so a type name can be appended.
 */
namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// Contains error messages returned by expression evaluator.
    /// </summary>
    internal static class ExpressionEvaluatorErrorMessages
    {
        public const string CannotResolveType = "Cannot resolve type: ";
        public const string CannotReferenceThisInStaticContext = "Cannot reference 'this' in static context.";
        public const string CannotRetrieveManagedStackFrame = "Cannot retrieve managed stack frame.";
    }
}
