/*
 * Base for providers: keeps the site that does the real evaluation and by default turns an
 * expression into a node or a value. It also gives subclasses a single way to evaluate a parent
 * expression and turn failure into an error node.
 */
using System.Collections.Generic;

using Microsoft.Samples.Debugging.MdbgEngine;
using Veldevik.Common;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
	internal abstract class EvaluationProvider : IEvaluationProvider
	{
		protected EvaluationProvider(IEvaluationProviderSite site)
		{
			Site = site;
		}

		protected IEvaluationProviderSite Site { get; private set; }

		public abstract System.Collections.Generic.IEnumerable<EvaluationResult> EvaluateChildren(string expression);

		public virtual EvaluationResult Evaluate(string expression)
		{
			return Site.GetExpressionEvaluationResult(
				expression, Site.EvaluateExpression(expression));
		}

		public virtual Result<DebuggerValue> EvaluateValue(string expression)
		{
			return Site.EvaluateExpression(expression);
		}

		/// <summary>
		/// On failure it returns null and sets errorResult to a single error node for the
		/// expression; callers return that list in place of children.
		/// </summary>
		protected virtual DebuggerValue GetParentValue(string expression, out IEnumerable<EvaluationResult> errorResult)
		{
			errorResult = null;

			var parent = Site.EvaluateExpression(expression);
			if (parent.IsFailure)
			{
				errorResult = new[] { Site.GetExpressionEvaluationResult(expression, parent) };
				return null;
			}
			return parent.Value;
		}
	}
}
