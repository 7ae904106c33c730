/*
 * Runs scripts under the debugger, pauses them at marked lines and checks what the expression
 * evaluator reports. The tests cover variables in scope, values of C# and Visual Basic
 * expressions, children of objects, arrays and lists, assignments that the resumed script then
 * uses, captured variables, unhandled exceptions and the older request-based evaluation API. Most
 * tests go through Paused, which sets a breakpoint at a marker and starts the session; the
 * ScriptSession helpers Evaluate, NextStop and WaitForEnd then drive it. Values come back as
 * display strings, so strings are quoted and objects show as their type name in braces.
 */
using System;
using System.Linq;
using System.Threading;
using Veldevik.Scripter.Debugger.ExpressionEvaluation;
using Xunit;

namespace Veldevik.Scripter.Debugger.Tests
{
    public class EvaluationTests
    {
        private const string Script = @"using System;
using System.Collections.Generic;
using static System.Math;
namespace Demo
{
    class Person
    {
        public string Name = ""Ada"";
        private int secret = 7;
        public static int Count = 1;
        public int Age { get; set; } = 36;
        public int Broken { get { throw new InvalidOperationException(""not set""); } }
    }

    class Program
    {
        static int total = 10;
        int factor = 3;
        long ticks = 5;

        static void Main()
        {
            new Program().Run(4);
            Captured();
        }

        void Run(int count)
        {
            int a = 2;
            string name = ""world"";
            var person = new Person();
            var numbers = new[] { 1, 2, 3 };
            var list = new List<int> { 4, 5 };
            Console.WriteLine(name + a); //@stop
            total = a + count + person.Name.Length;
            Console.WriteLine(total); //@after
        }

        static void Captured()
        {
            int x = 6;
            Func<int> twice = () => x * 2;
            Console.WriteLine(twice()); //@captured
            throw new InvalidOperationException(""broken "" + x); //@throw
        }
    }
}
";

        private const string VisualBasicScript = @"Imports System
Class Person
    Public Name As String = ""Ada""
End Class

Class Program
    Shared Sub Main()
        Dim a As Integer = 2
        Dim name As String = ""world""
        Dim person As New Person()
        Dim numbers As Integer() = {1, 2, 3}
        Console.WriteLine(name & a) '@stop
    End Sub
End Class
";

        [Fact]
        public void VariablesInScopeAreTheArgumentsAndLocals()
        {
            using (var session = Paused(Script, "stop"))
            {
                // Arguments come before locals, each in declaration order. Fields such as total
                // and factor are not listed, though they can still be evaluated.
                var variables = session.Debugger.GetVariablesInScopeAsync().Result.VariableNames;

                Assert.Equal(new[] { "count", "a", "name", "person", "numbers", "list" }, variables);
            }
        }

