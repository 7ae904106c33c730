/*
 * Evaluates C# debugger watch expressions against a live process by parsing the text with Roslyn
 * as a script and walking the first expression statement recursively. EvaluateNode maps each
 * supported syntax kind to an inherited Evaluate* operation on MDbgValue debuggee values,
 * evaluating child nodes first. Type names used by is, as, new and static calls are resolved to a
 * CorType through the debugged process, and to a reflection Type through the owning module's
 * metadata importer. When the text is "$exception" or fails to parse, evaluation falls back to the
 * base class. A static keyword-to-type-name table is filled on first use and shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.Roslyn
{
    /// <summary>
    /// C#-specific evaluator. It supplies the C# parser, the null spelling, array indexer syntax,
    /// keyword aliases and the injection service, while the base class supplies the evaluation
    /// primitives the syntax walk calls into.
    /// </summary>
    internal class ExpressionEvaluationServiceCSharp : ExpressionEvaluationServiceRoslyn
    {
        /// <summary>
        /// Maps C# keywords such as "int" to runtime full names such as "System.Int32". It stays
        /// null until the first alias lookup, then is reused by all instances.
        /// </summary>
        private static Dictionary<string, string> systemTypesFullNames;

        public ExpressionEvaluationServiceCSharp(
            MDbgProcess process,
            Func<MDbgFrame> getCurrentManagedFrameFunc,
            Action<string> logFunc,
            IScopeResolutionService scopeResolutionService)
            : base(process, getCurrentManagedFrameFunc, logFunc, scopeResolutionService)
        {
        }

        /// <summary>
        /// The literal the base class uses to render or recognise a null value in C# syntax.
        /// </summary>
        protected override string NullStringValue
        {
            get { return "null"; }
        }

        protected override Language Language
        {
            get { return Language.CSharp; }
        }

        /// <summary>
        /// Returns true only when the text parses without errors and contains an expression
        /// statement; node is then that statement. On a syntax error, errorMessage carries the
        /// first error's text. When there is no statement, errorMessage stays empty.
        /// </summary>
        protected bool ParseExpression(string expression, out SyntaxNode node, out string errorMessage)
        {
            node = null;
            errorMessage = string.Empty;

            // Script kind lets a bare top-level expression parse without an enclosing class and
            // method around it.
            var sourceCode = SourceText.From(expression);
            var tree = CSharpSyntaxTree.ParseText(
                sourceCode,
                CSharpParseOptions.Default.WithKind(SourceCodeKind.Script));

            // Only error-severity diagnostics reject the input; warnings are ignored, and just the
            // first error is reported.
            var firstError = tree.GetDiagnostics().Where(t => t.Severity == DiagnosticSeverity.Error).FirstOrDefault();
            if (firstError != null)
            {
                errorMessage = firstError.ToString();
                return false;
            }

            // DescendantNodes walks in document order, so for "a = 1; b" this picks the statement
            // for "a = 1" and ignores the rest.
            node =
                tree.GetRoot().DescendantNodes().OfType<ExpressionStatementSyntax>()
                    .FirstOrDefault();

            // A declaration or other non-expression statement leaves node null, giving false with
            // an empty errorMessage.
            return node != null;
        }

        /// <summary>
        /// The Roslyn path is tried first. Its result, including null for syntax kinds EvaluateNode
        /// does not support, is returned without any fallback.
        /// </summary>
        protected override MDbgValue EvaluateExpression(string expression, out string errorMessage)
        {
            SyntaxNode node = null;
            errorMessage = string.Empty;

            // "$exception" bypasses parsing entirely. On a parse failure the base evaluator runs
            // and its own error text is discarded, so errorMessage keeps the parse error. For
            // "$exception" errorMessage stays empty.
            if (expression != "$exception" &&
                ParseExpression(PrepareExceptionEvaluationExpressionForParsing(expression), out node, out errorMessage))
            {
                return EvaluateNode(node);
            }

            return base.EvaluateExpression(expression, out _);
        }

        /// <summary>
        /// Builds a C# indexer; for "arr" and indices {1, 2} the result is "arr[1,2]".
        /// </summary>
        protected override string MakeArrayElementAccessExpression(string arrayExpression, int[] indices)
        {
            return arrayExpression + "[" + string.Join(",", indices) + "]";
        }

        /// <summary>
        /// Splits "a.b.C" into the evaluated value of "a.b" and the identifier "C". It returns
        /// false when parsing fails or when the top-level expression is not a member access. It
        /// returns true even if the left part evaluates to null.
        /// </summary>
        protected override bool TryParseMemberAccessExpression(string expression, out MDbgValue value, out string identifier)
        {
            value = null;
            identifier = null;

            SyntaxNode node;
            string errorMessage;

            // The text goes through the same exception-expression preparation as
            // EvaluateExpression, so both paths parse identical input.
            var exceptionPrepared = PrepareExceptionEvaluationExpressionForParsing(expression);
            if (!ParseExpression(exceptionPrepared, out node, out errorMessage))
            {
                return false;
            }

            // ParseExpression only yields expression statements, so this cast succeeds whenever
            // parsing did.
            var expressionStatement = node as ExpressionStatementSyntax;
            if (expressionStatement == null)
            {
                return false;
            }

            var memberAccessExpression = expressionStatement.Expression as MemberAccessExpressionSyntax;
            if (memberAccessExpression == null)
            {
                return false;
            }

            value = EvaluateNode(memberAccessExpression.Expression);
            // ValueText drops a verbatim prefix, so "x.@class" yields "class".
            identifier = memberAccessExpression.Name.Identifier.ValueText;

            return true;
        }

        /// <summary>
        /// Each call builds a new C# injection service tied to the current process and to this
        /// evaluator.
        /// </summary>
        protected override EvaluationInjectionService CreateEvaluationInjectionService()
        {
            return new EvaluationInjectionServiceCSharp(Process, this);
        }

        /// <summary>
        /// Returns the full runtime name for a C# keyword alias, or null when the keyword is not in
        /// the table. Lookups use the default case-sensitive comparer, so "Int" does not match.
        /// </summary>
        protected override string TryGetTypeNameFromAliasKeyword(string alias)
        {
            if (systemTypesFullNames == null)
            {
                // typeof(...).ToString() yields the namespace-qualified name, e.g. "System.Double"
                // for "double".
                systemTypesFullNames = new Dictionary<string, string>
                {
                    { "byte", typeof(byte).ToString() },
                    { "sbyte", typeof(sbyte).ToString() },
                    { "short", typeof(short).ToString() },
                    { "ushort", typeof(ushort).ToString() },
                    { "int", typeof(int).ToString() },
                    { "uint", typeof(uint).ToString() },
                    { "long", typeof(long).ToString() },
                    { "ulong", typeof(ulong).ToString() },
                    { "float", typeof(float).ToString() },
                    { "double", typeof(double).ToString() },
                    { "decimal", typeof(decimal).ToString() },
                    { "object", typeof(object).ToString() },
                    { "bool", typeof(bool).ToString() },
                    { "char", typeof(char).ToString() },
                    { "string", typeof(string).ToString() },
                    { "void", typeof(void).ToString() },
                };
            }

            string result;
            if (systemTypesFullNames.TryGetValue(alias, out result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Evaluates each argument expression left to right into an array of the same length.
        /// Failed arguments stay as null entries for the caller to check. Argument names and
        /// ref/out modifiers are not read. It serves both parenthesised call arguments and
        /// bracketed indexer arguments.
        /// </summary>
        private MDbgValue[] EvaluateArguments(BaseArgumentListSyntax arguments)
        {
            var result = new MDbgValue[arguments.Arguments.Count];

            for (int i = 0; i < arguments.Arguments.Count; i++)
            {
                result[i] = EvaluateNode(arguments.Arguments[i].Expression);
            }

            return result;
        }

        /// <summary>
        /// Resolves three type-name shapes: a keyword ("int" goes through the alias table to
        /// "System.Int32"), a simple name ("Foo") or a dotted qualified name
        /// ("System.Text.StringBuilder"), which is passed as its source text. Any other shape, such
        /// as a generic or array type, gives null.
        /// </summary>
        private CorType GetCorTypeFromExpression(ExpressionSyntax expression)
        {
            var predefinedTypeSyntax = expression as PredefinedTypeSyntax;
            if (predefinedTypeSyntax != null)
            {
                var fullName = GetTypeNameFromAliasKeyword(predefinedTypeSyntax.Keyword.ValueText);
                return Process.ResolveType(fullName);
            }

            var identifierNameSyntax = expression as IdentifierNameSyntax;
            if (identifierNameSyntax != null)
            {
                return Process.ResolveType(identifierNameSyntax.Identifier.ValueText);
            }

            var qualifiedNameSyntax = expression as QualifiedNameSyntax;
            if (qualifiedNameSyntax != null)
            {
                return Process.ResolveType(qualifiedNameSyntax.ToString());
            }

            return null;
        }

        /// <summary>
        /// Splits a call's callee into method name and target. For "obj.M()" it evaluates obj as
        /// the instance. If that yields null, it retries the same text as a type, so "Math.Abs(-1)"
        /// becomes a static call on Math. For "M()" or "M&lt;T&gt;()" only the name is set and
        /// generic arguments are dropped. It returns false when no name was found, e.g. "a[0]()".
        /// </summary>
        private bool ProcessInvocationExpression(
            ExpressionSyntax expression,
            out string methodName,
            out MDbgValue instance,
            out CorType targetType)
        {
            methodName = string.Empty;
            instance = null;
            targetType = null;

            switch (expression.Kind())
            {
                case SyntaxKind.SimpleMemberAccessExpression:
                    var memberAccessExpression = expression as MemberAccessExpressionSyntax;
                    // The receiver is evaluated before any call arguments, because EvaluateNode
                    // calls this method before EvaluateArguments.
                    instance = EvaluateNode(memberAccessExpression.Expression);
                    if (instance == null)
                    {
                        targetType = GetCorTypeFromExpression(memberAccessExpression.Expression);
                    }

                    methodName = memberAccessExpression.Name.Identifier.ValueText;
                    break;

                case SyntaxKind.IdentifierName:
                case SyntaxKind.GenericName:
                    var nameSyntax = expression as SimpleNameSyntax;
                    methodName = nameSyntax.Identifier.ValueText;
                    break;
            }

            return !string.IsNullOrEmpty(methodName);
        }

        /// <summary>
        /// Recursive dispatcher from syntax kind to evaluation primitive. C# evaluates method
        /// arguments left to right, so the left operand is evaluated before the right. For
        /// "&amp;&amp;" and "||", both operands are evaluated before the primitive is called.
        /// Unsupported kinds return null rather than throwing.
        /// </summary>
        private MDbgValue EvaluateNode(SyntaxNode node)
        {
            switch (node.Kind())
            {
                case SyntaxKind.AddExpression:
                    var addExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateAdd(EvaluateNode(addExpressionSyntax.Left), EvaluateNode(addExpressionSyntax.Right));

                case SyntaxKind.AddAssignmentExpression:
                    var addAssignmentExpressionSyntax = node as AssignmentExpressionSyntax;
                    return EvaluateAddAssignment(
                        EvaluateNode(addAssignmentExpressionSyntax.Left),
                        EvaluateNode(addAssignmentExpressionSyntax.Right));

                case SyntaxKind.AndAssignmentExpression:
                    var andAssignmentExpressionSyntax = node as AssignmentExpressionSyntax;
                    return EvaluateAndAssignment(
                        EvaluateNode(andAssignmentExpressionSyntax.Left),
                        EvaluateNode(andAssignmentExpressionSyntax.Right));

                // The token text ("base") is passed on; resolving it against the current frame is
                // left to the base class.
                case SyntaxKind.BaseExpression:
                    var baseExpressionSyntax = node as BaseExpressionSyntax;
                    return EvaluateBaseExpression(baseExpressionSyntax.Token.ValueText);

                case SyntaxKind.AsExpression:
                    var asExpressionSyntax = node as BinaryExpressionSyntax;
                    // The right side must name a type. EvaluateType throws when it cannot be
                    // resolved, so "x as Unknown" raises instead of returning null.
                    return EvaluateAs(EvaluateNode(asExpressionSyntax.Left), EvaluateType(asExpressionSyntax.Right));

                case SyntaxKind.IsExpression:
                    var isExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateIs(EvaluateNode(isExpressionSyntax.Left), EvaluateType(isExpressionSyntax.Right));

                case SyntaxKind.BitwiseAndExpression:
                    var bitwiseANDSyntax = node as BinaryExpressionSyntax;
                    return EvaluateBitwiseAnd(EvaluateNode(bitwiseANDSyntax.Left), EvaluateNode(bitwiseANDSyntax.Right));

                case SyntaxKind.BitwiseNotExpression:
                    var bitwiseNotSyntax = node as PrefixUnaryExpressionSyntax;
                    return EvaluateBitwiseNot(EvaluateNode(bitwiseNotSyntax.Operand));

                case SyntaxKind.BitwiseOrExpression:
                    var bitwiseORSyntax = node as BinaryExpressionSyntax;
                    return EvaluateBitwiseOr(EvaluateNode(bitwiseORSyntax.Left), EvaluateNode(bitwiseORSyntax.Right));

                // The overflow context is not applied; "checked(a + b)" evaluates exactly like "a
                // + b".
                case SyntaxKind.CheckedExpression:
                    return EvaluateNode((node as CheckedExpressionSyntax).Expression);

                case SyntaxKind.UncheckedExpression:
                    // Roslyn represents both checked and unchecked with CheckedExpressionSyntax,
                    // so this cast is valid for the unchecked kind.
                    return EvaluateNode((node as CheckedExpressionSyntax).Expression);

                case SyntaxKind.DivideAssignmentExpression:
                    var divideAssignmentSyntax = node as AssignmentExpressionSyntax;
                    return EvaluateDivideAssignment(
                        EvaluateNode(divideAssignmentSyntax.Left),
                        EvaluateNode(divideAssignmentSyntax.Right));

                case SyntaxKind.DivideExpression:
                    var divideExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateDivide(
                        EvaluateNode(divideExpressionSyntax.Left), EvaluateNode(divideExpressionSyntax.Right));

                case SyntaxKind.EqualsExpression:
                    var equalsExpressionSyntax = node as BinaryExpressionSyntax;
                    // The operator text is passed along with the operands.
                    return EvaluateEquals(
                        EvaluateNode(equalsExpressionSyntax.Left), EvaluateNode(equalsExpressionSyntax.Right), "==");

                case SyntaxKind.ExclusiveOrAssignmentExpression:
                    var exclusiveOrAssignmentExpressionSyntax = node as AssignmentExpressionSyntax;
                    return EvaluateExclusiveOrAssignment(
                        EvaluateNode(exclusiveOrAssignmentExpressionSyntax.Left),
                        EvaluateNode(exclusiveOrAssignmentExpressionSyntax.Right));

                case SyntaxKind.ExclusiveOrExpression:
                    var exclusiveOrExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateExclusiveOr(
                        EvaluateNode(exclusiveOrExpressionSyntax.Left),
                        EvaluateNode(exclusiveOrExpressionSyntax.Right), "^");

                case SyntaxKind.GreaterThanExpression:
                    var greaterThanExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateGreaterThan(
                        EvaluateNode(greaterThanExpressionSyntax.Left),
                        EvaluateNode(greaterThanExpressionSyntax.Right));

                case SyntaxKind.GreaterThanOrEqualExpression:
                    var greaterThanOrEqualExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateGreaterThanOrEqual(
                        EvaluateNode(greaterThanOrEqualExpressionSyntax.Left),
                        EvaluateNode(greaterThanOrEqualExpressionSyntax.Right));

                case SyntaxKind.LeftShiftAssignmentExpression:
                    var leftShiftAssignmentSyntax = node as AssignmentExpressionSyntax;
                    return EvaluateLeftShiftAssignment(
                        EvaluateNode(leftShiftAssignmentSyntax.Left),
                        EvaluateNode(leftShiftAssignmentSyntax.Right));

                case SyntaxKind.LeftShiftExpression:
                    var leftShiftExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateLeftShift(
                        EvaluateNode(leftShiftExpressionSyntax.Left), EvaluateNode(leftShiftExpressionSyntax.Right));

                case SyntaxKind.LessThanExpression:
                    var lessThanExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateLessThan(
                        EvaluateNode(lessThanExpressionSyntax.Left), EvaluateNode(lessThanExpressionSyntax.Right));

                case SyntaxKind.LessThanOrEqualExpression:
                    var lessThanOrEqualExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateLessThanOrEqual(
                        EvaluateNode(lessThanOrEqualExpressionSyntax.Left),
                        EvaluateNode(lessThanOrEqualExpressionSyntax.Right));

                case SyntaxKind.LogicalAndExpression:
                    var logicalAndExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateLogicalAnd(
                        EvaluateNode(logicalAndExpressionSyntax.Left),
                        EvaluateNode(logicalAndExpressionSyntax.Right), "&&", false);

                case SyntaxKind.LogicalNotExpression:
                    var logicalNotSyntax = node as PrefixUnaryExpressionSyntax;
                    return EvaluateLogicalNot(EvaluateNode(logicalNotSyntax.Operand), "!");

                case SyntaxKind.LogicalOrExpression:
                    var logicalORSyntax = node as BinaryExpressionSyntax;
                    return EvaluateLogicalOr(
                        EvaluateNode(logicalORSyntax.Left), EvaluateNode(logicalORSyntax.Right), "||", false);

                case SyntaxKind.ModuloAssignmentExpression:
                    var moduloAssignmentSyntax = node as AssignmentExpressionSyntax;
                    return EvaluateModuloAssignment(
                        EvaluateNode(moduloAssignmentSyntax.Left), EvaluateNode(moduloAssignmentSyntax.Right));

                case SyntaxKind.ModuloExpression:
                    var moduloExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateModulo(
                        EvaluateNode(moduloExpressionSyntax.Left), EvaluateNode(moduloExpressionSyntax.Right));

                case SyntaxKind.MultiplyAssignmentExpression:
                    var multiplyAssignmentSyntax = node as AssignmentExpressionSyntax;
                    return EvaluateMultiplyAssignment(
                        EvaluateNode(multiplyAssignmentSyntax.Left),
                        EvaluateNode(multiplyAssignmentSyntax.Right));

                case SyntaxKind.MultiplyExpression:
                    var multiplyExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateMultiply(
                        EvaluateNode(multiplyExpressionSyntax.Left), EvaluateNode(multiplyExpressionSyntax.Right));

                case SyntaxKind.NotEqualsExpression:
                    var notEqualsExpressionSyntax = node as BinaryExpressionSyntax;
                    return EvaluateNotEquals(
                        EvaluateNode(notEqualsExpressionSyntax.Left),
                        EvaluateNode(notEqualsExpressionSyntax.Right), "!=");

                case SyntaxKind.NullLiteralExpression:
                    // A null literal needs no operands; the base class produces the debuggee null
                    // value.
                    return EvaluateNullLiteral();

                case SyntaxKind.ObjectCreationExpression:
                    // The direct cast cannot fail, because the node kind already guarantees
                    // ObjectCreationExpressionSyntax.
                    return EvaluateObjectCreationExpression((ObjectCreationExpressionSyntax)node);

                case SyntaxKind.OrAssignmentExpression:
                    var orAssignmentExpressionSyntax = node as AssignmentExpressionSyntax;
                    return EvaluateOrAssignment(
                        EvaluateNode(orAssignmentExpressionSyntax.Left),
                        EvaluateNode(orAssignmentExpressionSyntax.Right));

                case SyntaxKind.ParenthesizedExpression:
                    var parenthesizedExpressionSyntax = node as ParenthesizedExpressionSyntax;
                    // Parentheses only affect grouping, already fixed by the tree shape, so the
                    // inner expression is evaluated directly.
                    return EvaluateNode(parenthesizedExpressionSyntax.Expression);

                case SyntaxKind.PostDecrementExpression:
                    var postDecrementSyntax = node as PostfixUnaryExpressionSyntax;
                    return EvaluatePostDecrement(EvaluateNode(postDecrementSyntax.Operand));

                case SyntaxKind.PostIncrementExpression:
                    var postIncrementSyntax = node as PostfixUnaryExpressionSyntax;
                    return EvaluatePostIncrement(EvaluateNode(postIncrementSyntax.Operand));

                case SyntaxKind.PreDecrementExpression:
                    var preDecrementSyntax = node as PrefixUnaryExpressionSyntax;
                    return EvaluatePreDecrement(EvaluateNode(preDecrementSyntax.Operand));

                case SyntaxKind.PreIncrementExpression:
                    var preIncrementSyntax = node as PrefixUnaryExpressionSyntax;
                    return EvaluatePreIncrement(EvaluateNode(preIncrementSyntax.Operand));

                case SyntaxKind.RightShiftAssignmentExpression:
                    var rightShiftAssignmentExpressionSyntax = node as AssignmentExpressionSyntax;
                    return EvaluateRightShiftAssignment(
                        EvaluateNode(rightShiftAssignmentExpressionSyntax.Left),
                        EvaluateNode(rightShiftAssignmentExpressionSyntax.Right));

                case SyntaxKind.RightShiftExpression:
                    var rightShiftSyntax = node as BinaryExpressionSyntax;
                    return EvaluateRightShift(
                        EvaluateNode(rightShiftSyntax.Left), EvaluateNode(rightShiftSyntax.Right));

                case SyntaxKind.SimpleAssignmentExpression:
                    var simpleAssignmentSyntax = node as AssignmentExpressionSyntax;
                    return EvaluateAssignment(
                        EvaluateNode(simpleAssignmentSyntax.Left), EvaluateNode(simpleAssignmentSyntax.Right));

                case SyntaxKind.SubtractAssignmentExpression:
                    var subtractAssignmentSyntax = node as AssignmentExpressionSyntax;
                    return EvaluateSubAssignment(
                        EvaluateNode(subtractAssignmentSyntax.Left), EvaluateNode(subtractAssignmentSyntax.Right));

                case SyntaxKind.SubtractExpression:
                    var subtractSyntax = node as BinaryExpressionSyntax;
                    return EvaluateSubtract(EvaluateNode(subtractSyntax.Left), EvaluateNode(subtractSyntax.Right));

                case SyntaxKind.FalseLiteralExpression:
                case SyntaxKind.TrueLiteralExpression:
                    var boolLiteralExpressionSyntax = node as LiteralExpressionSyntax;
                    // Literal text is passed as "true" or "false".
                    return EvaluateBool(boolLiteralExpressionSyntax.Token.ValueText);

                case SyntaxKind.UnaryMinusExpression:
                    var unaryMinusSyntax = node as PrefixUnaryExpressionSyntax;
                    return EvaluateUnaryMinus(EvaluateNode(unaryMinusSyntax.Operand));

                case SyntaxKind.UnaryPlusExpression:
                    var unaryPlusSyntax = node as PrefixUnaryExpressionSyntax;
                    return EvaluateUnaryPlus(EvaluateNode(unaryPlusSyntax.Operand));

                case SyntaxKind.NumericLiteralExpression:
                    // The whole token is passed, so the base class sees its text and parsed value,
                    // including any suffix such as "1L".
                    return EvaluateNumericLiteral((node as LiteralExpressionSyntax).Token);

                case SyntaxKind.StringLiteralExpression:
                    return EvaluateStringLiteral((node as LiteralExpressionSyntax).Token);

                // A generic name is treated like a plain identifier; "Foo<int>" evaluates as "Foo"
                // with its type arguments ignored.
                case SyntaxKind.IdentifierName:
                case SyntaxKind.GenericName:
                    var identifierNameSyntax = node as SimpleNameSyntax;
                    return EvaluateIdentifierExpression(identifierNameSyntax.Identifier.ValueText);

                case SyntaxKind.PredefinedType:
                    var predefinedTypeSyntax = (PredefinedTypeSyntax)node;
                    // A bare keyword such as "int" is evaluated as a type, not as a value.
                    return TryEvaluateType(predefinedTypeSyntax.Keyword.ValueText);

                case SyntaxKind.ExpressionStatement:
                    var expressionStatementSyntax = node as ExpressionStatementSyntax;
                    return EvaluateNode(expressionStatementSyntax.Expression);

                case SyntaxKind.SimpleMemberAccessExpression:
                    var memberAccessExpressionSyntax = node as MemberAccessExpressionSyntax;
                    // The left side is always evaluated first, even when it names a type. Only
                    // when member access on that value yields null does the code fall back to the
                    // whole dotted text as a type member.
                    var memberAccessExpression = EvaluateMemberAccess(
                        EvaluateNode(memberAccessExpressionSyntax.Expression),
                        memberAccessExpressionSyntax.Name.Identifier.ValueText);
                    if (memberAccessExpression != null)
                    {
                        return memberAccessExpression;
                    }
                    else
                    {
                        // it can be a member of type, e.g. String.Empty
                        return TryEvaluateType(memberAccessExpressionSyntax.ToString());
                    }

                case SyntaxKind.InvocationExpression:
                    var invocationExpressionSyntax = node as InvocationExpressionSyntax;
                    string methodName;
                    MDbgValue instance;
                    CorType targetType;
                    // Null is returned when the callee is not a simple name or a simple member
                    // access.
                    if (!ProcessInvocationExpression(invocationExpressionSyntax.Expression, out methodName, out instance, out targetType))
                    {
                        return null;
                    }

                    var arguments = EvaluateArguments(invocationExpressionSyntax.ArgumentList);
                    // Arguments are evaluated after the instance, so side effects in the receiver
                    // happen first. The Get direction is passed for every call made through this
                    // path.
                    return EvaluateInvocation(
                        instance, targetType, methodName, arguments, PropertyAccessDirection.Get);

                case SyntaxKind.ThisExpression:
                    return EvaluateThisExpression();

                case SyntaxKind.ElementAccessExpression:
                    var elementAccessExpressionSyntax = node as ElementAccessExpressionSyntax;
                    // All bracketed arguments are passed together, so "m[1, 2]" reaches
                    // EvaluateElementAccess with two index values.
                    var array = EvaluateNode(elementAccessExpressionSyntax.Expression);
                    return EvaluateElementAccess(array, EvaluateArguments(elementAccessExpressionSyntax.ArgumentList));

                default:
                    // Kinds not listed, such as casts, conditional "?:" expressions, character
                    // literals and lambdas, evaluate to null.
                    return null;
            }
        }

        /// <summary>
        /// The type is resolved first, and an unknown type throws. Then the constructor arguments
        /// are evaluated; if any of them is null, the whole creation yields null instead of
        /// constructing. Otherwise the raw CorValue of each argument is passed to the
        /// object-creation helper along with both type forms.
        /// </summary>
        private MDbgValue EvaluateObjectCreationExpression(ObjectCreationExpressionSyntax node)
        {
            CorType corType;
            var type = EvaluateType(node.Type, out corType);

            var args = EvaluateArguments(node.ArgumentList);
            if (args.Contains(null))
            {
                return null;
            }

            return ExpressionEvaluatorUtilities.CreateNewObject(
                Process, corType, type, args.Select(x => x.CorValue).ToArray());
        }

        /// <summary>
        /// Overload for callers that need only the reflection Type; the resolved CorType is
        /// discarded.
        /// </summary>
        private Type EvaluateType(ExpressionSyntax node)
        {
            CorType corType;
            return EvaluateType(node, out corType);
        }

        /// <summary>
        /// Resolves the syntax to a CorType in the debuggee and throws with the node text appended
        /// when that fails. It then finds the module holding the type's class and reads the
        /// reflection Type for its metadata token through that module's importer.
        /// </summary>
        private Type EvaluateType(ExpressionSyntax node, out CorType corType)
        {
            corType = GetCorTypeFromExpression(node);

            if (corType == null)
            {
                throw new Exception(ExpressionEvaluatorErrorMessages.CannotResolveType + node);
            }

            var cls = corType.Class;
            var module = Process.Modules.Lookup(cls.Module);
            return module.Importer.GetType(cls.Token);
        }
    }
}
