/*
 * Reads, adds and strips the comma-separated format specifiers at the end of an expression, such
 * as "obj, static, hidden".
 */
using System;
using System.Linq;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    static class EvaluationFormatSpecifiersService
    {
        /// <summary>
        /// Everything after the first comma is split, trimmed and compared exactly, so "obj,
        /// static, hidden" holds static and hidden.
        /// </summary>
        public static bool IsSpecifierPresent(string expression, string specifier)
        {
            var args = expression.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(x => x.Trim());
            return args.Any(x => x == specifier);
        }

        public static string AddSpecifier(string expression, string specifier)
        {
            return expression + ", " + specifier;
        }

        /// <summary>
        /// Strips trailing letter-only segments one at a time: "obj, static, hidden" gives "obj",
        /// while "f(a, b)" stays whole because " b)" has a non-letter.
        /// </summary>
        public static string RemoveAllSpecifiers(string expression)
        {
            var specifierStart = expression.LastIndexOf(',');
            if (specifierStart == -1 || !expression.Substring(specifierStart + 1).Trim().All(char.IsLetter))
            {
                return expression;
            }
            return RemoveAllSpecifiers(expression.Substring(0, specifierStart));
        }
    }
}
