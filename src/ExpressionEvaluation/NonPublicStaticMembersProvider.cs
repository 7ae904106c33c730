/*
 * Serves expressions that carry both "static" and "hidden", which is the Non-Public members node
 * under Static members. It lists private and internal static members of the evaluated value.
 */
using System.Collections.Generic;

using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
	class NonPublicStaticMembersProvider : EvaluationProvider
	{
		private const string StaticFormatSpecifier = "static";
		private const string NonPublicFormatSpecifier = "hidden";

		public NonPublicStaticMembersProvider(IEvaluationProviderSite site) : base(site)
		{
		}

		public static string AddFormatSpecifierToExpression(string expression)
		{
			// Adds static and then hidden, so "obj" becomes "obj, static, hidden".
			return EvaluationFormatSpecifiersService.AddSpecifier(EvaluationFormatSpecifiersService.AddSpecifier(expression, StaticFormatSpecifier), NonPublicFormatSpecifier);
		}

		/// <summary>
		/// Both specifiers must be present, in either order.
		/// </summary>
		public static bool IsFormatSupported(string expression) =>
			EvaluationFormatSpecifiersService.IsSpecifierPresent(expression, StaticFormatSpecifier) &&
			EvaluationFormatSpecifiersService.IsSpecifierPresent(expression, NonPublicFormatSpecifier);

		public override IEnumerable<EvaluationResult> EvaluateChildren(string expression)
		{
			// Stripping every specifier leaves the bare expression, both for evaluation and as the
			// base of the child names.
			string expressionWithoutSpecifiers = EvaluationFormatSpecifiersService.RemoveAllSpecifiers(expression);
			IEnumerable<EvaluationResult> errorResult;
			var parentInstance = GetParentValue(expressionWithoutSpecifiers, out errorResult);

			if (parentInstance == null)
			{
				return errorResult;
			}

			return Site.EvaluateMembersOrArrayElements(expressionWithoutSpecifiers, parentInstance, EvaluatedMemberAttributes.Static | EvaluatedMemberAttributes.PrivateAndInternal, null, null);
		}
	}
}
