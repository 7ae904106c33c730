// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A type of the debuggee: one instance per System.Type.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;

namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorType
    {
        private static readonly ConcurrentDictionary<Type, CorType> Types = new ConcurrentDictionary<Type, CorType>();

        private CorType(Type type)
        {
            RuntimeType = type;
        }

        /// <summary>
        /// Only arrays give null here, so strings and primitives also get a class; ICorDebugType
        /// gives a class only for types whose element type is ELEMENT_TYPE_CLASS or
        /// ELEMENT_TYPE_VALUETYPE.
        /// </summary>
        public CorClass Class => RuntimeType.IsArray ? null : CorClass.Get(RuntimeType);

        public CorElementType Type => RuntimeType.IsArray ? GetArrayElementType(RuntimeType)
            : RuntimeType == typeof(string) ? CorElementType.ELEMENT_TYPE_STRING
            : RuntimeType.IsValueType ? GetElementType(RuntimeType)
            : CorElementType.ELEMENT_TYPE_CLASS;

        public CorType Base => RuntimeType.BaseType == null ? null : Get(RuntimeType.BaseType);

        public IEnumerable<CorType> TypeParameters => RuntimeType.IsArray
            ? new[] { Get(RuntimeType.GetElementType()) }
            : RuntimeType.GetGenericArguments().Select(Get).ToArray();

        internal Type RuntimeType { get; }

        internal static CorType Get(Type type) => Types.GetOrAdd(type, x => new CorType(x));

        internal static bool IsPrimitive(Type type) => type.IsPrimitive;

        internal static CorElementType GetArrayElementType(Type arrayType)
        {
            return arrayType == arrayType.GetElementType().MakeArrayType()
                ? CorElementType.ELEMENT_TYPE_SZARRAY
                : CorElementType.ELEMENT_TYPE_ARRAY;
        }

        internal static CorElementType GetElementType(Type type)
        {
            switch (System.Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return CorElementType.ELEMENT_TYPE_BOOLEAN;
                case TypeCode.Char: return CorElementType.ELEMENT_TYPE_CHAR;
                case TypeCode.SByte: return CorElementType.ELEMENT_TYPE_I1;
                case TypeCode.Byte: return CorElementType.ELEMENT_TYPE_U1;
                case TypeCode.Int16: return CorElementType.ELEMENT_TYPE_I2;
                case TypeCode.UInt16: return CorElementType.ELEMENT_TYPE_U2;
                case TypeCode.Int32: return CorElementType.ELEMENT_TYPE_I4;
                case TypeCode.UInt32: return CorElementType.ELEMENT_TYPE_U4;
                case TypeCode.Int64: return CorElementType.ELEMENT_TYPE_I8;
                case TypeCode.UInt64: return CorElementType.ELEMENT_TYPE_U8;
                case TypeCode.Single: return CorElementType.ELEMENT_TYPE_R4;
                case TypeCode.Double: return CorElementType.ELEMENT_TYPE_R8;
            }

            return type == typeof(IntPtr) ? CorElementType.ELEMENT_TYPE_I
                : type == typeof(UIntPtr) ? CorElementType.ELEMENT_TYPE_U
                : CorElementType.ELEMENT_TYPE_VALUETYPE;
        }

        /// <summary>
        /// Converts a value to the type of a slot it is stored in: a number to another numeric or enumeration type.
        /// </summary>
        /// <exception cref="InvalidCastException">The value does not convert to the type.</exception>
        internal static object ConvertTo(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (type.ContainsGenericParameters || (value == null ? !type.IsValueType || target != type : type.IsInstanceOfType(value)))
            {
                return value;
            }

            if (!CanConvert(value, target))
            {
                throw new InvalidCastException(string.Format(
                    "Cannot convert {0} to {1}.", value?.GetType().FullName ?? "null", type.FullName));
            }

            return target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target);
        }

        internal static bool CanConvert(object value, Type type)
        {
            return value is IConvertible && !(value is string) && (type.IsPrimitive || type.IsEnum || type == typeof(decimal));
        }

        /// <summary>
        /// The frame is ignored, so a thread-static field is read and set on the calling thread;
        /// ICorDebugType uses the frame to choose the debuggee thread whose value is meant.
        /// </summary>
        public CorValue GetStaticFieldValue(int fieldToken, CorFrame frame)
        {
            var field = RuntimeType.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .First(x => x.MetadataToken == fieldToken);
            return CorValue.Create(field.GetValue(null), field.FieldType, x => field.SetValue(null, x));
        }
    }
}