        [Fact]
        public void EvaluatesCSharpExpressions()
        {
            using (var session = Paused(Script, "stop"))
            {
                // At @stop, a is 2 and count is 4, so a + count is 6 and Math.Max(a, count) is 4.
                // PI resolves through the script's using static System.Math.
                Assert.Equal("2", session.Evaluate("a"));
                Assert.Equal("6", session.Evaluate("a + count"));
                Assert.Equal("\"Ada\"", session.Evaluate("person.Name"));
                Assert.Equal("\"WORLD\"", session.Evaluate("name.ToUpper()"));
                Assert.Equal("4", session.Evaluate("Math.Max(a, count)"));
                Assert.Equal("\"\"", session.Evaluate("Convert.ToString(null)"));
                Assert.Equal(Math.PI.ToString(), session.Evaluate("PI"));
                Assert.Equal("2", session.Evaluate("numbers[1]"));
                Assert.Equal("5", session.Evaluate("list[1]"));
                Assert.Equal("3", session.Evaluate("factor"));
                Assert.Equal("10", session.Evaluate("total"));
                Assert.Equal("True", session.Evaluate("PI > a"));
                Assert.Equal("False", session.Evaluate("PI <= 3"));
                // Mixed arithmetic is checked with worked values: a == 2.0 is True, a * 1.5 is 3,
                // 1.0 / a is 0.5, 5.5 % a is 1.5, and the long field ticks (5) times 2 is 10.
                Assert.Equal("True", session.Evaluate("a == 2.0"));
                Assert.Equal("True", session.Evaluate("a != count"));
                Assert.Equal("3", session.Evaluate("a * 1.5"));
                Assert.Equal("0.5", session.Evaluate("1.0 / a"));
                Assert.Equal("1.5", session.Evaluate("5.5 % a"));
                Assert.Equal("10", session.Evaluate("ticks * 2"));
                Assert.Equal("\"w0rld\"", session.Evaluate("name.Replace(\"o\", \"0\")"));
                Assert.Equal("\"002\"", session.Evaluate("a.ToString(\"D3\")"));
                // Two StringBuilder constructors are called, one with a string and one with an int
                // capacity, so the constructor overload must be chosen by argument type.
                Assert.Equal("2", session.Evaluate("new System.Text.StringBuilder(\"ab\").Length"));
                Assert.Equal("16", session.Evaluate("new System.Text.StringBuilder(16).Capacity"));
                Assert.Equal("\"world!\"", session.Evaluate("name + \"!\""));
                // A compound assignment changes the local, and the next evaluation reads it back
                // as "world?".
                session.Evaluate("name += \"?\"");
                Assert.Equal("\"world?\"", session.Evaluate("name"));
            }
        }

        [Fact]
        public void EvaluatesVisualBasicExpressions()
        {
            using (var session = Paused(VisualBasicScript, "stop", ScriptLanguage.VisualBasic))
            {
                // Visual Basic syntax is used throughout: ^ for power (2 ^ 2 is 4), parentheses
                // for indexing, and New without an argument list.
                Assert.Equal("4", session.Evaluate("a * 2"));
                Assert.Equal("\"WORLD\"", session.Evaluate("name.ToUpper()"));
                Assert.Equal("2", session.Evaluate("numbers(1)"));
                // person.name finds the Name field here, whereas the C# test below expects the
                // same lowercase lookup to fail.
                Assert.Equal("\"Ada\"", session.Evaluate("person.name"));
                Assert.Equal("4", session.Evaluate("a ^ 2"));
                Assert.Equal("{Person}", session.Evaluate("New Person"));
                // Child expressions are written in Visual Basic form: the field keeps its declared
                // case, and the last of the three array items is numbers(2).
                Assert.Contains(session.Evaluator.EvaluateChildrenAsync("person").Result, x => x.Expression == "person.Name");
                Assert.Equal("numbers(2)", session.Evaluator.EvaluateChildrenAsync("numbers").Result.Last().Expression);
            }
        }

        [Fact]
        public void MemberLookupIsCaseSensitiveInCSharp()
        {
            using (var session = Paused(Script, "stop"))
            {
                // C# lookup must fail for the lowercase name, and the display string of an error
                // starts with "error:".
                Assert.StartsWith("error:", session.Evaluate("person.name"));
            }
        }

        [Fact]
        public void InvalidExpressionGivesTheParserMessage()
        {
            using (var session = Paused(Script, "stop"))
            {
                // The parser's diagnostic, with its CS code, is passed through as the error
                // message.
                var result = Assert.IsType<ErrorEvaluationResult>(session.Evaluator.EvaluateExpressionAsync("a +* ").Result);

                Assert.Contains("error CS1733: Expected expression", result.ErrorMessage);
            }
        }

        [Fact]
        public void EvaluatingWhileRunningGivesAnError()
        {
            // The script loops forever with short sleeps, so the debuggee is still running when
            // the evaluations are made.
            using (var session = new ScriptSession("class P { static void Main() { while (true) { System.Threading.Thread.Sleep(5); } } }"))
            {
                session.Debugger.StartDebugging();
                // The test waits for the Started state before evaluating, so the error comes from
                // the running state and not from a debuggee that has not started yet.
                ScriptSession.WaitFor(() => session.Debugger.State == DebuggerState.Started);

                // Both the evaluator and the older request API give the running-state error, one
                // as display text and one as ErrorMessages.UnableToEvaluteExpressionWhileRunning.
                Assert.Equal("error: Cannot evaluate expression when debuggee is running.", session.Evaluate("1"));
                Assert.Equal(ErrorMessages.UnableToEvaluteExpressionWhileRunning,
                    session.Debugger.EvaluateExpressionAsync(new ExpressionEvaluationRequest("1")).Result.Result.ErrorMessage);
            }
        }

