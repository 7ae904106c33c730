// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A named value of the debuggee, read from the real object; setting it stores the new value where the
// value came from (a local, argument, field or array element).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    public class MDbgValue
    {
        public MDbgValue(MDbgProcess process, CorValue value)
            : this(process, null, value)
        {
        }

        public MDbgValue(MDbgProcess process, string name, CorValue value)
        {
            Process = process;
            Name = name;
            CorValue = value;
        }

        public static MDbgValue NullValue => new MDbgValue(null, "null", CorValue.Create(null, typeof(object)));

        public MDbgProcess Process { get; }

        public string Name { get; }

        public CorValue CorValue { get; }

        public CorValue DereferencedCorValue => DereferenceIfNeeded(CorValue);

        /// <summary>
        /// Gets or sets the value; a <see cref="CorValue"/> or an object can be assigned.
        /// </summary>
        public object Value
        {
            get => DereferencedCorValue?.Object;
            set => CorValue.Assign(value is CorValue corValue ? DereferenceIfNeeded(corValue)?.Object : value);
        }

        public bool IsNull => CorValue == null || CorValue.CastToReferenceValue()?.IsNull == true;

        public bool IsComplexType
        {
            get
            {
                var type = DereferencedCorValue?.Type;
                return type == CorElementType.ELEMENT_TYPE_CLASS || type == CorElementType.ELEMENT_TYPE_VALUETYPE;
            }
        }

        public bool IsArrayType
        {
            get
            {
                var type = DereferencedCorValue?.Type;
                return type == CorElementType.ELEMENT_TYPE_SZARRAY || type == CorElementType.ELEMENT_TYPE_ARRAY;
            }
        }

        public string TypeName => CorValue == null ? null : FormatTypeName(CorValue.Object?.GetType() ?? CorValue.Cell.Type);

        public static CorValue DereferenceIfNeeded(CorValue value)
        {
            var reference = value?.CastToReferenceValue();
            return reference == null ? value : reference.Dereference();
        }

        /// <summary>
        /// Gets the class of a type; arrays have the class of System.Array.
        /// </summary>
        public static CorClass GetTypeClass(MDbgProcess process, CorType type)
        {
            return type.Class ?? CorClass.Get(typeof(Array));
        }

        public string GetTypeName(Language language) => TypeName;

        public MDbgValue GetField(string name)
        {
            var instance = DereferencedCorValue.Object;
            var field = GetFieldInfos(instance.GetType(), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .First(x => x.Name == name);
            return GetField(instance, field);
        }

        public MDbgValue[] GetFields(BindingFlags bindingFlags, Func<FieldInfo, bool> predicate, bool includeCompilerGenerated)
        {
            var instance = DereferencedCorValue.Object;
            return GetFieldTypes(bindingFlags, includeCompilerGenerated)
                .Where(x => predicate == null || predicate(x))
                .Select(x => GetField(instance, x))
                .ToArray();
        }

        /// <summary>
        /// Gets the fields of the value's type and its base types.
        /// </summary>
        public IEnumerable<FieldInfo> GetFieldTypes(BindingFlags bindingFlags, bool includeCompilerGenerated = false)
        {
            var instance = DereferencedCorValue?.Object;
            return instance == null
                ? Enumerable.Empty<FieldInfo>()
                : GetFieldInfos(instance.GetType(), bindingFlags)
                    .Where(x => includeCompilerGenerated || x.Name.IndexOfAny(new[] { '<', '>', '$' }) < 0);
        }

        public bool HasProperty(BindingFlags bindingFlags, string name)
        {
            return DereferencedCorValue?.Object?.GetType().GetProperties(bindingFlags).Any(x => x.Name == name) == true;
        }

        public MDbgValue GetArrayItem(int[] indices)
        {
            var array = (Array)DereferencedCorValue.Object;
            return new MDbgValue(Process, "[" + string.Join(",", indices) + "]", CorValue.Create(
                array.GetValue(indices), array.GetType().GetElementType(), value => array.SetValue(value, indices)));
        }

        public MDbgValue GetArrayLength()
        {
            return new MDbgValue(Process, "Length", CorValue.Create(((Array)DereferencedCorValue.Object).Length, typeof(int)));
        }

        /// <summary>
        /// Gets the value as text: a string as it is, an object as its type name, or with <paramref name="expandObjects"/> as its ToString().
        /// </summary>
        public string GetStringValue(bool expandObjects)
        {
            var value = DereferencedCorValue?.Object;
            return value == null ? "<null>"
                : value is string || !IsComplexType || expandObjects ? value.ToString()
                : "<" + TypeName + ">";
        }

        public string GetDebuggerDisplayAttribute()
        {
            var type = DereferencedCorValue?.Object?.GetType();
            return (type?.GetCustomAttributes(typeof(DebuggerDisplayAttribute), true).FirstOrDefault() as DebuggerDisplayAttribute)?.Value;
        }

        /// <summary>
        /// Gets a reference to the value boxed.
        /// </summary>
        public MDbgValue Box()
        {
            return new MDbgValue(Process, Name, CorValue.Create(DereferencedCorValue.Object, typeof(object)));
        }

        private static IEnumerable<FieldInfo> GetFieldInfos(Type type, BindingFlags bindingFlags)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                foreach (var field in t.GetFields(bindingFlags | BindingFlags.DeclaredOnly))
                {
                    yield return field;
                }
            }
        }

        private static string FormatTypeName(Type type)
        {
            if (type.IsArray)
            {
                return FormatTypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            }

            return type.IsGenericType && !type.IsGenericTypeDefinition
                ? type.GetGenericTypeDefinition().FullName + "<" + string.Join(",", type.GetGenericArguments().Select(FormatTypeName)) + ">"
                : type.FullName ?? type.Name;
        }

        private MDbgValue GetField(object instance, FieldInfo field)
        {
            return new MDbgValue(Process, field.Name, CorValue.Create(
                field.GetValue(field.IsStatic ? null : instance), field.FieldType, value => field.SetValue(field.IsStatic ? null : instance, value)));
        }
    }
}
