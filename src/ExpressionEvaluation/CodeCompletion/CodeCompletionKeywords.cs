/*
 * Holds, for each script language, the keywords that completion can offer inside a watch
 * expression.
 */
namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
    /// <summary>
    /// The keywords that may appear in an expression.
    /// </summary>
    public static class CodeCompletionKeywords
    {
        /// <summary>
        /// All of these are lower case, since C# keywords are case-sensitive.
        /// </summary>
        public static readonly string[] ExpressionKeywordsCSharp =
        {
            "as", "base", "checked", "default", "false", "is", "new", "null", "sizeof", "this", "true", "typeof", "unchecked"
        };

        /// <summary>
        /// Written in their usual mixed casing; Visual Basic keywords are not case-sensitive.
        /// </summary>
        public static readonly string[] ExpressionKeywordsVisualBasic =
        {
            "And", "AndAlso", "CType", "DirectCast", "False", "GetType", "Is", "IsNot", "Me", "Mod", "MyBase", "New",
            "Not", "Nothing", "Or", "OrElse", "True", "TryCast", "TypeOf", "Xor"
        };
    }
}
