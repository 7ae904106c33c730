/*
 * Runs inside the debugged process: the client proxy loads this assembly there and reaches these
 * methods through the server proxy by function evaluation. Reflection reads an object's properties
 * and fields, or an array's elements. Each one becomes a ResultItemData holding a display string,
 * declared type name, kind, visibility, static flag and whether it can be expanded. A failure
 * reading one member becomes an error item for that member only, so the rest of the list still
 * comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Veldevik.Scripter.Debugger.ExpressionEvaluation;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal static class InjectedAgent
    {
        public static InjectedAgentDto.ResultData EvaluateMembers(object parentValue,
            EvaluatedMemberAttributes allowedAttributes)
        {
            // Properties come first and fields second, and each group is sorted by name on its
            // own. Properties B and A with field a give A, B, a.
            var resultItems = new List<InjectedAgentDto.ResultItemData>();

            resultItems.AddRange(
                EvaluateProperties(parentValue, allowedAttributes)
                    .OrderBy(x => x.Name));

            resultItems.AddRange(
                EvaluateFields(parentValue, allowedAttributes)
                    .OrderBy(x => x.Name));

            return new InjectedAgentDto.ResultData(resultItems.ToArray());
        }

        public static InjectedAgentDto.ResultData EvaluateArrayElements(object parentValue,
            string nameFormat)
        {
            var result = new List<InjectedAgentDto.ResultItemData>();
            // A non-array value makes this cast throw; the server proxy catches that and returns
            // it as a result-level error.
            var elementsArray = (Array) parentValue;
            for (var i = 0; i < elementsArray.Length; i++)
            {
                // nameFormat receives the index, so "({0})" yields "(0)", "(1)" and so on. The
                // lambda runs inside GetResultItem during this same iteration, so it reads the
                // current i. The reported type is the array's element type, not each element's
                // runtime type.
                result.Add(GetResultItem(() => elementsArray.GetValue(i), string.Format(nameFormat, i), i,
                    elementsArray.GetType().GetElementType(), default(EvaluatedMemberKind),
                    EvaluatedMemberVisibility.Public, false));
            }
            return new InjectedAgentDto.ResultData(result.ToArray());
        }

        private static IEnumerable<InjectedAgentDto.ResultItemData> EvaluateProperties(object parentValue,
            EvaluatedMemberAttributes allowedAttributes)
        {
            // FlattenHierarchy adds inherited static properties. Write-only properties, indexers
            // and getters the attribute predicate rejects are all skipped, and visibility and the
            // static flag come from the getter.
            var bindingFlags = BindingFlags.FlattenHierarchy | MemberEvaluationService.GetBindingFlagsForMemberAttributes(allowedAttributes);
            var properties = parentValue.GetType().GetProperties(bindingFlags);
            var methodAttributesPredicate = MemberEvaluationService.GetMethodPredicateForMemberAttributes(allowedAttributes);
            foreach (var property in properties)
            {
                var getMethod = property.GetMethod;
                if (getMethod == null || property.GetIndexParameters().Length != 0 ||
                    !methodAttributesPredicate(getMethod))
                {
                    continue;
                }

                yield return GetResultItem(() => property.GetValue(parentValue), property.Name, 0,
                    property.PropertyType, EvaluatedMemberKind.Property,
                    MemberEvaluationService.GetMethodVisibility(getMethod), getMethod.IsStatic);
            }
        }

        private static IEnumerable<InjectedAgentDto.ResultItemData> EvaluateFields(object parentValue,
            EvaluatedMemberAttributes allowedAttributes)
        {
            // No FlattenHierarchy here. GetFieldsIncludingBase walks the base chain itself,
            // because GetFields on the derived type alone leaves out private fields declared on
            // base classes.
            var bindingFlags = MemberEvaluationService.GetBindingFlagsForMemberAttributes(allowedAttributes);
            var fields = GetFieldsIncludingBase(parentValue.GetType(), bindingFlags);
            var fieldAttributesPredicate = MemberEvaluationService.GetFieldPredicateForMemberAttributes(allowedAttributes);
            foreach (var field in fields)
            {
                if (!fieldAttributesPredicate(field) ||
                    field.Name.Contains("<") ||
                    field.Name.Contains(">"))// filters out backing fields for example "<p1>k__BackingField" 
                {
                    continue;
                }

                yield return GetResultItem(() => field.GetValue(parentValue), field.Name, 0, field.FieldType,
                    EvaluatedMemberKind.Field, MemberEvaluationService.GetFieldVisibility(field), field.IsStatic);
            }
        }

        /// <summary>
        /// Walks from the given type up through BaseType until it reaches null. A name already
        /// produced by a more derived level is skipped, so with Derived.x and Base.x only Derived.x
        /// is returned.
        /// </summary>
        private static FieldInfo[] GetFieldsIncludingBase(System.Type type, BindingFlags bindingFlags)
        {
            var result = new List<FieldInfo>();
            var addedFieldNames = new HashSet<string>();
            while (type != null)
            {
                result.AddRange(type.GetFields(bindingFlags).Where(fi => !addedFieldNames.Contains(fi.Name)));
                foreach(var fi in result)
                {
                    addedFieldNames.Add(fi.Name);
                }
                type = type.BaseType;
            }
            return result.ToArray();
        }

        private static InjectedAgentDto.ResultItemData GetResultItem(Func<object> getValue, string name, int indexInArray,
            System.Type memberType, EvaluatedMemberKind memberKind, EvaluatedMemberVisibility memberVisibility, bool isStatic)
        {
            try
            {
                // Calling getValue inside the try turns a throwing getter into an error item
                // instead of ending the whole evaluation.
                var value = getValue();
                if (value == null)
                {
                    return new InjectedAgentDto.ResultItemData(
                        name: name,
                        indexInArray: indexInArray,
                        valueString: "null",
                        hasChildren: false,
                        typeFullName: memberType.FullName,
                        memberKind: memberKind,
                        visibility: memberVisibility,
                        isStatic: isStatic);
                }

                var valueType = value.GetType();
                // Primitives, enums, strings and decimals are leaves. Every other non-null value,
                // including structs such as DateTime, is marked expandable; null is never
                // expandable and reports the declared type.
                var hasChildren = !valueType.IsPrimitive && !valueType.IsEnum && valueType != typeof(string) && valueType != typeof(decimal);
                return new InjectedAgentDto.ResultItemData(
                    name: name,
                    indexInArray: indexInArray,
                    valueString: GetStringValue(value),
                    hasChildren: hasChildren,
                    typeFullName: memberType.FullName,
                    memberKind: memberKind,
                    visibility: memberVisibility,
                    isStatic: isStatic);
            }
            catch (Exception ex)
            {
                // Reflection wraps an exception thrown by a property getter in
                // TargetInvocationException; unwrapping it shows the getter's own exception type
                // and message.
                ex = (ex as TargetInvocationException)?.InnerException ?? ex;
                return new InjectedAgentDto.ResultItemData(
                    name: name,
                    indexInArray: indexInArray,
                    errorMessage: (ex.GetType().Name + " " + ex.Message));
            }
        }

        private static string GetStringValue(object value)
        {
            var valueString = GetStringValueCore(value);
            // Control characters are removed so the value stays on one line: "a", a line break and
            // "b" display as "ab".
            var result = new string(valueString.Where(c => !char.IsControl(c)).ToArray());
            return result;
        }

        /// <summary>
        /// Strings are quoted, primitives are printed plainly, and everything else is wrapped in
        /// braces. For example, 5 gives 5 and an enum value Red gives {Red}.
        /// </summary>
        private static string GetStringValueCore(object value)
        {
            if (value is string)
            {
                return "\"" + (string)value + "\"";
            }

            if (value.GetType().IsPrimitive)
            {
                return value.ToString();
            }

            return "{" + value.ToString() + "}";
        }

    }
}
