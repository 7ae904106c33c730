/*
 * Runs inside the debugged process and uses reflection on live objects to list properties, fields
 * and array elements, read static members, call static methods and resolve types by name. Listings
 * are built as InjectedAgentDto.ResultData, and every value is read through GetResultItem, so a
 * throwing getter yields an error item instead of ending the listing. Type lookups share a static,
 * lock-guarded cache. When a static member or method is absent, the MemberNotFound sentinel is
 * returned instead of null, so a member whose value is null can still be told apart.
 */
using EasyPipes;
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
        /// The client proxy recognizes this sentinel by its full type name.
        /// </summary>
        public class MemberNotFound
        {
            public static readonly MemberNotFound Value = new MemberNotFound();
        }

        /// <summary>
        /// Holds only successful lookups, keyed by exact ordinal name; a name that resolves to
        /// nothing is searched for again on every call.
        /// </summary>
        private static readonly Dictionary<string, Type> TypesCache = new Dictionary<string, Type>(StringComparer.Ordinal);

        public static InjectedAgentDto.ResultData EvaluateMembers(object parentValue, EvaluatedMemberAttributes allowedAttributes)
        {
            var resultItems = new List<InjectedAgentDto.ResultItemData>();

            // Properties come first, then fields, and each group is sorted on its own, so a field
            // named A still follows a property named Z.
            resultItems.AddRange(EvaluateProperties(parentValue, allowedAttributes).OrderBy(x => x.Name));
            resultItems.AddRange(EvaluateFields(parentValue, allowedAttributes).OrderBy(x => x.Name));

            return new InjectedAgentDto.ResultData(resultItems.ToArray());
        }

        public static object TryEvaluateTypeMember(Type type, string memberName)
        {
            // Only static members are searched. FlattenHierarchy adds public and protected statics
            // of base types, and a property wins over a field of the same name.
            var property = type.GetProperty(memberName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            if (property != null)
            {
                return property.GetValue(null);
            }

            var field = type.GetField(memberName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            if (field != null)
            {
                return field.GetValue(null);
            }

            return MemberNotFound.Value;
        }

        public static object TryInvokeTypeMethod(Type type, string methodName, ICollection arguments)
        {
            // A null argument has no runtime type, so it is described as object for the overload
            // lookup.
            Type[] GetArgumentTypes()
            {
                return arguments
                    .Cast<object>()
                    .Select(x => x?.GetType() ?? typeof(object))
                    .ToArray();
            }

            var methodInfo = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy, null, GetArgumentTypes(), null);
            if (methodInfo == null)
            {
                return MemberNotFound.Value;
            }

            // Arguments are passed in the collection's enumeration order, the same order used to
            // build the argument types.
            return methodInfo.Invoke(null, arguments.Cast<object>().ToArray());
        }

        public static Type TryEvaluateType(string expression, string prefixesString)
        {
            // The lock covers both the cache read and the assembly scan, because TypesCache is
            // static and shared by every caller.
            Type TryResolve(string name)
            {
                lock (TypesCache)
                {
                    if (!TypesCache.TryGetValue(name, out var type))
                    {
                        // Assemblies are tried in the order the AppDomain reports them; the first
                        // one that defines the name wins.
                        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            type = assembly.GetType(name);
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

            // prefixesString must not be null. An empty entry, such as one from a trailing ';',
            // yields the bare expression again.
            var prefixes = prefixesString.Split(';');
            // Example: expression "List`1" with prefixes "System.Collections.Generic;System" tries
            // "List`1", then "System.Collections.Generic.List`1", then "System.List`1", and stops
            // at the first that resolves.
            var candidates = new[] { string.Empty }
                .Concat(prefixes)
                .Select(x => string.IsNullOrEmpty(x) ? expression : x + "." + expression);

            foreach (var candidate in candidates)
            {
                var type = TryResolve(candidate);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        public static InjectedAgentDto.ResultData EvaluateArrayElements(object parentValue, string nameFormat)
        {
            // Converts the enumeration counter to per-dimension indices in row-major order, the
            // order foreach walks a multi-dimensional array. Coordinate n is (i / product of the
            // later lengths) % length n. For a 2x3 array and i = 4, that gives 4/3 % 2 = 1 and 4/1
            // % 3 = 1, so the result is [1,1].
            int[] FlatIndexToCoordinates(int i, Array arr)
            {
                if (arr.Rank == 1)
                {
                    return new[] { i };
                }

                var dims = Enumerable.Range(0, arr.Rank).Select(arr.GetLength).ToArray();
                Func<int, int, int> product = (i1, i2) => i1 * i2;
                return dims.Select((a, n) => (i / dims.Skip(n + 1).Aggregate(1, product)) % a).ToArray();
            }

            var items = new List<InjectedAgentDto.ResultItemData>();
            var arr = (Array)parentValue;
            var counter = 0;
            foreach (var element in arr)
            {
                var fullCoordinatesArray = FlatIndexToCoordinates(counter, arr);
                // The name is nameFormat filled with the comma-joined coordinates: a format of
                // "[{0}]" gives "[1,1]". The declared element type is reported, and elements get
                // no kind, no visibility and a false static flag.
                items.Add(GetResultItem(() => arr.GetValue(fullCoordinatesArray), string.Format(nameFormat, string.Join(",", fullCoordinatesArray)), fullCoordinatesArray, arr.GetType().GetElementType(), EvaluatedMemberKind.None, EvaluatedMemberVisibility.None, false));
                counter += 1;
            }

            return new InjectedAgentDto.ResultData(items.ToArray());
        }

        private static IEnumerable<InjectedAgentDto.ResultItemData> EvaluateProperties(object parentValue, EvaluatedMemberAttributes allowedAttributes)
        {
            var bindingFlags = BindingFlags.FlattenHierarchy | MemberEvaluationService.GetBindingFlagsForMemberAttributes(allowedAttributes);
            var properties = parentValue.GetType().GetProperties(bindingFlags);
            var getterPredicate = MemberEvaluationService.GetMethodPredicateForMemberAttributes(allowedAttributes);
            foreach (var property in properties)
            {
                var getter = property.GetMethod;
                if (getter == null)
                {
                    continue;
                }

                // Indexers are skipped because they need arguments to be read.
                if (property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                if (!getterPredicate(getter))
                {
                    continue;
                }

                // Visibility and the static flag are taken from the getter, not from the property
                // as a whole.
                yield return GetResultItem(() => property.GetValue(parentValue), property.Name, null, property.PropertyType, EvaluatedMemberKind.Property, MemberEvaluationService.GetMethodVisibility(getter), getter.IsStatic);
            }
        }

        private static IEnumerable<InjectedAgentDto.ResultItemData> EvaluateFields(object parentValue, EvaluatedMemberAttributes allowedAttributes)
        {
            var bindingFlags = MemberEvaluationService.GetBindingFlagsForMemberAttributes(allowedAttributes);
            // GetFields on a type does not return private fields of its base classes, so the
            // hierarchy is walked by hand.
            var fields = GetFieldsIncludingBase(parentValue.GetType(), bindingFlags);
            var getterPredicate = MemberEvaluationService.GetFieldPredicateForMemberAttributes(allowedAttributes);
            foreach (var field in fields)
            {
                if (!getterPredicate(field))
                {
                    continue;
                }

                // Names containing angle brackets cannot be written as C# identifiers, so such
                // fields are left out of the listing.
                if (field.Name.Contains("<") || field.Name.Contains(">"))
                {
                    continue;
                }

                yield return GetResultItem(() => field.GetValue(parentValue), field.Name, null, field.FieldType, EvaluatedMemberKind.Field, MemberEvaluationService.GetFieldVisibility(field), field.IsStatic);
            }
        }

        private static FieldInfo[] GetFieldsIncludingBase(Type type, BindingFlags bindingFlags)
        {
            var fieldInfos = new List<FieldInfo>();
            var currentTypeFieldNames = new HashSet<string>();

            // Walks from the runtime type up to object. A name already taken by a more derived
            // type hides the base field of that name, so the most derived field is kept.
            for (var currentType = type; currentType != null; currentType = currentType.BaseType)
            {
                foreach (var field in currentType.GetFields(bindingFlags))
                {
                    if (currentTypeFieldNames.Contains(field.Name))
                    {
                        continue;
                    }

                    fieldInfos.Add(field);
                    currentTypeFieldNames.Add(field.Name);
                }
            }

            return fieldInfos.ToArray();
        }

        /// <summary>
        /// getValue is a delegate so that the read itself happens inside the try, which turns a
        /// throwing getter or field read into an error item.
        /// </summary>
        private static InjectedAgentDto.ResultItemData GetResultItem(Func<object> getValue, string name, int[] indicesInArray, Type memberType, EvaluatedMemberKind memberKind, EvaluatedMemberVisibility memberVisibility, bool isStatic)
        {
            try
            {
                var value = getValue();
                if (value == null)
                {
                    return new InjectedAgentDto.ResultItemData(name, indicesInArray, "null", false, memberType.FullName, memberKind, memberVisibility, isStatic);
                }

                var valueType = value.GetType();
                // Children are offered for any non-null value that is not a primitive, enum,
                // string or decimal; a null value never has children.
                var hasChildren = !valueType.IsPrimitive && !valueType.IsEnum && valueType != typeof(string) && valueType != typeof(decimal);
                return new InjectedAgentDto.ResultItemData(name, indicesInArray, GetStringValue(value), hasChildren, memberType.FullName, memberKind, memberVisibility, isStatic);
            }
            catch (Exception ex)
            {
                // Reflection wraps a getter's exception in TargetInvocationException; unwrapping
                // it shows the real one, as in "InvalidOperationException Sequence contains no
                // elements".
                ex = (ex as TargetInvocationException)?.InnerException ?? ex;
                return new InjectedAgentDto.ResultItemData(name, indicesInArray, ex.GetType().Name + " " + ex.Message);
            }
        }

        private static string GetStringValue(object value)
        {
            var stringValueCore = GetStringValueCore(value);
            // Control characters such as newlines and tabs are dropped, so the string "a\nb" is
            // shown as "ab" in quotes.
            var result = new string(stringValueCore.Where(c => !char.IsControl(c)).ToArray());
            return result;
        }

        private static string GetStringValueCore(object value)
        {
            if (value is string x)
                return "\"" + x + "\"";

            if (value.GetType().IsPrimitive)
                return value.ToString();

            // Every other value, enums and decimal included, is its ToString in braces, so decimal
            // 1.5 becomes "{1.5}".
            return "{" + value + "}";
        }
    }
}
