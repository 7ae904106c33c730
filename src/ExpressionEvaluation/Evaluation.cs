/*
 * Two providers that give the child nodes of an expression. AllMembersProvider evaluates the
 * expression and lists every member without grouping. EnumerableProvider serves the "results"
 * specifier: it rewrites the expression into the Items of a System.Core enumerable debug view, so
 * both the value and the children come from those items. It also builds the "Results View" group
 * node that SmartEvaluationProvider adds for non-array IEnumerable values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Samples.Debugging.MdbgEngine;

using Veldevik.Common;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    class AllMembersProvider : EvaluationProvider
    {
        public AllMembersProvider(IEvaluationProviderSite site) : base(site)
        {
        }

        /// <summary>
        /// A failed evaluation returns the single error node from GetParentValue instead of
        /// members.
        /// </summary>
        public override IEnumerable<EvaluationResult> EvaluateChildren(string expression)
        {
            IEnumerable<EvaluationResult> errorResult;
            var parentInstance = GetParentValue(expression, out errorResult);

            if (parentInstance == null)
            {
                return errorResult;
            }

            // The All flag gives members of every visibility and scope in one flat list, with no
            // group nodes.
            return Site.EvaluateMembersOrArrayElements(expression, parentInstance, EvaluatedMemberAttributes.All, null, null);
        }
    }

    class EnumerableProvider : EvaluationProvider
    {
        private const string FormatSpecifier = "results";

        public EnumerableProvider(IEvaluationProviderSite site) : base(site)
        {
        }

        public static bool IsFormatSupported(string expression) =>
            EvaluationFormatSpecifiersService.IsSpecifierPresent(expression, FormatSpecifier);

        public static EvaluationResult TryMakeEnumerableResultsNode(IEvaluationProviderSite site, string expression, DebuggerValue value)
        {
            // Arrays are left out and show their elements directly.
            if (value.IsArrayType)
            {
                return null;
            }
            var type = site.GetValueType(value);
            // Any non-array value whose type lists IEnumerable among its interfaces, matched by
            // full name, gets the node.
            var isEnumerable = type.GetInterfaces().Any(x => x.FullName == "System.Collections.IEnumerable");
            if (isEnumerable)
            {
                // The node's expression carries ", results", so expanding it makes the factory
                // choose this provider.
                return new GroupEvaluationResult(AddFormatSpecifierToExpression(expression), "Results View", "Expanding the Results View will enumerate the IEnumerable", "ResultsView");
            }
            return null;
        }

        public override Result<DebuggerValue> EvaluateValue(string expression)
        {
            // Overridden so that the Results View node's own value is the Items result rather than
            // the enumerable.
            return Site.EvaluateExpression(PrepareItemsExpression(expression));
        }

        public override IEnumerable<EvaluationResult> EvaluateChildren(string expression)
        {
            var itemsExpression = PrepareItemsExpression(expression);
            IEnumerable<EvaluationResult> errorResult;
            var result = GetParentValue(itemsExpression, out errorResult);
            if (result == null)
            {
                return errorResult;
            }
            // Children are the public and protected instance members of the Items value.
            return Site.EvaluateMembersOrArrayElements(itemsExpression, result, EvaluatedMemberAttributes.Instance | EvaluatedMemberAttributes.PublicAndProtected, null, null);
        }

        // The expression of the items of the Results View.
        private string PrepareItemsExpression(string expression)
        {
            // System.Core is loaded into the process first so that the debug view type can be
            // resolved.
            Site.EnsureAssemblyLoadedToProcess(new AssemblyName("System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"));
            string target = EvaluationFormatSpecifiersService.RemoveAllSpecifiers(expression);
            // For "list, results", the specifiers are stripped and this gives new
            // System.Linq.SystemCore_EnumerableDebugView(list).Items.
            return String.Format("new System.Linq.SystemCore_EnumerableDebugView({0}).Items", target);
        }

        private static string AddFormatSpecifierToExpression(string expression)
        {
            return EvaluationFormatSpecifiersService.AddSpecifier(expression, FormatSpecifier);
        }
    }
}
