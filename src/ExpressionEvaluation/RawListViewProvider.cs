/*
 * Serves the "raw" specifier on a list's Raw View node, showing the value's ordinary members
 * instead of its items.
 */
using System.Collections.Generic;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
	class RawListViewProvider : EvaluationProvider
	{
		private const string FormatSpecifier = "raw";

		public RawListViewProvider(IEvaluationProviderSite site) : base(site)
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
			var specifierLess = EvaluationFormatSpecifiersService.RemoveAllSpecifiers(expression);

			// Both flags stop SmartEvaluationProvider from handing the list back to ListProvider
			// and from adding a Results View, so the raw view shows members and cannot lead to
			// another Raw View.
			var options = SmartEvaluationProvider.EvaluateChildrenOptions.IgnoreLists |
						  SmartEvaluationProvider.EvaluateChildrenOptions.IgnoreEnumerables;
			var evaluator = new SmartEvaluationProvider(Site);

			return evaluator.EvaluateChildren(specifierLess, options);
		}
	}
}
