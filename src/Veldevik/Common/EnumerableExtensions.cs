using System.Collections.Generic;
using System.Linq;

namespace Veldevik.Common
{
    /// <summary>
    /// Provides helpers for sequences.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Concatenates two sequences, either of which may be <c>null</c>.
        /// </summary>
        public static IEnumerable<T> Concat<T>(IEnumerable<T> first, IEnumerable<T> second)
        {
            // The instance call resolves to Enumerable.Concat, because this method is not an
            // extension. A null sequence counts as empty, and nothing is read until the result is
            // enumerated.
            return (first ?? Enumerable.Empty<T>()).Concat(second ?? Enumerable.Empty<T>());
        }
    }
}
