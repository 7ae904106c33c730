/*
 * Serves the "static" specifier on the Static members node. It lists the public and protected
 * static members of the evaluated value and adds a Non-Public members node when private or
 * internal static members exist.
 */
using System.Collections.Generic;

using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
	class StaticMembersProvider : EvaluationProvider
	{
		private const string FormatSpecifier = "static";

		public StaticMembersProvider(IEvaluationProviderSite site) : base(site)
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
			// Evaluation and child names both use the bare expression, without the specifier.
			var expressionWithoutSpecifiers = EvaluationFormatSpecifiersService.RemoveAllSpecifiers(expression);

			IEnumerable<EvaluationResult> errorResult;
			var parentInstance = GetParentValue(expressionWithoutSpecifiers, out errorResult);

			if (parentInstance == null)
			{
				return errorResult;
			}

			var result = new List<EvaluationResult>();
			result.AddRange(Site.EvaluateMembersOrArrayElements(expressionWithoutSpecifiers, parentInstance, EvaluatedMemberAttributes.Static | EvaluatedMemberAttributes.PublicAndProtected, null, null));
			if (Site.HasMembers(parentInstance, EvaluatedMemberAttributes.Static | EvaluatedMemberAttributes.PrivateAndInternal))
			{
				result.Add(MakeNonPublicMembersNode(expression));
			}

			return result;
		}

		/// <summary>
		/// The specifiers are stripped before static and hidden are added, so "obj, static" becomes
		/// "obj, static, hidden" rather than "obj, static, static, hidden", and the factory then
		/// picks NonPublicStaticMembersProvider.
		/// </summary>
		private EvaluationResult MakeNonPublicMembersNode(string expression)
		{
			return new GroupEvaluationResult(NonPublicStaticMembersProvider.AddFormatSpecifierToExpression(EvaluationFormatSpecifiersService.RemoveAllSpecifiers(expression)), "Non-Public members", null, "NonPublicMembers");
		}
	}
}
