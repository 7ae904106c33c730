/*
 * Reflection routines that run in the debugged process and return plain result records or raw
 * objects. Member listing gives readable non-indexed properties first, then fields, each group
 * sorted by name. Array listing gives every element of an array of any rank together with its
 * coordinates. Every value is read through GetResultItem, which turns exceptions into error items,
 * so one failing getter does not abort the list. The remaining methods resolve type names across
 * loaded assemblies using a locked shared cache, and read or call static members, returning
 * MemberNotFound.Value when nothing matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
	internal static class InjectedAgent
	{
		/// <summary>
		/// Only successful lookups are stored, so a name that fails to resolve is searched again on
		/// every call. Keys are compared case-sensitively.
		/// </summary>
		private static readonly Dictionary<string, Type> TypesCache = new Dictionary<string, Type>(StringComparer.Ordinal);

		public static InjectedAgentDto.ResultData EvaluateMembers(object parentValue, EvaluatedMemberAttributes allowedAttributes)
		{
			var members = new List<InjectedAgentDto.ResultItemData>();
			// Sorting happens within each group only, so all properties come before all fields.
			members.AddRange(EvaluateProperties(parentValue, allowedAttributes).OrderBy(x => x.Name));
			members.AddRange(EvaluateFields(parentValue, allowedAttributes).OrderBy(x => x.Name));
			return new InjectedAgentDto.ResultData(members.ToArray());
		}

		/// <summary>
		/// A static property is checked before a static field. Either is read with a null target,
		/// and a getter that throws propagates to the caller.
		/// </summary>
		public static object TryEvaluateTypeMember(Type type, string memberName)
		{
			// Look for static Property
			PropertyInfo property = type.GetProperty(memberName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
			if (property != null)
				return property.GetValue(null);

			// Look for static Field
			FieldInfo field = type.GetField(memberName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
			if (field != null)
				return field.GetValue(null);

			// A sentinel rather than null, so a member that exists but holds null can be told
			// apart from a missing one.
			return MemberNotFound.Value;
		}

		/// <summary>
		/// Carries no state; only the identity of the single Value instance has meaning.
		/// </summary>
		public class MemberNotFound
		{
			public static readonly MemberNotFound Value = new MemberNotFound();
		}

		public static object TryInvokeTypeMethod(Type type, string methodName, ICollection arguments)
		{
			// The overload is picked from the arguments' runtime types; a null argument is matched
			// as object.
			var argumentTypes = arguments.Cast<object>()
				.Select(x => x == null ? typeof(object) : x.GetType())
				.ToArray();

			MethodInfo method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy, null,
				argumentTypes, null);
			if (method == null)
				return MemberNotFound.Value;

			// Exceptions thrown by the target method arrive wrapped in TargetInvocationException.
			return method.Invoke(null, arguments.Cast<object>().ToArray());
		}

		/// <summary>
		/// The bare name is tried first, then each semicolon-separated prefix. For example, "Foo"
		/// with "System;A.B" tries "Foo", "System.Foo", then "A.B.Foo", and the first that resolves
		/// wins. Empty entries fall back to the bare name.
		/// </summary>
		public static Type TryEvaluateType(string expression, string prefixesString)
		{
			string[] prefixes = prefixesString.Split(';');
			var preprendedExpressions = new[] { "" }
				.Concat(prefixes)
				.Select(x => string.IsNullOrEmpty(x) ? expression : x + "." + expression) // Add prefix
				;

			foreach (string preprendedExpression in preprendedExpressions)
			{
				Type type = TryResolve(preprendedExpression);
				if (type != null)
					return type;
			}

			return null;

			Type TryResolve(string name)
			{
				// A static Dictionary is not safe for concurrent use, so both the lookup and the
				// add happen under the lock.
				lock (TypesCache)
				{
					if (!TypesCache.TryGetValue(name, out var type))
					{
						foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
						{
							// Assemblies are searched in the order the AppDomain returns them, and
							// the first match is cached.
							type = assembly.GetType(name, throwOnError: false);
							if (type != null)
							{
								TypesCache.Add(name, type);
								break;
							}
						}
					}

					return type;
				}
			}
		}

		/// <summary>
		/// nameFormat receives the comma-joined coordinates as {0}; for example, "[{0}]" gives
		/// "[1,2]". The cast throws if the value is not an array.
		/// </summary>
		public static InjectedAgentDto.ResultData EvaluateArrayElements(object parentValue, string nameFormat)
		{
			Array array = (Array) parentValue;
			int i = 0;
			var items = new List<InjectedAgentDto.ResultItemData>();
			// Array enumeration runs row-major, with the last index changing fastest, which is the
			// order FlatIndexToCoordinates assumes.
			foreach (var _ in array)
			{
				int[] coordinates = FlatIndexToCoordinates(i, array);
				// The element type comes from the array's declared type, not from each element's
				// runtime type.
				items.Add(GetResultItem(() => array.GetValue(coordinates), name: string.Format(nameFormat, string.Join(",", coordinates)), coordinates, array.GetType().GetElementType(), kind: EvaluatedMemberKind.None, EvaluatedMemberVisibility.None, isStatic: false));
				i++;
			}

			return new InjectedAgentDto.ResultData(items.ToArray());

			// Assumes zero lower bounds. For a 2x3 array and i=4, dims are [2,3]: 4/3%2=1 and
			// 4/1%3=1, giving [1,1].
			int[] FlatIndexToCoordinates(int i, Array arr)
			{
				if (arr.Rank == 1)
					return new[] { i };

				int[] dims = Enumerable.Range(0, arr.Rank).Select(arr.GetLength).ToArray();

				Func<int, int, int> product = (i1, i2) => i1 * i2;
				return dims.Select((a, n) => i / dims.Skip(n + 1).Aggregate(1, product) % a).ToArray();
			}
		}

		#region Private Members

		private static IEnumerable<InjectedAgentDto.ResultItemData> EvaluateProperties(object parentValue, EvaluatedMemberAttributes allowedAttributes)
		{
			// Properties rely on FlattenHierarchy, while fields walk base types by hand in
			// GetFieldsIncludingBase.
			BindingFlags bindingFlags = BindingFlags.FlattenHierarchy | MemberEvaluationService.GetBindingFlagsForMemberAttributes(allowedAttributes);
			PropertyInfo[] properties = parentValue.GetType().GetProperties(bindingFlags);

			Func<MethodInfo, bool> methodPredicate = MemberEvaluationService.GetMethodPredicateForMemberAttributes(allowedAttributes);
			foreach (PropertyInfo property in properties)
			{
				MethodInfo method = property.GetMethod;
				if (method == null)
					continue;

				// Indexers need arguments to read, so they are left out.
				if (property.GetIndexParameters().Length != 0)
					continue;

				if (!methodPredicate(method))
					continue;

				// Reading is deferred into GetResultItem so that a throwing getter becomes an
				// error item for that property only.
				yield return GetResultItem(() => property.GetValue(parentValue),
					name: property.Name, null, memberType: property.PropertyType, EvaluatedMemberKind.Property, MemberEvaluationService.GetMethodVisibility(method),
					isStatic: method.IsStatic);
			}
		}

		private static IEnumerable<InjectedAgentDto.ResultItemData> EvaluateFields(object parentValue, EvaluatedMemberAttributes
			allowedAttributes)
		{
			BindingFlags bindingFlags = MemberEvaluationService.GetBindingFlagsForMemberAttributes(allowedAttributes);
			FieldInfo[] fields = GetFieldsIncludingBase(parentValue.GetType(), bindingFlags);

			Func<FieldInfo, bool> fieldPredicate = MemberEvaluationService.GetFieldPredicateForMemberAttributes(allowedAttributes);
			foreach (FieldInfo field in fields)
			{
				if (!fieldPredicate(field))
					continue;

				if (field.Name.Contains("<") || field.Name.Contains(">")) // Auto-field
					continue;

				yield return GetResultItem(() => field.GetValue(parentValue),
					name: field.Name, null, memberType: field.FieldType, EvaluatedMemberKind.Field, MemberEvaluationService.GetFieldVisibility(field),
					isStatic: field.IsStatic);
			}
		}

		/// <summary>
		/// Walks from the given type up to object. When names clash, the most derived field is kept
		/// and base fields with the same name are hidden.
		/// </summary>
		private static FieldInfo[] GetFieldsIncludingBase(Type type, BindingFlags bindingFlags)
		{
			var list = new List<FieldInfo>();
			var nameList = new HashSet<string>();

			for (Type currentType = type; currentType != null; currentType = currentType.BaseType)
			{
				FieldInfo[] fields = currentType.GetFields(bindingFlags);
				foreach (FieldInfo field in fields)
				{
					if (!nameList.Contains(field.Name))
					{
						list.Add(field);
						nameList.Add(field.Name);
					}
				}
			}

			return list.ToArray();
		}

		private static InjectedAgentDto.ResultItemData GetResultItem(Func<object> getValue, string name,
			int[] indicesInArray, Type memberType, EvaluatedMemberKind kind, EvaluatedMemberVisibility visibility, bool isStatic)
		{
			try
			{
				var value = getValue();
				// A null value shows as "null" and cannot be expanded. The declared member type is
				// reported either way.
				if (value == null)
					return new InjectedAgentDto.ResultItemData(name, indicesInArray, "null", false, memberType: memberType.FullName,
						memberKind: kind, memberVisibility: visibility, isStatic: isStatic);

				var valueType = value.GetType();

				// Primitives, enums, string and decimal are treated as leaves; any other value,
				// including structs, is marked expandable.
				bool hasChildren = valueType.IsPrimitive == false && valueType.IsEnum == false && valueType != typeof(string) && valueType != typeof(decimal);
				string valueString = GetStringValue(value);

				return new InjectedAgentDto.ResultItemData(name, indicesInArray, valueString, hasChildren, memberType: memberType.FullName,
					memberKind: kind, memberVisibility: visibility, isStatic: isStatic);
			}
			catch (Exception e)
			{
				// Unwrapping reports the getter's own exception, for example
				// "NullReferenceException" followed by its message. The error item has no type
				// metadata.
				e = (e as TargetInvocationException)?.InnerException ?? e;
				return new InjectedAgentDto.ResultItemData(name, indicesInArray, e.GetType().Name + " " + e.Message);
			}
		}

		private static string GetStringValue(object value)
		{
			string valueString = GetStringValueCore(value);
			// Control characters are removed, so a string "a\nb" displays as "\"ab\"".
			valueString = new string(valueString.Where(c => !char.IsControl(c)).ToArray());

			return valueString;
		}

		private static string GetStringValueCore(object value)
		{
			// Strings are quoted, primitives are shown raw, and anything else is wrapped in braces
			// using its ToString. A ToString that throws is caught by GetResultItem.
			if (value is string)
				return "\"" + value + "\"";

			if (value.GetType().IsPrimitive)
				return value.ToString();

			return "{" + value + "}";
		}

		#endregion
	}
}
