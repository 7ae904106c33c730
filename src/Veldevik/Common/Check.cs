using System;

namespace Veldevik.Common
{
    /// <summary>
    /// Provides helpers for argument and value checks.
    /// </summary>
    public static class Check
    {
        /// <summary>
        /// Gets the exception to throw for an enumeration value that the caller does not support.
        /// </summary>
        /// <typeparam name="T">The enumeration type.</typeparam>
        /// <param name="value">The value that is not supported.</param>
        /// <returns>The exception describing the value.</returns>
        public static NotSupportedException GetEnumValueNotSupportedException<T>(T value)
        {
            // Gives, for example, "ScriptLanguage value 'Auto' is not supported.". The message
            // uses the type's short name without its namespace, and T is not limited to enums.
            return new NotSupportedException(string.Format("{0} value '{1}' is not supported.", typeof(T).Name, value));
        }
    }
}
