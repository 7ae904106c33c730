/*
 * Evaluates Visual Basic expressions typed in the debugger against a live process by parsing them
 * with Roslyn and walking the resulting syntax tree. ParseExpression turns text into a single
 * expression node, and EvaluateExpression and TryParseMemberAccessExpression hand that node to
 * EvaluateNode. EvaluateNode dispatches recursively on syntax kind to the base class's operator,
 * literal, identifier and member helpers. Because VB writes calls, property reads and array
 * indexing all as X(...), ProcessInvocationExpression decides which one an invocation node means.
 * Type names are resolved in the debuggee through GetCorTypeFromExpression, and VB type keywords
 * are mapped to CLR names by a lazily built static table.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection;
using System.Linq;
using System.Reflection;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.Roslyn
{
	internal class ExpressionEvaluationServiceVisualBasic :
		ExpressionEvaluationServiceRoslyn
	{
#pragma warning disable SA1202
		/// <summary>
		/// Keyword-to-CLR-name table shared by every instance; it stays null until
		/// TryGetTypeNameFromAliasKeyword first runs and fills it.
		/// </summary>
		static Dictionary<string, string> systemTypesFullNames;
#pragma warning restore SA1202

		public ExpressionEvaluationServiceVisualBasic(
			Microsoft.Samples.Debugging.MdbgEngine.MDbgProcess process,
			Func<Microsoft.Samples.Debugging.MdbgEngine.MDbgFrame> getCurrentManagedFrameFunc,
			Action<string> logFunc,
			Veldevik.Scripter.Debugger.IScopeResolutionService scopeResolutionService) :
			base(process, getCurrentManagedFrameFunc,
			logFunc, scopeResolutionService)
		{
		}

		/// <summary>
		/// VB identifiers ignore case, so the base class is told to look names up
		/// case-insensitively.
		/// </summary>
		protected override bool CaseSensitive => false;

		/// <summary>
		/// VB spelling of a null reference, used wherever the base class renders null.
		/// </summary>
		protected override string NullStringValue => "Nothing";

		protected override Microsoft.Samples.Debugging.MdbgEngine.Language Language =>
			Microsoft.Samples.Debugging.MdbgEngine.Language.VB;

		/// <summary>
		/// Converts the base result to VB indexing notation by swapping every square bracket for a
		/// parenthesis, so "a[0]" is shown as "a(0)"; brackets inside string content are swapped
		/// too, and non-string results pass through unchanged.
		/// </summary>
		protected override object InvokeToString(
			Microsoft.Samples.Debugging.MdbgEngine.MDbgValue mv)
		{
			object result = base.InvokeToString(mv);

			if (result is string)
				return ((string)result).Replace("[", "(").Replace("]", ")");

			return result;
		}

		protected bool ParseExpression(string expression, out SyntaxNode node, out string errorMessage)
		{
			node = null;
			errorMessage = string.Empty;
			// The text is wrapped as an argument of a call and parsed as a script, so a bare
			// expression is accepted; "x + 1" becomes "eval(x + 1)", and the argument yields the
			// AddExpression node for x + 1.
			var tree = VisualBasicSyntaxTree.ParseText(
				string.Format("eval({0})", expression), VisualBasicParseOptions.Default.WithKind(SourceCodeKind.Script));

			// Only the first error diagnostic is reported; warnings never stop parsing.
			var error = tree.GetDiagnostics().Where(t => t.Severity == DiagnosticSeverity.Error).FirstOrDefault();
			if (error != null)
			{
				errorMessage = error.ToString();
				return false;
			}

			// DescendantNodes walks in document order, so the first expression statement is the
			// wrapper call itself rather than anything nested in the user's text.
			var statement = tree.GetRoot().DescendantNodes().OfType<
				ExpressionStatementSyntax>().FirstOrDefault();

			// The wrapper invocation comes before any call inside the user's text in this walk, so
			// its first argument is the whole user expression.
			var call = statement?.DescendantNodes().OfType<
				InvocationExpressionSyntax>().FirstOrDefault();

			var argument = call?.ArgumentList.Arguments.FirstOrDefault();
			node = argument?.GetExpression();
			// False when the parse was error-free but no argument node was found; node is then
			// null.
			return node != null;
		}

		protected override Microsoft.Samples.Debugging.MdbgEngine.MDbgValue
			EvaluateExpression(string expression, out string errorMessage)
		{
			SyntaxNode node = null;
			errorMessage = string.Empty;

			// "$exception" is not valid VB syntax and goes straight to the base evaluator. A
			// failed parse also falls back there; the base error text is discarded, so
			// errorMessage keeps the parse error.
			if (expression != "$exception" && ParseExpression(expression, out node, out errorMessage))
				return EvaluateNode(node);

			return base.EvaluateExpression(expression, out _);
		}

		protected override string MakeArrayElementAccessExpression(string arrayExpression, int[] indices)
		{
			// Builds VB indexing syntax, for example "arr" with indices 1 and 2 becomes
			// "arr(1,2)".
			return string.Concat(arrayExpression, "(", string.Join(",",
				indices), ")");
		}

		/// <summary>
		/// Splits a dotted expression into an evaluated left side and an unevaluated last name;
		/// "a.b.c" gives value = value of a.b and identifier = "c". It returns true even when the
		/// left side evaluates to null.
		/// </summary>
		protected override bool TryParseMemberAccessExpression(string expression,
			out Microsoft.Samples.Debugging.MdbgEngine.MDbgValue value,
			out string identifier)
		{
			value = null;
			identifier = null;

			if (!ParseExpression(PrepareExceptionEvaluationExpressionForParsing(expression),
				out SyntaxNode node, out string errorMessage))
			{
				return false;
			}

			// Anything other than a member access, such as a bare identifier or a call, is
			// rejected here.
			if (!(node is MemberAccessExpressionSyntax memberAccessExpression))
			{
				return false;
			}

			value = EvaluateNode(memberAccessExpression.Expression);
			identifier = memberAccessExpression.Name.Identifier.ValueText;
			return true;
		}

		protected override EvaluationInjectionService CreateEvaluationInjectionService()
		{
			// The VB injection service receives this evaluator as well as the process.
			return new EvaluationInjectionServiceVisualBasic(
				Process, this);
		}

		/// <summary>
		/// Maps a VB type keyword to its CLR full name, for example "integer" to "System.Int32"
		/// since the table ignores case; unknown keywords give null.
		/// </summary>
		protected override string TryGetTypeNameFromAliasKeyword(string alias)
		{
			if (systemTypesFullNames == null)
			{
				systemTypesFullNames = new Dictionary<string, string>(
					StringComparer.OrdinalIgnoreCase);

				systemTypesFullNames.Add("Boolean", typeof(bool).ToString());
				systemTypesFullNames.Add("Byte", typeof(byte).ToString());
				systemTypesFullNames.Add("Char", typeof(char).ToString());
				systemTypesFullNames.Add("Date", typeof(System.DateTime).ToString());
				systemTypesFullNames.Add("Decimal", typeof(decimal).ToString());
				systemTypesFullNames.Add("Double", typeof(double).ToString());
				systemTypesFullNames.Add("Integer", typeof(int).ToString());
				systemTypesFullNames.Add("Long", typeof(long).ToString());
				systemTypesFullNames.Add("Object", typeof(object).ToString());
				systemTypesFullNames.Add("SByte", typeof(sbyte).ToString());
				systemTypesFullNames.Add("Short", typeof(short).ToString());
				systemTypesFullNames.Add("Single", typeof(float).ToString());
				systemTypesFullNames.Add("String", typeof(string).ToString());
				systemTypesFullNames.Add("UInteger", typeof(uint).ToString());
				systemTypesFullNames.Add("ULong", typeof(ulong).ToString());
				systemTypesFullNames.Add("UShort", typeof(ushort).ToString());
			}

			if (systemTypesFullNames.TryGetValue(alias, out string result))
				return result;

			return null;
		}

		/// <summary>
		/// Classifies the callee of an invocation. For a.b it evaluates a, resolves a as a type
		/// when it has no value, and reports b as a property when a has such a property, otherwise
		/// as a method. For a bare name it only evaluates the name, so methodName stays null and
		/// the caller treats the arguments as indices.
		/// </summary>
		private bool ProcessInvocationExpression(ExpressionSyntax expression,
			out string methodName, out string propertyName,
			out Microsoft.Samples.Debugging.MdbgEngine.MDbgValue instance,
			out Microsoft.Samples.Debugging.CorDebug.CorType targetType)
		{
			methodName = null;
			propertyName = null;
			instance = null;
			targetType = null;

			switch (expression.Kind())
			{
				case SyntaxKind.SimpleMemberAccessExpression:
					var memberAccessExpression = expression as
						MemberAccessExpressionSyntax;

					instance = EvaluateNode(memberAccessExpression.Expression);
					// A null left side may be a type name, as Math in Math.Max(1, 2); targetType
					// is then available to the caller for a static call.
					if (instance == null)
						targetType = GetCorTypeFromExpression(memberAccessExpression.Expression);

					methodName = memberAccessExpression.Name.Identifier.ValueText;

					// On a type value the member counts as a property only when the injection
					// service finds a value for it; otherwise it stays a method name.
					if (instance is ExpressionEvaluationService.TypeValue)
					{
						var value = EvaluationInjectionService.TryEvaluateTypeMember(
							((ExpressionEvaluationService.TypeValue)instance).Type,
							GetString(methodName));

						if (value != null)
						{
							propertyName = methodName;
							methodName = null;
						}
					}
					else if (instance != null && instance.HasProperty(System.Reflection.BindingFlags.Instance |
						System.Reflection.BindingFlags.Static |
						System.Reflection.BindingFlags.Public |
						System.Reflection.BindingFlags.NonPublic |
						System.Reflection.BindingFlags.GetProperty, methodName))
					{
						// Call property
						propertyName = methodName;
						methodName = null;
					}

					break;

				case SyntaxKind.IdentifierName:
				case SyntaxKind.GenericName:
					instance = EvaluateNode(expression);
					break;
			}

			// A member access always fills methodName or propertyName, so it returns true unless
			// the name is empty; a bare name succeeds only when it evaluates to a value, and other
			// callee kinds fail.
			return !string.IsNullOrEmpty(methodName) ||
				!string.IsNullOrEmpty(propertyName) || instance != null;
		}

		private Microsoft.Samples.Debugging.MdbgEngine.MDbgValue EvaluateNode(SyntaxNode node)
		{
			// Binary cases evaluate the left operand and then the right before calling the base
			// operator, so AndAlso and OrElse evaluate both sides here as well. The operator text
			// and flag passed on are what separate And from AndAlso and Or from OrElse for the
			// base helpers. Unhandled kinds return null.
			switch (node.Kind())
			{
				case SyntaxKind.AddExpression:
					var addExpression = node as BinaryExpressionSyntax;
					return EvaluateAdd(EvaluateNode(addExpression.Left),
						EvaluateNode(addExpression.Right));

				case SyntaxKind.AndAlsoExpression:
					var andAlsoExpression = node as BinaryExpressionSyntax;
					return EvaluateLogicalAnd(EvaluateNode(andAlsoExpression.Left),
						EvaluateNode(andAlsoExpression.Right), " AndAlso ", false);

				case SyntaxKind.AndExpression:
					var andExpression = node as BinaryExpressionSyntax;
					return EvaluateLogicalAnd(EvaluateNode(andExpression.Left),
						EvaluateNode(andExpression.Right), " And ", true);

				case SyntaxKind.ExponentiateExpression:
					var exponentiateExpression = node as BinaryExpressionSyntax;
					return EvaluateExponentiate(EvaluateNode(exponentiateExpression.Left),
						EvaluateNode(exponentiateExpression.Right));

				case SyntaxKind.InvocationExpression:
					var invocationExpression = node as InvocationExpressionSyntax;

					string methodName;
					string propertyName;
					Microsoft.Samples.Debugging.MdbgEngine.MDbgValue instance;
					Microsoft.Samples.Debugging.CorDebug.CorType instanceType;

					var result = ProcessInvocationExpression(
						invocationExpression.Expression, out methodName,
						out propertyName, out instance, out instanceType);

					if (result)
					{
						// A method name wins first: arguments are evaluated and passed to the base
						// invocation helper along with the instance or, for static calls, the
						// resolved type.
						if (methodName != null)
						{
							return EvaluateInvocation(instance, instanceType, methodName,
							   EvaluateArguments(invocationExpression.ArgumentList),
							   ExpressionEvaluationService.PropertyAccessDirection.Get);
						}

						Microsoft.Samples.Debugging.MdbgEngine.MDbgValue value = null;

						if (propertyName != null)
						{
							value = EvaluateMemberAccess(instance, propertyName);
						}
						else
						{
							value = instance;
						}

						// Try an array access
						if ((value != null) && value.IsArrayType)
						{
							return value.GetArrayItem(EvaluateArguments(
								invocationExpression.ArgumentList)
								.Select(x => Convert.ToInt32(x.CorValue.CastToGenericValue().GetValue()))
								.ToArray());
						}
					}

					// Reached when the callee could not be classified, or when the value with
					// arguments is not an array.
					return null;

				case SyntaxKind.MeExpression:
					return EvaluateThisExpression();

				case SyntaxKind.NotExpression:
					var notExpression = node as UnaryExpressionSyntax;
					return EvaluateLogicalNot(EvaluateNode(notExpression.Operand), "Not ");

				case SyntaxKind.ObjectCreationExpression:
					var creationExpression = node as ObjectCreationExpressionSyntax;
					return EvaluateObjectCreationExpression(creationExpression);

				case SyntaxKind.OrElseExpression:
					var orElseExpression = node as BinaryExpressionSyntax;
					return EvaluateLogicalOr(EvaluateNode(orElseExpression.Left),
						EvaluateNode(orElseExpression.Right), " OrElse ", false);

				case SyntaxKind.OrExpression:
					var orExpression = node as BinaryExpressionSyntax;
					return EvaluateLogicalOr(EvaluateNode(orExpression.Left),
						EvaluateNode(orExpression.Right), " Or ", true);

				case SyntaxKind.DivideExpression:
					var divideExpression = node as BinaryExpressionSyntax;
					return EvaluateDivide(EvaluateNode(divideExpression.Left),
						EvaluateNode(divideExpression.Right));

				case SyntaxKind.EqualsExpression:
					var equalsExpression = node as BinaryExpressionSyntax;
					return EvaluateEquals(EvaluateNode(equalsExpression.Left),
						EvaluateNode(equalsExpression.Right), "=");

				case SyntaxKind.ExclusiveOrExpression:
					var exclusiveOrExpression = node as BinaryExpressionSyntax;
					return EvaluateExclusiveOr(EvaluateNode(exclusiveOrExpression.Left),
						EvaluateNode(exclusiveOrExpression.Right), " Xor ");

				case SyntaxKind.GreaterThanExpression:
					var greaterThanExpression = node as BinaryExpressionSyntax;
					return EvaluateGreaterThan(EvaluateNode(greaterThanExpression.Left),
						EvaluateNode(greaterThanExpression.Right));

				case SyntaxKind.GreaterThanOrEqualExpression:
					var gtOrEqExpression = node as BinaryExpressionSyntax;
					return EvaluateGreaterThanOrEqual(EvaluateNode(gtOrEqExpression.Left),
						EvaluateNode(gtOrEqExpression.Right));

				case SyntaxKind.LeftShiftExpression:
					var leftShiftExpression = node as BinaryExpressionSyntax;
					return EvaluateLeftShift(EvaluateNode(leftShiftExpression.Left),
						EvaluateNode(leftShiftExpression.Right));

				case SyntaxKind.LessThanExpression:
					var ltExpression = node as BinaryExpressionSyntax;
					return EvaluateLessThan(EvaluateNode(ltExpression.Left),
						EvaluateNode(ltExpression.Right));

				case SyntaxKind.LessThanOrEqualExpression:
					var lteqExpression = node as BinaryExpressionSyntax;
					return EvaluateLessThanOrEqual(EvaluateNode(lteqExpression.Left),
						EvaluateNode(lteqExpression.Right));

				case SyntaxKind.ModuloExpression:
					var moduloExpression = node as BinaryExpressionSyntax;
					return EvaluateModulo(EvaluateNode(moduloExpression.Left),
						EvaluateNode(moduloExpression.Right));

				case SyntaxKind.MultiplyExpression:
					var mulExpression = node as BinaryExpressionSyntax;
					return EvaluateMultiply(EvaluateNode(mulExpression.Left),
						EvaluateNode(mulExpression.Right));

				case SyntaxKind.NotEqualsExpression:
					var notEqExpression = node as BinaryExpressionSyntax;
					return EvaluateNotEquals(EvaluateNode(notEqExpression.Left),
						EvaluateNode(notEqExpression.Right), "<>");

				case SyntaxKind.RightShiftExpression:
					var rightShiftExpression = node as BinaryExpressionSyntax;
					return EvaluateRightShift(EvaluateNode(rightShiftExpression.Left),
						EvaluateNode(rightShiftExpression.Right));

				case SyntaxKind.SubtractExpression:
					var subExpression = node as BinaryExpressionSyntax;
					return EvaluateSubtract(EvaluateNode(subExpression.Left),
						EvaluateNode(subExpression.Right));

				case SyntaxKind.FalseLiteralExpression:
				case SyntaxKind.TrueLiteralExpression:
					var boolExpression = node as LiteralExpressionSyntax;
					// Passes the token text, "True" or "False", to the base parser.
					return EvaluateBool(boolExpression.Token.ValueText);

				case SyntaxKind.NumericLiteralExpression:
					var numExpression = node as LiteralExpressionSyntax;
					return EvaluateNumericLiteral(numExpression.Token);

				case SyntaxKind.StringLiteralExpression:
					var strExpression = node as LiteralExpressionSyntax;
					return EvaluateStringLiteral(strExpression.Token);

				case SyntaxKind.IdentifierName:
				case SyntaxKind.GenericName:
					var identifierExp = node as SimpleNameSyntax;
					// Only the identifier text is used, so the type arguments of a generic name
					// are not passed on.
					return EvaluateIdentifierExpression(identifierExp.Identifier.ValueText);

				case SyntaxKind.PredefinedType:
					var preTypeExp = (PredefinedTypeSyntax)node;
					// A type keyword such as Integer evaluates to a type value rather than to an
					// instance.
					return TryEvaluateType(preTypeExp.Keyword.ValueText);

				case SyntaxKind.ExpressionStatement:
					var statement = node as ExpressionStatementSyntax;
					return EvaluateNode(statement.Expression);

				case SyntaxKind.SimpleMemberAccessExpression:
					var memberAccessExpression = node as MemberAccessExpressionSyntax;

					var memberValue = EvaluateMemberAccess(
						EvaluateNode(memberAccessExpression.Expression),
						memberAccessExpression.Name.Identifier.ValueText);

					if (memberValue != null)
						return memberValue;

					// When no member value exists, the whole dotted text is tried as a type name,
					// so System.Math evaluates to a type value.
					return TryEvaluateType(node.ToString());
			}

			return null;
		}

		private Microsoft.Samples.Debugging.MdbgEngine.MDbgValue EvaluateObjectCreationExpression(
			ObjectCreationExpressionSyntax node)
		{
			Microsoft.Samples.Debugging.CorDebug.CorType corType;
			Type type = EvaluateType(node.Type, out corType);
			// New Foo with no parentheses has no argument list and is treated as zero arguments.
			var args = node.ArgumentList == null ? new Microsoft.Samples.Debugging.MdbgEngine.MDbgValue[0] : EvaluateArguments(node.ArgumentList);
			// If any argument fails to evaluate, the object is not created and null is returned.
			if (args.Contains(null))
				return null;

			return ExpressionEvaluatorUtilities.CreateNewObject(Process, corType, type,
				args.Select(x => x.CorValue).ToArray());
		}

		private Microsoft.Samples.Debugging.MdbgEngine.MDbgValue[]
			EvaluateArguments(ArgumentListSyntax arguments)
		{
			// Results keep argument positions; an argument that fails to evaluate leaves null in
			// its slot for the caller to check.
			var result = new
				Microsoft.Samples.Debugging.MdbgEngine.MDbgValue[arguments.Arguments.Count];

			for (int i = 0; i < arguments.Arguments.Count; i++)
			{
				result[i] = EvaluateNode(
					arguments.Arguments[i].GetExpression());
			}

			return result;
		}

		/// <summary>
		/// Overload for callers that need only the reflection type and not the debugger type.
		/// </summary>
		private Type EvaluateType(ExpressionSyntax node)
		{
			Microsoft.Samples.Debugging.CorDebug.CorType corType;
			return EvaluateType(node, out corType);
		}

		private Type EvaluateType(ExpressionSyntax node, out Microsoft.Samples.Debugging.CorDebug.CorType corType)
		{
			// Throws with the unresolved expression text appended, instead of returning null, when
			// the debuggee has no such type.
			corType = GetCorTypeFromExpression(node);

			if (corType == null)
				throw new Exception(ExpressionEvaluatorErrorMessages.CannotResolveType + node);

			var klass = corType.Class;

			// The reflection type is read from the owning module's metadata through its importer,
			// using the class token.
			Microsoft.Samples.Debugging.MdbgEngine.MDbgModule mod =
				this.Process.Modules.Lookup(klass.Module);

			return mod.Importer.GetType(klass.Token);
		}

		/// <summary>
		/// Resolves only three shapes: a type keyword, a simple identifier or a dotted qualified
		/// name. Any other expression, including generic names, gives null.
		/// </summary>
		private Microsoft.Samples.Debugging.CorDebug.CorType GetCorTypeFromExpression(ExpressionSyntax expression)
		{
			var predefType = expression as PredefinedTypeSyntax;
			if (predefType != null)
			{
				// Keywords are first turned into CLR names, so Integer is looked up as its
				// framework type.
				string typeName = GetTypeNameFromAliasKeyword(predefType.Keyword.ValueText);
				return Process.ResolveType(typeName);
			}

			var identifierName = expression as IdentifierNameSyntax;
			if (identifierName != null)
			{
				return Process.ResolveType(identifierName.Identifier.ValueText);
			}

			var qName = expression as QualifiedNameSyntax;
			if (qName != null)
			{
				return Process.ResolveType(qName.ToString());
			}

			return null;
		}
	}
}