        [Fact]
        public void ChildrenOfAnObjectAreItsMembersAndGroups()
        {
            using (var session = Paused(Script, "stop"))
            {
                // A suffix after a comma picks a group: ", hidden" gives the non-public members
                // and ", static" the static ones. The plain children list shows these two groups
                // only as group entries.
                var children = session.Evaluator.EvaluateChildrenAsync("person").Result.ToList();
                var hidden = session.Evaluator.EvaluateChildrenAsync("person, hidden").Result.ToList();
                var statics = session.Evaluator.EvaluateChildrenAsync("person, static").Result.ToList();

                var name = Assert.IsType<ValueEvaluationResult>(children.Single(x => x.Name == "Name"));
                var age = Assert.IsType<ValueEvaluationResult>(children.Single(x => x.Name == "Age"));
                Assert.Equal("\"Ada\"", name.ValueString);
                Assert.Equal("person.Name", name.Expression);
                Assert.Equal(EvaluatedMemberKind.Field, name.Metadata.Kind);
                Assert.Equal(EvaluatedMemberVisibility.Public, name.Metadata.Visibility);
                Assert.Equal(EvaluatedMemberKind.Property, age.Metadata.Kind);
                Assert.Equal("36", age.ValueString);
                Assert.Equal(new[] { "NonPublicMembers", "StaticMembers" }, children.OfType<GroupEvaluationResult>().Select(x => x.GroupKind));
                Assert.Equal(EvaluatedMemberVisibility.Private, ((ValueEvaluationResult)hidden.Single(x => x.Name == "secret")).Metadata.Visibility);
                Assert.True(((ValueEvaluationResult)statics.Single(x => x.Name == "Count")).Metadata.IsStatic);
                // A property whose getter throws becomes an error child holding the exception's
                // type name and message; the rest of the list is still returned.
                Assert.Equal("InvalidOperationException not set", Assert.IsType<ErrorEvaluationResult>(children.Single(x => x.Name == "Broken")).ErrorMessage);
            }
        }

        [Fact]
        public void ChildrenOfAnArrayAndAListAreTheirItems()
        {
            using (var session = Paused(Script, "stop"))
            {
                // Array elements are named by index, and each gets an expression that indexes the
                // array, such as numbers[2] for the last of three.
                var elements = session.Evaluator.EvaluateChildrenAsync("numbers").Result.Cast<ValueEvaluationResult>().ToList();
                var list = session.Evaluator.EvaluateChildrenAsync("list").Result.ToList();
                // The ", raw" suffix shows the list object's own members, such as Count, without
                // another RawView group.
                var raw = session.Evaluator.EvaluateChildrenAsync("list, raw").Result.ToList();

                Assert.Equal(new[] { "[0]", "[1]", "[2]" }, elements.Select(x => x.Name));
                Assert.Equal(new[] { "1", "2", "3" }, elements.Select(x => x.ValueString));
                Assert.Equal("numbers[2]", elements[2].Expression);
                Assert.Equal(new[] { "4", "5" }, list.OfType<ValueEvaluationResult>().Select(x => x.ValueString));
                Assert.Equal("RawView", Assert.IsType<GroupEvaluationResult>(list.Last()).GroupKind);
                Assert.Contains(raw, x => x.Name == "Count");
                Assert.DoesNotContain(raw, x => x is GroupEvaluationResult group && group.GroupKind == "RawView");
                // Children can be asked for any expression, here a method call that returns a new
                // list holding the same two items.
                Assert.Equal(new[] { "4", "5" }, session.Evaluator.EvaluateChildrenAsync("list.GetRange(0, 2)").Result.OfType<ValueEvaluationResult>().Select(x => x.ValueString));
            }
        }

