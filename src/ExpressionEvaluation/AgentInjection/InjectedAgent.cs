/*
 * Runs inside the debugged process and turns values into display data for the debugger. Member and
 * array-element requests walk a value by reflection and hand each member to GetResultItem, which
 * reads it, formats it and applies any DebuggerDisplay template of its declared type. The
 * resulting items are packed into a ResultData. Static member and static method lookups return
 * MemberNotFound.Value when nothing matches, so a real null value stays distinguishable; the type
 * lookup returns null instead. Overloads that take a culture switch the thread culture while
 * formatting and restore it afterwards. Resolved type names are cached in a lock-guarded
 * dictionary shared by all callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    /// <summary>
    /// Evaluation agent class functions of which will be called in debugged process's context.
    /// It contains methods that are useful in expression evaluation.
    /// </summary>
    internal static class InjectedAgent
    {
        /// <summary>
        /// Maps a full type name to the first loaded type found for it. Only hits are stored, so a
        /// name that failed is searched again on the next call. Ordinal keys make lookups
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Type> TypesCache
            = new Dictionary<string, Type>(StringComparer.Ordinal);

        public static InjectedAgentDto.ResultData EvaluateMembers(object parentValue, EvaluatedMemberAttributes allowedAttributes, string culture)
        {
            // The culture is only switched when the requested name differs from the current one,
            // which avoids creating a CultureInfo on every call.
            if (CultureIsDifferent(culture))
            {
                using (new TemporaryThreadCulture(culture))
                    return EvaluateMembers(parentValue, allowedAttributes);
            }

            return EvaluateMembers(parentValue, allowedAttributes);
        }

        public static InjectedAgentDto.ResultData EvaluateMembers(object parentValue, EvaluatedMemberAttributes allowedAttributes)
        {
            var array = new List<InjectedAgentDto.ResultItemData>();
            // Properties come before fields in the output, and each group is sorted by name
            // separately, so a field never sorts among the properties.
            array.AddRange(EvaluateProperties(parentValue, allowedAttributes).OrderBy(x => x.Name));
            array.AddRange(EvaluateFields(parentValue, allowedAttributes).OrderBy(x => x.Name));

            return new InjectedAgentDto.ResultData(array.ToArray());
        }

        public static object TryEvaluateTypeMember(Type type, string memberName)
        {
            // FlattenHierarchy lets inherited statics be found as well. A property is preferred
            // over a field of the same name.
            var property = type.GetProperty(memberName,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            if (property != null)
                return property.GetValue(null);

            var field = type.GetField(memberName,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            if (field != null)
                return field.GetValue(null);

            // Returned instead of null so the caller can tell a missing member from one whose
            // value is null.
            return MemberNotFound.Value;
        }

        public static object TryInvokeTypeMethod(Type type, string methodName, ICollection arguments)
        {
            // The overload is chosen by the runtime types of the arguments. A null argument has no
            // type and is looked up as object.
            var types = arguments.Cast<object>()
                .Select(x => x != null ? x.GetType() : typeof(object))
                .ToArray();
            var method = type.GetMethod(methodName,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy,
                null, types, null);
            if (method == null)
                return MemberNotFound.Value;

            return method.Invoke(null, arguments.Cast<object>().ToArray());
        }

        public static Type TryEvaluateType(string expression, string prefixesString)
        {
            // Searches every loaded assembly while holding the lock on the shared cache. The first
            // assembly that knows the name wins, and its type is cached.
            Type TryResolve(string name)
            {
                lock (TypesCache)
                {
                    if (!TypesCache.TryGetValue(name, out var type))
                    {
                        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                        {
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

            // The bare expression is tried first, then each semicolon-separated prefix joined with
            // a dot. For expression Foo and prefixes A;B.C the names tried are Foo, A.Foo and
            // B.C.Foo. An empty prefix, such as one from a trailing semicolon, retries the bare
            // name.
            var prefixes = prefixesString.Split(';');
            var namesToTry = new[] { string.Empty }.Concat(prefixes).Select(x => string.IsNullOrEmpty(x) ? expression : (x + "." + expression));
            foreach (var nameToTry in namesToTry)
            {
                var type = TryResolve(nameToTry);
                if (type != null)
                    return type;
            }

            return null;
        }

        public static InjectedAgentDto.ResultData EvaluateArrayElements(object parentValue, string nameFormat, string culture)
        {
            if (CultureIsDifferent(culture))
            {
                using (new TemporaryThreadCulture(culture))
                    return EvaluateArrayElements(parentValue, nameFormat);
            }

            return EvaluateArrayElements(parentValue, nameFormat);
        }

        public static InjectedAgentDto.ResultData EvaluateArrayElements(object parentValue, string nameFormat)
        {
            // Converts the enumeration position into per-dimension indices, in the row-major order
            // that foreach walks a multi-dimensional array. Each index is the position divided by
            // the product of the later dimension lengths, modulo its own length. For a 2x3 array
            // and i = 4 this gives (4/3)%2 = 1 and (4/1)%3 = 1, so [1,1].
            int[] FlatIndexToCoordinates(int i, Array arr)
            {
                if (arr.Rank == 1)
                    return new[] { i };

                var dims = Enumerable.Range(0, arr.Rank).Select(arr.GetLength).ToArray();
                Func<int, int, int> product = (i1, i2) => i1 * i2;
                return dims.Select((a, n) => (i / dims.Skip(n + 1).Aggregate(1, product)) % a).ToArray();
            }

            var array = (Array)parentValue;
            var i = 0;
            List<InjectedAgentDto.ResultItemData> retVal = new List<InjectedAgentDto.ResultItemData>();

            foreach (var el in array)
            {
                var coordinates = FlatIndexToCoordinates(i, array);
                // Each element's value is read lazily through GetValue with its coordinates, so a
                // failing read is reported for that element only. evaluateType shows the runtime
                // type of the value. The coordinates are joined with commas into nameFormat, so a
                // format of [{0}] gives [1,1].
                retVal.Add(GetResultItem(
                    parentValue,
                    null,
                    () => array.GetValue(coordinates),
                    string.Format(nameFormat, string.Join(",", coordinates)),
                    coordinates,
                    array.GetType().GetElementType(),
                    evaluateType: true,
                    memberKind: EvaluatedMemberKind.Unknown,
                    memberVisibility: EvaluatedMemberVisibility.Unknown,
                    isStatic: false));
                i++;
            }
            return new InjectedAgentDto.ResultData(retVal.ToArray());
        }

        private static string GetDebuggerDisplayAttribute(PropertyInfo propertyInfo)
        {
            // The template comes from the attribute on the property's declared type, not from an
            // attribute on the property itself.
            if (propertyInfo.PropertyType.GetCustomAttribute(typeof(DebuggerDisplayAttribute)) is DebuggerDisplayAttribute attribute)
            {
                return attribute.Value;
            }

            return null;
        }

        private static string GetDebuggerDisplayAttribute(FieldInfo fieldInfo)
        {
            if (fieldInfo.FieldType.GetCustomAttribute(typeof(DebuggerDisplayAttribute)) is DebuggerDisplayAttribute attribute)
            {
                return attribute.Value;
            }

            return null;
        }

        /// <summary>
        /// Used for placeholders in a DebuggerDisplay template. It builds a full result item for
        /// the property and keeps only its text, so the property type's own template is applied
        /// recursively. Null means there is no getter and lets the caller try the next member.
        /// </summary>
        private static string? EvaluateProperty(PropertyInfo property, object parentValue)
        {
            if (property == null)
                return null;

            var getMethod = property.GetMethod;
            if (getMethod == null)
                return null;
            var attribute = GetDebuggerDisplayAttribute(property);

            return GetResultItem(
                parentValue,
                attribute,
                () => property.GetValue(parentValue),
                property.Name,
                indicesInArray: null,
                property.PropertyType,
                evaluateType: false,
                memberKind: EvaluatedMemberKind.Property,
                memberVisibility: MemberEvaluationService.GetMethodVisibility(getMethod),
                isStatic: getMethod.IsStatic).ValueString;
        }

        /// <summary>
        /// Field counterpart used for template placeholders. Returns the formatted text of the
        /// field's value through the same path as a displayed member.
        /// </summary>
        private static string? EvaluateField(FieldInfo field, object parentValue)
        {
            if (field == null)
                return null;
            var attribute = GetDebuggerDisplayAttribute(field);

            return GetResultItem(
                parentValue,
                attribute,
                () => field.GetValue(parentValue),
                field.Name,
                indicesInArray: null,
                field.FieldType,
                evaluateType: false,
                memberKind: EvaluatedMemberKind.Field,
                memberVisibility: MemberEvaluationService.GetFieldVisibility(field),
                isStatic: field.IsStatic).ValueString;
        }

        private static IEnumerable<InjectedAgentDto.ResultItemData> EvaluateProperties(
            object parentValue, EvaluatedMemberAttributes allowedAttributes)
        {
            // FlattenHierarchy adds inherited static properties; inherited public instance
            // properties are returned without it.
            var bindingFlags = BindingFlags.FlattenHierarchy
                | MemberEvaluationService.GetBindingFlagsForMemberAttributes(allowedAttributes);
            var properties = parentValue.GetType().GetProperties(bindingFlags);
            var getterPredicate = MemberEvaluationService.GetMethodPredicateForMemberAttributes(allowedAttributes);

            foreach (var property in properties)
            {
                var getMethod = property.GetMethod;
                if (getMethod == null)
                    continue;

                // Indexers are skipped because GetValue without index arguments cannot read them.
                if (property.GetIndexParameters().Length != 0)
                    continue;

                // Skip properties whose getters are not allowed by the requested member attributes.
                if (!getterPredicate(getMethod))
                    continue;

                var attribute = GetDebuggerDisplayAttribute(property);

                // Items are yielded lazily. Each value is only read when the caller enumerates,
                // inside GetResultItem's exception handling.
                yield return GetResultItem(
                    parentValue,
                    attribute,
                    () => property.GetValue(parentValue),
                    property.Name,
                    indicesInArray: null,
                    property.PropertyType,
                    evaluateType: false,
                    memberKind: EvaluatedMemberKind.Property,
                    memberVisibility: MemberEvaluationService.GetMethodVisibility(getMethod),
                    isStatic: getMethod.IsStatic);
            }
        }

        private static IEnumerable<InjectedAgentDto.ResultItemData> EvaluateFields(
            object parentValue, EvaluatedMemberAttributes allowedAttributes)
        {
            var bindingFlags = MemberEvaluationService.GetBindingFlagsForMemberAttributes(allowedAttributes);

            // FlattenHierarchy is not used here; fields of base types are collected explicitly.
            var fields = GetFieldsIncludingBase(parentValue.GetType(), bindingFlags);
            var getterPredicate = MemberEvaluationService.GetFieldPredicateForMemberAttributes(allowedAttributes);

            foreach (var field in fields)
            {
                // Skip fields that are not allowed by the requested member attributes.
                if (!getterPredicate(field))
                    continue;

                // Ignore compiler-generated fields such as automatic property backing fields.
                if (field.Name.Contains("<") || field.Name.Contains(">"))
                    continue;

                var attribute = GetDebuggerDisplayAttribute(field);

                yield return GetResultItem(
                    parentValue,
                    attribute,
                    () => field.GetValue(parentValue),
                    field.Name,
                    indicesInArray: null,
                    field.FieldType,
                    evaluateType: false,
                    memberKind: EvaluatedMemberKind.Field,
                    memberVisibility: MemberEvaluationService.GetFieldVisibility(field),
                    isStatic: field.IsStatic);
            }
        }

        /// <summary>
        /// GetFields on a type does not return private fields declared by its base types, so the
        /// chain is walked one type at a time. The first field seen for a name wins, so a derived
        /// field hides a base field of the same name.
        /// </summary>
        private static FieldInfo[] GetFieldsIncludingBase(Type type, BindingFlags bindingFlags)
        {
            var fields = new List<FieldInfo>();
            var names = new HashSet<string>();

            for (var t = type; t != null; t = t.BaseType)
            {
                var declaredFields = t.GetFields(bindingFlags);
                foreach (var field in declaredFields)
                {
                    if (!names.Contains(field.Name))
                    {
                        fields.Add(field);
                        names.Add(field.Name);
                    }
                }
            }

            return fields.ToArray();
        }

        /// <summary>
        /// Copies literal template text up to the next opening brace and consumes that brace. A
        /// backslash before another backslash or a brace yields that character alone. Before any
        /// other character the backslash is kept as well.
        /// </summary>
        private static string ReadText(string s, ref int pos, StringBuilder sb)
        {
            while (pos < s.Length)
            {
                var c = s[pos++];

                if (c == '{') break;

                if (c == '\\' && pos < s.Length)
                {
                    c = s[pos++];
                    if (c != '\\' && c != '{' && c != '}')
                        sb.Append('\\');
                }

                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Copies placeholder text up to the closing brace that matches it and consumes that brace.
        /// Nested braces raise and lower the level, so a{b}c followed by the closing brace yields
        /// a{b}c. At the end of the input the text read so far is returned even if it was never
        /// closed.
        /// </summary>
        private static string ReadEvalText(string s, ref int pos, StringBuilder sb)
        {
            var level = 1;
            while (pos < s.Length)
            {
                var c = s[pos++];

                if (c == '}')
                {
                    if (level <= 1) break;
                    level--;
                }
                else if (c == '{') level++;

                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Expands a DebuggerDisplay template by alternating literal text and placeholders. Each
        /// placeholder is looked up as an instance member name of the value, and the member's
        /// formatted value replaces it. If no member is found or none can be read, the placeholder
        /// text is emitted without its braces. For example, Count = {Count} on a list of three
        /// items gives Count = 3.
        /// </summary>
        private static string EvaluateDebuggerDisplay(object parentValue, string displayString, string value)
        {
            if (displayString is null)
            {
                return value;
            }

            // Parse the DebuggerDisplayAttribute string 
            var sb = new StringBuilder();
            var result = new StringBuilder();
            for (int pos = 0; pos < displayString.Length;)
            {
                sb.Clear();
                var text = ReadText(displayString, ref pos, sb);
                if (!string.IsNullOrEmpty(text))
                {
                    result.Append(text);
                }

                sb.Clear();
                var code = ReadEvalText(displayString, ref pos, sb);
                if (!string.IsNullOrEmpty(code))
                {
                    string? replacementString = null;

                    var members = EvaluateMemberAccess(parentValue, code);
                    if (members != null)
                    {
                        // Members are tried in order and the first one that yields text is used.
                        // Members that are neither properties nor fields are passed over.
                        foreach (var member in members)
                        {
                            if (member is PropertyInfo property)
                            {
                                replacementString = EvaluateProperty(property, parentValue);
                            }
                            if (replacementString != null)
                            {
                                break;
                            }

                            if (member is FieldInfo field)
                            {
                                replacementString = EvaluateField(field, parentValue);
                            }
                            if (replacementString != null)
                            {
                                break;
                            }
                        }
                    }

                    if (replacementString != null)
                    {
                        result.Append(replacementString);
                    }
                    else
                    {
                        result.Append(code);
                    }
                }
            }

            return result.ToString();
        }

        private static MemberInfo[]? EvaluateMemberAccess(object instance, string identifier)
        {
            // Only instance members are matched, public or not. Statics are not found.
            if (instance == null) return null;

            return instance.GetType().GetMember(
                identifier, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        private static InjectedAgentDto.ResultItemData GetResultItem(
            object parentValue,
            string debuggerDisplay,
            Func<object> getValue,
            string name,
            int[] indicesInArray,
            Type memberType,
            bool evaluateType,
            EvaluatedMemberKind memberKind,
            EvaluatedMemberVisibility memberVisibility,
            bool isStatic)
        {
            // All reading and formatting happens inside this try, so a throwing getter, ToString
            // or template produces an item carrying the exception text instead of failing the
            // whole request.
            try
            {
                var value = getValue();
                if (value == null)
                {
                    // A null value is shown as null, with the declared type and no children.
                    return new InjectedAgentDto.ResultItemData(
                        name,
                        indicesInArray,
                        "null",
                        hasChildren: false,
                        typeFullName: memberType.FullName,
                        memberKind: memberKind,
                        visibility: memberVisibility,
                        isStatic: isStatic);
                }

                var valueType = value.GetType();

                var type = evaluateType ? value.GetType() : memberType;
                // Anything other than a primitive, enum, string or decimal is reported as having
                // children. This is judged by the runtime type even when the declared type is the
                // one shown.
                bool isComplex = !valueType.IsPrimitive && !valueType.IsEnum && valueType != typeof(string) && valueType != typeof(decimal);

                return new InjectedAgentDto.ResultItemData(
                    name,
                    indicesInArray,
                    EvaluateDebuggerDisplay(value, debuggerDisplay, GetStringValue(value)),
                    isComplex,
                    type.FullName,
                    memberKind,
                    memberVisibility,
                    isStatic);
            }
            catch (Exception ex)
            {
                // Reflection wraps getter exceptions in TargetInvocationException. Unwrapping it
                // reports the getter's own exception type and message.
                ex = (ex as TargetInvocationException)?.InnerException ?? ex;
                return new InjectedAgentDto.ResultItemData(name, indicesInArray, ex.GetType().Name + " " + ex.Message);
            }
        }

        private static string GetStringValue(object value)
        {
            var valueString = GetStringValueCore(value);

            // Remove control characters from the ToString value which are not allowed in XML.
            return new string(valueString.Where(c => !char.IsControl(c)).ToArray());
        }

        private static bool CultureIsDifferent(string culture)
        {
            return culture != CultureInfo.CurrentCulture.Name;
        }

        private static string GetStringValueCore(object value)
        {
            // Strings are quoted, primitives are shown bare and everything else is wrapped in
            // braces. For example, decimal 1.5 under the invariant culture gives {1.5}.
            if (value is string s)
            {
                return "\"" + s + "\"";
            }
            else if (value.GetType().IsPrimitive)
            {
                return value.ToString();
            }
            else
            {
                return "{" + value + "}";
            }
        }

        /// <summary>
        /// Sentinel for lookups that find nothing. The client recognises it by its full type name.
        /// </summary>
        public class MemberNotFound
        {
            public static readonly MemberNotFound Value = new MemberNotFound();
        }

        public class TemporaryThreadCulture : IDisposable
        {
            /// <summary>
            /// Saves the current culture and replaces it on this thread. Dispose restores it, so
            /// the using blocks undo the switch even when formatting throws.
            /// </summary>
            public TemporaryThreadCulture(string newCulture)
            {
                _oldCulture = CultureInfo.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = new CultureInfo(newCulture);
            }

            public void Dispose()
            {
                Thread.CurrentThread.CurrentCulture = _oldCulture;
            }

            private CultureInfo _oldCulture;
        }
    }
}
