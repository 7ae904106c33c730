// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The debuggee runs in this process, so a value is the real object, with its static type and, for a
// local, argument, field or array element, the place it is stored back to when it is set.
using System;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;

namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorValue
    {
        internal CorValue(ValueCell cell, bool isReference)
        {
            Cell = cell;
            IsReferenceValue = isReference;
        }

        public CorElementType Type
        {
            get
            {
                var type = Cell.Value?.GetType() ?? Cell.Type;
                if (IsReferenceValue || !type.IsValueType)
                {
                    return type == typeof(string) ? CorElementType.ELEMENT_TYPE_STRING
                        : type.IsArray ? CorType.GetArrayElementType(type)
                        : CorElementType.ELEMENT_TYPE_CLASS;
                }

                return CorType.GetElementType(Cell.Type);
            }
        }

        public CorType ExactType => CorType.Get(Cell.Value?.GetType() ?? Cell.Type);

        internal ValueCell Cell { get; }

        internal bool IsReferenceValue { get; }

        internal object Object => Cell.Value;

        /// <summary>
        /// Stores a new value, converted to the type of the place it is stored in.
        /// </summary>
        internal void Assign(object value)
        {
            Cell.Value = CorType.ConvertTo(value, Cell.Type);
            Cell.Store?.Invoke(Cell.Value);
        }

        internal static CorValue Create(object value, Type staticType, Action<object> store = null)
        {
            var type = staticType == null || staticType == typeof(void) ? (value?.GetType() ?? typeof(object)) : staticType;
            var cell = new ValueCell { Value = value, Type = type, Store = store };
            if (!type.IsValueType)
            {
                return new CorReferenceValue(cell);
            }

            return CorType.IsPrimitive(type) ? new CorGenericValue(cell) : new CorValue(cell, false);
        }

        public CorGenericValue CastToGenericValue()
        {
            return this as CorGenericValue ?? (!IsReferenceValue && CorType.IsPrimitive(Cell.Type) ? new CorGenericValue(Cell) : null);
        }

        public CorReferenceValue CastToReferenceValue()
        {
            return this as CorReferenceValue ?? (IsReferenceValue ? new CorReferenceValue(Cell) : null);
        }

        public CorStringValue CastToStringValue()
        {
            return this as CorStringValue ?? (!IsReferenceValue && Cell.Value is string ? new CorStringValue(Cell) : null);
        }

        internal sealed class ValueCell
        {
            public object Value;
            public Type Type;
            public Action<object> Store;
        }
    }

    public class CorGenericValue : CorValue
    {
        internal CorGenericValue(ValueCell cell)
            : base(cell, false)
        {
        }

        public object GetValue() => Cell.Value;

        public void SetValue(object value) => Assign(value);
    }

    public class CorReferenceValue : CorValue
    {
        internal CorReferenceValue(ValueCell cell)
            : base(cell, true)
        {
        }

        public bool IsNull => Cell.Value == null;

        /// <summary>
        /// Gets the object referred to; a boxed value is given unboxed.
        /// </summary>
        public CorValue Dereference()
        {
            if (Cell.Value == null)
            {
                return null;
            }

            var cell = new ValueCell { Value = Cell.Value, Type = Cell.Value.GetType() };
            if (cell.Value is string)
            {
                return new CorStringValue(cell);
            }

            return CorType.IsPrimitive(cell.Type) ? new CorGenericValue(cell) : new CorValue(cell, false);
        }
    }

    public class CorStringValue : CorValue
    {
        internal CorStringValue(ValueCell cell)
            : base(cell, false)
        {
        }

        public string String => (string)Cell.Value;
    }
}
