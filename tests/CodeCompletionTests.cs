/*
 * Tests code completion against a small C# script and a small Visual Basic script. Each test opens
 * a ScriptSession for one of them and gets the evaluator's completion service at the line the
 * script marks with @here. It then asserts on the recommended symbols, or on the parameter info
 * for a call that is only partly typed. Symbols are matched by name and kind, so a list may hold
 * more entries than the ones asserted.
 */
using System.Linq;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion;
using Xunit;

namespace Veldevik.Scripter.Debugger.Tests
{
    public class CodeCompletionTests
    {
        private const string CSharpScript = @"using System;
class Program
{
    static int counter = 1;

    static void Main()
    {
        int total = 41;
        string name = ""x"";
        Console.WriteLine(total + name); //@here
    }
}
";

        /// <summary>
        /// It has the same shape as the C# script, so the Visual Basic tests can expect the same
        /// names, with that language's keywords and type names.
        /// </summary>
        private const string VisualBasicScript = @"Imports System
Class Program
    Shared counter As Integer = 1

    Shared Sub Main()
        Dim total As Integer = 41
        Dim name As String = ""x""
        Console.WriteLine(total & name) '@here
    End Sub
End Class
";

        [Fact]
        public void RecommendsLocalsMembersAndKeywordsOfACSharpScript()
        {
            using (var session = new ScriptSession(CSharpScript))
            {
                var service = GetService(session);

                // With "to" at position 2, the list still holds typeof, which does not begin with
                // "to". So the asserts only check that the expected entries are present, not that
                // the list is narrowed to the prefix.
                var symbols = service.GetRecommendedSymbols("to", 2, false).ToList();
                // Position 5 is just after the dot, so the members of the string local name are
                // asked for.
                var members = service.GetRecommendedSymbols("name.", 5, true).ToList();

                Assert.Contains(symbols, x => x.Name == "total" && x.Kind == SymbolKind.Variable);
                Assert.Contains(symbols, x => x.Name == "counter" && x.Kind == SymbolKind.Field);
                Assert.Contains(symbols, x => x.Name == "typeof" && x.Kind == SymbolKind.Keyword);
                Assert.Contains(members, x => x.Name == "ToUpper" && x.Kind == SymbolKind.Method);
                // After a member access, only members are expected, never keywords.
                Assert.DoesNotContain(members, x => x.Kind == SymbolKind.Keyword);
            }
        }

        [Fact]
        public void RecommendsLocalsAndKeywordsOfAVisualBasicScript()
        {
            using (var session = new ScriptSession(VisualBasicScript, ScriptLanguage.VisualBasic))
            {
                // As in C#, the keyword Nothing is offered even though it does not start with
                // "tot".
                var symbols = GetService(session).GetRecommendedSymbols("tot", 3, false).ToList();

                Assert.Contains(symbols, x => x.Name == "total" && x.Kind == SymbolKind.Variable);
                Assert.Contains(symbols, x => x.Name == "Nothing" && x.Kind == SymbolKind.Keyword);
            }
        }

        [Fact]
        public void ParameterInfoMarksTheParameterBeingTyped()
        {
            using (var session = new ScriptSession(CSharpScript))
            {
                // The trailing comma and space put the cursor in the second argument, so the
                // expected zero-based CurrentParameterIndex is 1.
                const string expression = "Math.Max(total, ";
                var info = GetService(session).GetParameterInfo(expression, expression.Length);

                // Math.Max has overloads for several numeric types. The one whose parameters are
                // all int is picked, and Single fails if no overload or more than one matches.
                var overload = info.Symbols.Single(x => x.Parameters.All(p => p.Type == "int"));
                Assert.Equal(1, overload.CurrentParameterIndex);
                // The formatted string wraps the current parameter, val2 here, in a b tag and
                // joins the parameters with a bare comma.
                Assert.Equal("int Max(int val1,<b>int val2</b>)", ParameterInfoRetrieverCSharp.GetFormattedParameterInfoSymbolString(
                    info, info.Symbols.ToList().IndexOf(overload)));
            }
        }

        [Fact]
        public void ParameterInfoOfAVisualBasicCall()
        {
            using (var session = new ScriptSession(VisualBasicScript, ScriptLanguage.VisualBasic))
            {
                // Nothing follows the open parenthesis, so the first parameter, index 0, is
                // current. Visual Basic names the type Integer and formats the signature as a
                // Function with As clauses.
                const string expression = "Math.Max(";
                var info = GetService(session).GetParameterInfo(expression, expression.Length);

                var overload = info.Symbols.Single(x => x.Parameters.All(p => p.Type == "Integer"));
                Assert.Equal(0, overload.CurrentParameterIndex);
                Assert.Equal("Function Max(<b>val1 As Integer</b>,val2 As Integer) As Integer", ParameterInfoRetrieverVisualBasic.GetFormattedParameterInfoSymbolString(
                    info, info.Symbols.ToList().IndexOf(overload)));
            }
        }

        [Fact]
        public void CachedRecommendationsAreRenewedAfterASeparator()
        {
            using (var session = new ScriptSession(CSharpScript))
            {
                var service = GetService(session);

                // The cache is checked by reference. Extending "na" to "nam" returns the very same
                // object, while typing the dot separator makes the service build a new list, which
                // then holds string members such as Length.
                var first = service.GetRecommendedSymbols("na", 2, true);
                var extended = service.GetRecommendedSymbols("nam", 3, true);
                var afterDot = service.GetRecommendedSymbols("name.", 5, true);

                Assert.Same(first, extended);
                Assert.NotSame(first, afterDot);
                Assert.Contains(afterDot, x => x.Name == "Length");
            }
        }

        private static ICodeCompletionService GetService(ScriptSession session)
        {
            // Each call builds a new service for the @here line, so the cache test reuses one
            // service instance for all its calls.
            return session.Evaluator.GetCodeCompletionService(new ExecutionPosition { File = session.File, Line = session.Line("here") }, null);
        }
    }
}
