/*
 * Default provider that groups a value's children the way a watch window shows them. Non-array
 * lists go wholly to ListProvider. Otherwise public and protected instance members come first,
 * followed by group nodes for non-public instance members, for static members and, for
 * enumerables, a Results View. Each group node carries a format specifier, so expanding it makes
 * the factory pick the matching provider. Flags let RawListViewProvider turn off the list and
 * enumerable handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
	class SmartEvaluationProvider : EvaluationProvider
	{

		/// <summary>
		/// Flags combine; None is 0, so nothing is skipped.
		/// </summary>
		[Flags]
		public enum EvaluateChildrenOptions
		{
			None,
			IgnoreLists = 1,
			IgnoreEnumerables = 2
		}

		public SmartEvaluationProvider(IEvaluationProviderSite site) : base(site)
		{
		}

		public override IEnumerable<EvaluationResult> EvaluateChildren(string expression)
		{
			return EvaluateChildren(expression, options: EvaluateChildrenOptions.None);
		}

		public IEnumerable<EvaluationResult> EvaluateChildren(string expression, EvaluateChildrenOptions options)
		{
			IEnumerable<EvaluationResult> errorResult;
			var parentInstance = GetParentValue(expression, out errorResult);

			if (parentInstance == null)
			{
				return errorResult;
			}

			// A list returns only ListProvider's nodes and none of the group nodes below.
			if (!options.HasFlag(EvaluateChildrenOptions.IgnoreLists) && ListProvider.IsValueSupported(Site, parentInstance))
			{
				return new ListProvider(Site).EvaluateChildren(expression);
			}

			var result = new List<EvaluationResult>();
			result.AddRange(Site.EvaluateMembersOrArrayElements(expression, parentInstance, EvaluatedMemberAttributes.Instance | EvaluatedMemberAttributes.PublicAndProtected, null, null));
			// A group node is added only when HasMembers reports something to show, so empty
			// groups do not appear.
			if (Site.HasMembers(parentInstance, EvaluatedMemberAttributes.Instance | EvaluatedMemberAttributes.PrivateAndInternal))
			{
				result.Add(MakeNonPublicInstanceMembersNode(expression));
			}
			// Static members of any visibility count here; StaticMembersProvider later splits them
			// into public and non-public.
			if (Site.HasMembers(parentInstance, EvaluatedMemberAttributes.Static | EvaluatedMemberAttributes.PublicAndProtected | EvaluatedMemberAttributes.PrivateAndInternal))
			{
				result.Add(MakeStaticMembersNode(expression));
			}

			if (!options.HasFlag(EvaluateChildrenOptions.IgnoreEnumerables))
			{
				var enumerableResultsNode = EnumerableProvider.TryMakeEnumerableResultsNode(Site, expression, parentInstance);
				if (enumerableResultsNode != null)
				{
					result.Add(enumerableResultsNode);
				}
			}

			return result;
		}

		/// <summary>
		/// Walks BaseType upward comparing full names; the type itself is never compared, and
		/// reaching a null base returns false.
		/// </summary>
		private static bool IsTypeDerivedFrom(Type type, string baseTypeName)
		{
			var baseType = type.BaseType;
			if (baseType == null)
			{
				return false;
			}
			if (baseType.FullName == baseTypeName)
			{
				return true;
			}

			return IsTypeDerivedFrom(baseType, baseTypeName);
		}

		private static EvaluationResult MakeNonPublicInstanceMembersNode(string expression)
		{
			return new GroupEvaluationResult(NonPublicInstanceMembersProvider.AddFormatSpecifierToExpression(expression), "Non-Public members", null, "NonPublicMembers");
		}

		/// <summary>
		/// For a value deriving from Form, returns the private and internal instance members whose
		/// field type derives from Control; any other value gets an empty sequence.
		/// </summary>
		private IEnumerable<EvaluationResult> GetPrivateWinFormsControlFields(string expression, DebuggerValue value)
		{
			// Check if value is descendant of System.Windows.Forms.Form type
			if (!IsTypeDerivedFrom(Site.GetValueType(value), "System.Windows.Forms.Form"))
			{
				return Enumerable.Empty<EvaluationResult>();
			}
			return Site.EvaluateMembersOrArrayElements(expression, value, EvaluatedMemberAttributes.Instance | EvaluatedMemberAttributes.PrivateAndInternal,
				field => IsTypeDerivedFrom(field.FieldType, "System.Windows.Forms.Control"),
				null);
		}

		private EvaluationResult MakeStaticMembersNode(string expression)
		{
			return new GroupEvaluationResult(StaticMembersProvider.AddFormatSpecifierToExpression(expression), "Static members", null, "StaticMembers");
		}
	}
}
