using Veldevik.Common;
using Veldevik.Scripter.Debugger;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Process = Microsoft.Samples.Debugging.MdbgEngine.MDbgProcess;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// Helpers for running CorEval function calls in the debuggee and for resolving the class of a
    /// debugger type.
    /// </summary>
    internal static class ExpressionEvaluatorUtilities
    {
        public enum EvaluationStatus
        {
            Complete,
            Cancelled,
            TimedOut
        }

        /// <summary>
        /// Primitives, object, string and arrays are resolved by name in the process. Every other
        /// element type uses the type's own class. Throws if that class is null.
        /// </summary>
        public static CorClass GetTypeClass(Process process, CorType type)
        {
            /// Certain types such as primitives require special handling to return a class for the respecitve type
            /// so to simplify the process we're getting the actual type name for those corresponding system library types.
            /// https://docs.microsoft.com/en-us/dotnet/api/microsoft.samples.debugging.cordebug.nativeapi.cor_element_type
            CorClass typeClass = null;
            string typeName = null;
            switch (type.Type)
            {
                case CorElementType.ELEMENT_TYPE_BOOLEAN:
                    typeName = "System.Boolean";
                    break;
                case CorElementType.ELEMENT_TYPE_CHAR:
                    typeName = "System.Char";
                    break;
                case CorElementType.ELEMENT_TYPE_I1:
                    typeName = "System.SByte";
                    break;
                case CorElementType.ELEMENT_TYPE_U1:
                    typeName = "System.Byte";
                    break;
                case CorElementType.ELEMENT_TYPE_I2:
                    typeName = "System.Int16";
                    break;
                case CorElementType.ELEMENT_TYPE_U2:
                    typeName = "System.UInt16";
                    break;
                case CorElementType.ELEMENT_TYPE_I4:
                    typeName = "System.Int32";
                    break;
                case CorElementType.ELEMENT_TYPE_U4:
                    typeName = "System.UInt32";
                    break;
                case CorElementType.ELEMENT_TYPE_I8:
                    typeName = "System.Int64";
                    break;
                case CorElementType.ELEMENT_TYPE_U8:
                    typeName = "System.UInt64";
                    break;
                case CorElementType.ELEMENT_TYPE_I:
                    typeName = "System.IntPtr";
                    break;
                case CorElementType.ELEMENT_TYPE_U:
                    typeName = "System.UIntPtr";
                    break;
                case CorElementType.ELEMENT_TYPE_R4:
                    typeName = "System.Single";
                    break;
                case CorElementType.ELEMENT_TYPE_R8:
                    typeName = "System.Double";
                    break;
                case CorElementType.ELEMENT_TYPE_OBJECT:
                    typeName = "System.Object";
                    break;
                case CorElementType.ELEMENT_TYPE_STRING:
                    typeName = "System.String";
                    break;
                case CorElementType.ELEMENT_TYPE_SZARRAY:
                case CorElementType.ELEMENT_TYPE_ARRAY:
                    typeName = "System.Array";
                    break;
                default:
                    typeClass = type.Class;
                    break;
            }
            if (typeClass == null)
            {
                if (typeName == null)
                {
                    throw new Exception();
                }
                typeClass = process.ResolveClass(typeName);
            }
            return typeClass;
        }

        /// <summary>
        /// Blocks until the evaluation completes, is cancelled or is aborted. Throws
        /// OperationCanceledException on cancellation and a general Exception on timeout or on a
        /// failed abort.
        /// </summary>
        public static void MakeEvalFunctionCall(Process process, CorEval eval, CorFunction function, CorValue[] arguments, CancellationToken cancellationToken, CorType[] genericTypeParameters = null, CorType[] genericMethodParameters = null)
        {
            // NOTE: The ORDER of these steps is CRITICAL otherwise it won't work, see:
            // https://msdn.microsoft.com/en-us/library/ee342325.aspx

            // This flag indicates whether the function evaluation timed out and could not be aborted.
            // This is reported to the caller by throwing an exception.
            var aborted = false;
            // When set, the other threads stay suspended and the abort failure thrown during the
            // wait propagates instead of the cancel or timeout exceptions below.
            var abortFailed = false;
            var cancelled = false;

            var mdbgThread = process.Threads.Active;

            try
            {
                // 1. Suspend all threads except the active one, so that only the active thread runs the function evaluation.
                process.CorProcess.SetAllThreadsDebugState(CorDebugThreadState.THREAD_SUSPEND, mdbgThread.CorThread);

                // 2. Setup the function call via either "eval.CallFunction" or "eval.CallParameterizedFunction" if there are generics involved
                // NOTE: Specifically for the generic case we're getting the combined list of generic types and generic method params
                // so that we don't get a mismatch count error when attempting to call the CorEval method call (#532).
                if (genericTypeParameters == null && genericMethodParameters == null)
                    eval.CallFunction(function, arguments);
                else
                    eval.CallParameterizedFunction(function,
                        EnumerableExtensions.Concat(genericTypeParameters, genericMethodParameters).ToArray(),
                        arguments);

                // 3. Instruct the process to continue, until function eval completes so that the results are then available.
                process.Go();

                // 4. Wait for the evaluation to end before causing the debugger to stop.
                WaitForCompletionOrCancel(process, eval, cancellationToken, out aborted, out abortFailed, out cancelled);
            }
            finally
            {
                // Threads are resumed only if the evaluation ended or was aborted.
                if (!abortFailed)
                {
                    // 5. Return the threads back to their original debug state since the function evaluation is now complete
                    process.CorProcess.SetAllThreadsDebugState(CorDebugThreadState.THREAD_RUN, mdbgThread.CorThread);

                    // 6. Throw an exception giving feedback to the caller that we had to abort due to the fact that the function evaluation took too long.
                    if (cancelled)
                        throw new OperationCanceledException("Evaluation cancelled.");
                    // Cancellation is checked first, so an evaluation that was aborted after a
                    // cancel request reports cancellation, not a timeout.
                    if (aborted)
                        throw new Exception("Function evaluation timed out.");
                }
            }
        }

        /// <summary>
        /// Waits for the evaluation call to finish or cancel and handles cancelling the evaluation and aborting if necessary.
        /// </summary>
        private static void WaitForCompletionOrCancel(Process process, CorEval eval, CancellationToken cancellationToken,
            out bool aborted,
            out bool abortFailed,
            out bool cancelled)
        {
            aborted = false;
            abortFailed = false;
            cancelled = false;

            // A stop event can come from something other than the evaluation. The process is
            // resumed until the stop reason is eval complete, eval exception or process exit.
            while (true)
            {
                var evaluationStatus = MonitorEvaluationStatus(cancellationToken, process.StopEvent);
                cancelled = evaluationStatus == EvaluationStatus.Cancelled;

                switch (evaluationStatus)
                {
                    case EvaluationStatus.Complete:
                        // An evaluation that finished after the token was signalled is still
                        // reported as cancelled, so its result is not used.
                        cancelled = cancellationToken.IsCancellationRequested;
                        break;
                    case EvaluationStatus.Cancelled:
                    case EvaluationStatus.TimedOut:
                        var abortStatus = TryAbortEvaluation(eval, process.StopEvent);
                        if (abortStatus.IsFailure)
                        {
                            abortFailed = true;
                            throw new Exception(abortStatus.ErrorMessage);
                        }

                        // Set for both timeout and cancel; the caller decides which exception to
                        // raise.
                        aborted = true;
                        break;
                    default:
                        throw new Exception();
                }

                if (process.StopReason is EvalCompleteStopReason ||
                    process.StopReason is ProcessExitedStopReason || process.StopReason is EvalExceptionStopReason)
                {
                    break;
                }

                process.Go();
            }
        }

        private static Result TryAbortEvaluation(CorEval eval, WaitHandle stopEvent)
        {
            eval.Abort();
            // Escalation: wait 400 ms, then another 2 s, then rude abort and wait 2 s more. That
            // is about 4.4 s at worst before reporting failure.
            if (!stopEvent.WaitOne(TimeSpan.FromMilliseconds(400)))
            {
                if (!stopEvent.WaitOne(TimeSpan.FromSeconds(2)))
                {
                    // The evaluation is still stuck. Rude abort.
                    eval.RudeAbort();

                    if (!stopEvent.WaitOne(TimeSpan.FromSeconds(2)))
                    {
                        // Evaluation could not be aborted
                        return Result.Fail("Function evaluation timed out and cannot be aborted.");
                    }
                }
            }
            return Result.Ok();
        }

        /// <summary>
        /// Monitors the evaluation status after waiting for 'eval.StopEvent' from the debugger.
        /// </summary>
        private static EvaluationStatus MonitorEvaluationStatus(CancellationToken cancellationToken, WaitHandle stopEvent)
        {
            // Waits in 500 ms slices, so a cancel is noticed within about half a second. The last
            // slice can run past the limit, for up to about 10.5 s per call, and each call in the
            // wait loop starts a new 10 s budget.
            var timeOut = TimeSpan.FromSeconds(10);
            var interval = TimeSpan.FromMilliseconds(500);

            var watch = new Stopwatch();
            watch.Start();

            while (watch.Elapsed < timeOut)
            {
                // Any stop counts as Complete here. The caller inspects the stop reason to decide
                // whether the evaluation actually ended.
                if (stopEvent.WaitOne(interval))
                    return EvaluationStatus.Complete;
                if (cancellationToken.IsCancellationRequested)
                    return EvaluationStatus.Cancelled;
            }

            return EvaluationStatus.TimedOut;
        }
    }
}
