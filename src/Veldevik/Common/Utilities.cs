using System;

namespace Veldevik.Common
{
    /// <summary>
    /// Provides general helper methods.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Disposes the object, if any, and clears the reference to it.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="value">The reference to the object.</param>
        public static void Dispose<T>(ref T value)
            where T : class, IDisposable
        {
            // The caller's variable is cleared through ref even when it was already null, so a
            // second call does nothing.
            value?.Dispose();
            value = null;
        }
    }
}