        [Fact]
        public void SetValuesAreUsedWhenTheScriptRunsOn()
        {
            using (var session = Paused(Script, "stop"))
            {
                // A second breakpoint at @after stops the run again once the assignment to total
                // has used the changed values.
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("after"));

                // Setting a takes the literal 10. Setting person.Name takes an evaluated
                // expression, so the name becomes "GRACE".
                var local = session.Evaluator.SetExpressionValueAsync("a", "10").Result;
                // The token is cancelled only after that evaluation has completed. The later total
                // shows that this leaves the value set for a in place.
                using (var cancelled = new CancellationTokenSource())
                {
                    session.Evaluator.EvaluateExpressionAsync("a", cancelled.Token).Wait();
                    cancelled.Cancel();
                }

                var field = session.Evaluator.SetExpressionValueAsync("person.Name", "\"grace\".ToUpper()").Result;
                session.Debugger.Continue();
                session.NextStop();

                Assert.Equal("10", Assert.IsType<ValueEvaluationResult>(local).ValueString);
                Assert.Equal("\"GRACE\"", Assert.IsType<ValueEvaluationResult>(field).ValueString);
                // After resuming, total = a + count + person.Name.Length is 10 + 4 + 5, which is
                // 19, so both set values reached the running script.
                Assert.Equal("19", session.Evaluate("total"));
            }
        }

