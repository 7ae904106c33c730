/*
 * Expands a non-array IList value into its enumerated items, followed by a "Raw View" node for its
 * ordinary members.
 */
using System.Collections.Generic;

using Microsoft.Samples.Debugging.MdbgEngine;
using System.Linq;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
	class ListProvider : EvaluationProvider
	{
		private const string FormatSpecifier = "results";

		public ListProvider(IEvaluationProviderSite site) : base(site)
		{
		}

		/// <summary>
		/// True only for non-array values whose type lists IList among its interfaces; arrays keep
		/// the usual member or element path.
		/// </summary>
		public static bool IsValueSupported(IEvaluationProviderSite site, DebuggerValue value)
		{
			if (value.IsArrayType)
			{
				return false;
			}

			var type = site.GetValueType(value);
			return type.GetInterfaces().Any(x => x.FullName == "System.Collections.IList");
		}

		public override IEnumerable<EvaluationResult> EvaluateChildren(string expression)
		{
			var results = new List<EvaluationResult>();
			var enumerable = new EnumerableProvider(Site);
			results.AddRange(enumerable.EvaluateChildren(expression));
			// The Raw View node carries ", raw", so expanding it reaches RawListViewProvider.
			results.Add(MakeRawViewNode(expression));
			return results;
		}

		private EvaluationResult MakeRawViewNode(string expression)
		{
			return new GroupEvaluationResult(RawListViewProvider.AddFormatSpecifierToExpression(expression), "Raw View", null, "RawView");
		}
	}
}
