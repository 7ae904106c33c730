/*
 * Holds constant error message strings that expression evaluation code can share, one string per
 * failure case.
 */
#nullable enable


using Veldevik.Common;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;
using Microsoft.Samples.Debugging.Native;

using EE_TYPEINFO = Microsoft.Samples.Debugging.Native.NativeMethods.EE_TYPEINFO;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    internal static class ExpressionEvaluatorErrorMessages
    {
        /// <summary>
        /// Ends with a colon and space, so the text of the unresolved type can be appended
        /// directly.
        /// </summary>
        public const string CannotResolveType = "Cannot resolve type: ";
        public const string CannotReferenceThisInStaticContext = "Cannot reference 'this' in static context.";
    }
}