        [Fact]
        public void SetValuesAreConvertedToTheDeclaredTypeOrRefused()
        {
            const string script = @"class Item { }
class Program
{
    static Item item = new Item();
    static void Main()
    {
        decimal total = 1.5m;
        System.Console.WriteLine(total); //@set
        System.Console.WriteLine(total + "" "" + item); //@after
    }
}
";
            using (var session = Paused(script, "set"))
            {
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("after"));

                // The int literal 3 is converted to the local's decimal type. A string fits
                // neither the decimal local nor the Item field, so each of those sets is refused
                // with an error.
                var converted = session.Evaluator.SetExpressionValueAsync("total", "3").Result;
                var text = session.Evaluator.SetExpressionValueAsync("total", "\"text\"").Result;
                var field = session.Evaluator.SetExpressionValueAsync("item", "\"text\"").Result;
                session.Debugger.Continue();
                var stop = session.NextStop();

                Assert.Equal("3", Assert.IsType<ValueEvaluationResult>(converted).ValueString);
                Assert.StartsWith("Error while setting value: ", Assert.IsType<ErrorEvaluationResult>(text).ErrorMessage);
                Assert.StartsWith("Error while setting value: ", Assert.IsType<ErrorEvaluationResult>(field).ErrorMessage);
                // The refused sets do not stop the run: it reaches @after, where total is still a
                // System.Decimal holding 3 and item is still an Item.
                Assert.Equal(ExecutionStopReason.BreakpointHit, stop.StopReason);
                Assert.Equal("System.Decimal", session.Debugger.EvaluateExpressionAsync(new ExpressionEvaluationRequest("total")).Result.Result.Type);
                Assert.Equal("3", session.Evaluate("total"));
                Assert.Equal("{Item}", session.Evaluate("item"));
            }
        }

        [Fact]
        public void ValueSetInACallersFrameIsUsedWhenItGoesOn()
        {
            const string script = @"class Program
{
    static int seen;
    static void Main()
    {
        int x = 1;
        Inner();
        seen = x;
        seen++; //@end
    }

    static void Inner()
    {
        seen = 0; //@inner
    }
}
";
            using (var session = Paused(script, "inner"))
            {
                session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line("end"));
                // Frame 1 is the caller Main, where x lives; the paused Inner is frame 0.
                session.Debugger.SwitchToStackFrame(session.Debugger.GetStackFramesAsync().Result.Frames[1]);

                // x is set in Main's frame while Inner is paused. When Inner returns, seen = x
                // stores 42, and the breakpoint at @end stops before seen++ changes it.
                var result = session.Evaluator.SetExpressionValueAsync("x", "42").Result;
                session.Debugger.Continue();
                session.NextStop();

                Assert.Equal("42", Assert.IsType<ValueEvaluationResult>(result).ValueString);
                Assert.Equal("42", session.Evaluate("seen"));
            }
        }

        [Fact]
        public void CapturedVariablesOfALambdaAreEvaluated()
        {
            using (var session = Paused(Script, "captured"))
            {
                // x is captured by the lambda, yet it is still read by its name as 6.
                Assert.Equal("6", session.Evaluate("x"));
            }
        }

        [Fact]
        public void UnhandledExceptionStopsAndIsEvaluated()
        {
            using (var session = new ScriptSession(Script))
            {
                // No breakpoint is set, so the stop Start returns is the unhandled exception
                // thrown in Captured.
                var stop = session.Start();
                var exception = Assert.IsType<ValueEvaluationResult>(session.Evaluator.EvaluateCurrentExceptionAsync().Result);
                // The older API reports the exception with children such as Message, whose value
                // is the quoted text.
                var legacy = session.Debugger.EvaluateCurrentExceptionAsync().Result;

                Assert.Equal(ExecutionStopReason.ExceptionUnhandled, stop.StopReason);
                Assert.Equal(session.Line("throw"), stop.Position.Line);
                Assert.Equal("System.InvalidOperationException", stop.Exception.ExceptionType);
                Assert.Equal("broken 6", stop.Exception.Message);
                Assert.Equal("System.InvalidOperationException", exception.Metadata.TypeFullName);
                Assert.Contains("broken 6", exception.ValueString);
                Assert.Contains(legacy.Children, x => x.Expression == "Message" && x.Value == "\"broken 6\"");
            }
        }

        [Fact]
        public void LegacyEvaluationExpandsValues()
        {
            using (var session = Paused(Script, "stop"))
            {
                var single = session.Debugger.EvaluateExpressionAsync(new ExpressionEvaluationRequest("a + count")).Result;
                // With ExpandValues, the children come back in the same result, here including the
                // private field secret (7) and the static Count (1).
                var results = session.Debugger.EvaluateExpressionsAsync(new[]
                {
                    new ExpressionEvaluationRequest("person") { ExpandValues = true },
                    new ExpressionEvaluationRequest("a +* ")
                }).Result.ToList();

                Assert.Equal("6", single.Result.Value);
                Assert.Equal("System.Int32", single.Result.Type);
                Assert.True(results[0].Result.CanExpand);
                Assert.Contains(results[0].Children, x => x.Expression == "secret" && x.Value == "7");
                Assert.Contains(results[0].Children, x => x.Expression == "Count" && x.Value == "1");
                // The expression that fails to parse gets its own result with an error message,
                // and the other request in the batch is still evaluated.
                Assert.NotNull(results[1].Result.ErrorMessage);
            }
        }

        [Fact]
        public void LegacyEvaluationUsesTheProcessOfANewSession()
        {
            using (var session = Paused(Script, "stop"))
            {
                // One evaluation is made first, so the request API has been used with the first
                // process before that process ends.
                session.Debugger.EvaluateExpressionAsync(new ExpressionEvaluationRequest("a")).Wait();
                session.Debugger.StopDebuggingAsync().Wait(ScriptSession.Timeout);
                session.WaitForEnd();
                // Ended is reset so that the restarted session can be waited on again.
                session.Ended.Reset();

                session.Start();

                // Evaluating in the second run works, so the request API follows the new process
                // rather than the one that ended.
                Assert.Equal("\"WORLD\"", session.Debugger.EvaluateExpressionAsync(new ExpressionEvaluationRequest("name.ToUpper()")).Result.Result.Value);
            }
        }

        /// <summary>
        /// Sets a breakpoint at the marked line and starts the session; Start returns with the
        /// first stop, which is this breakpoint when its line runs before anything throws. The
        /// caller owns the session and disposes it.
        /// </summary>
        private static ScriptSession Paused(string script, string marker, ScriptLanguage language = ScriptLanguage.CSharp)
        {
            var session = new ScriptSession(script, language);
            session.Debugger.Breakpoints.AddBreakpoint(session.File, session.Line(marker));
            session.Start();
            return session;
        }
    }
}
