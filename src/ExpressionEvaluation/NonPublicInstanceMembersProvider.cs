/*
 * Serves the "hidden" specifier that SmartEvaluationProvider puts on its Non-Public members node,
 * listing the private and internal instance members of the evaluated value.
 */
using System.Collections.Generic;

using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
	class NonPublicInstanceMembersProvider : EvaluationProvider
	{
		private const string FormatSpecifier = "hidden";

		public NonPublicInstanceMembersProvider(IEvaluationProviderSite site) : base(site)
		{
		}

		public static string AddFormatSpecifierToExpression(string expression)
		{
			return EvaluationFormatSpecifiersService.AddSpecifier(expression, FormatSpecifier);
		}

		public static bool IsFormatSupported(string expression) =>
			EvaluationFormatSpecifiersService.IsSpecifierPresent(expression, FormatSpecifier);

		public override IEnumerable<EvaluationResult> EvaluateChildren(string expression)
		{
			// All specifiers are stripped before evaluating, so "obj, hidden" evaluates obj, and
			// child nodes are built from obj rather than from the specifier text.
			string expressionWithoutSpecifiers = EvaluationFormatSpecifiersService.RemoveAllSpecifiers(expression);
			IEnumerable<EvaluationResult> errorResult;
			var parentInstance = GetParentValue(expressionWithoutSpecifiers, out errorResult);

			if (parentInstance == null)
			{
				return errorResult;
			}

			return Site.EvaluateMembersOrArrayElements(expressionWithoutSpecifiers, parentInstance, EvaluatedMemberAttributes.Instance | EvaluatedMemberAttributes.PrivateAndInternal, null, null);
		}
	}
}
