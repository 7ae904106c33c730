/*
 * ExpressionEvaluator sends each evaluation, assignment and child-listing request through the
 * dispatcher, so it runs on the debugger thread. It refuses to work unless the debuggee is paused,
 * and it turns every failure except cancellation into an ErrorEvaluationResult.
 * ExpressionEvaluatorUtilities runs functions inside the debuggee. It suspends every other thread,
 * starts the eval and resumes the process. It then polls the stop event against a timeout and the
 * cancellation token, and tries progressively harsher aborts when needed. It also reads primitive
 * or string values, resolves a value's runtime Type through module metadata, and builds objects by
 * choosing a constructor that matches the argument types.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Veldevik.Common;
using Veldevik.Scripter.Debugger;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    internal class ExpressionEvaluator : IExpressionEvaluator
    {
        private readonly IScriptDebugger debugger;
        private readonly IDebuggerCommandDispatcher dispatcher;
        /// <summary>
        /// This factory is called inside each dispatched delegate, so the service is obtained when
        /// the evaluation runs, not when this evaluator is constructed.
        /// </summary>
        private readonly Func<ExpressionEvaluationService> expressionEvaluationService;

        public ExpressionEvaluator(IScriptDebugger debugger, IDebuggerCommandDispatcher dispatcher, Func<ExpressionEvaluationService> expressionEvaluationService)
        {
            this.debugger = debugger;
            this.dispatcher = dispatcher;
            this.expressionEvaluationService = expressionEvaluationService;
        }

        public Task<EvaluationResult> EvaluateCurrentExceptionAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // "$exception" is passed as an ordinary expression string, so how it resolves is left
            // entirely to the evaluation service.
            return this.EvaluateExpressionAsync("$exception", cancellationToken);
        }

        public async Task<EvaluationResult> SetExpressionValueAsync(string leftSideExpression, string rightSideExpression, CancellationToken cancellationToken = default(CancellationToken))
        {
            // This is assigned by the delegate and read after the await, so it stays null if the
            // delegate throws before the assignment.
            EvaluationResult result = null;
            try
            {
                await this.dispatcher.ExecuteCommandInDebuggerThreadAndMarshalException(() =>
                {
                    // The paused check sits inside the delegate, so it reads the state on the
                    // dispatcher's thread at the moment of evaluation.
                    if (this.debugger.State != DebuggerState.Paused)
                        throw new Exception("Cannot set expression value when debuggee is running.");

                    result = this.expressionEvaluationService().SetExpressionValue(leftSideExpression, rightSideExpression, cancellationToken);
                });
            }
            catch (OperationCanceledException)
            {
                // This catch must come before the general one, so that callers see cancellation as
                // an exception rather than as an error result.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including the not-paused exception above, becomes an error
                // result carrying the expression text and the exception message.
                return new ErrorEvaluationResult(leftSideExpression, null, ex.Message);
            }

            return result;
        }

        public async Task<EvaluationResult> EvaluateExpressionAsync(string expression, CancellationToken cancellationToken = default(CancellationToken))
        {
            EvaluationResult result = null;
            try
            {
                await this.dispatcher.ExecuteCommandInDebuggerThreadAndMarshalException(() =>
                {
                    if (this.debugger.State != DebuggerState.Paused)
                        throw new Exception("Cannot evaluate expression when debuggee is running.");

                    result = this.expressionEvaluationService().EvaluateExpression(expression, cancellationToken);
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return new ErrorEvaluationResult(expression, null, ex.Message);
            }

            return result;
        }

        public async Task<IEnumerable<EvaluationResult>> EvaluateChildrenAsync(string expression, CancellationToken cancellationToken = default(CancellationToken))
        {
            IEnumerable<EvaluationResult> result = null;
            try
            {
                await this.dispatcher.ExecuteCommandInDebuggerThreadAndMarshalException(() =>
                {
                    if (this.debugger.State != DebuggerState.Paused)
                        throw new Exception("Cannot evaluate expression when debuggee is running.");

                    result = this.expressionEvaluationService().EvaluateChildren(expression, EvaluationOptions.None, cancellationToken);
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The single error result is wrapped in an array, so callers always get a sequence
                // whether or not evaluation failed.
                return new[] { new ErrorEvaluationResult(expression, null, ex.Message) };
            }

            return result;
        }

        public virtual ICodeCompletionService GetCodeCompletionService(ExecutionPosition position, KeyConfiguration keyConfiguration)
        {
            // Returns null when there is no debugger or no active script run, so callers must
            // handle a missing completion service.
            if (this.debugger?.ScriptRun is null)
                return null;

            var isVisualBasic = this.debugger.ScriptRun.ScriptLanguage == ScriptLanguage.VisualBasic;

            // A supplied configuration is used unchanged; language defaults are filled in only
            // when none is given.
            if (keyConfiguration is null)
            {
                keyConfiguration = new KeyConfiguration();
                keyConfiguration.CompletionKeys = isVisualBasic ?
                    KeyConfiguration.VisualBasicCompletionKeys : KeyConfiguration.DefaultCompletionKeys;
                // Visual Basic gets no preference for case-sensitive matches, while other
                // languages get that preference.
                keyConfiguration.PrioritizeCaseSensitiveMatch = !isVisualBasic;
            }

            return new CodeCompletionService(this.debugger.ScriptRun, position, keyConfiguration);
        }
    }
    internal static class ExpressionEvaluatorUtilities
    {
        /// <summary>
        /// MonitorEvaluationStatus returns one of these values for each wait cycle.
        /// </summary>
        public enum EvaluationStatus
        {
            Complete,
            Cancelled,
            TimedOut,
        }

        public static void MakeEvalFunctionCall(MDbgProcess process, CorEval eval, CorFunction function, CorValue[] arguments, CancellationToken cancellationToken, CorType[] genericTypeParameters = null, CorType[] genericMethodParameters = null)
        {
            bool aborted = false;
            bool abortFailed = false;
            bool cancelled = false;
            // The active thread is captured before suspension, so that it is the one thread left
            // running and the one resumed afterwards.
            var mDbgThread = process.Threads.Active;
            try
            {
                process.CorProcess.SetAllThreadsDebugState(CorDebugThreadState.THREAD_SUSPEND, mDbgThread.CorThread);
                if (genericTypeParameters == null && genericMethodParameters == null)
                {
                    eval.CallFunction(function, arguments);
                }
                else
                {
                    // The type arguments are followed by the method arguments in a single array,
                    // which is how CallParameterizedFunction receives them.
                    eval.CallParameterizedFunction(function, EnumerableExtensions.Concat(genericTypeParameters, genericMethodParameters).ToArray(), arguments);
                }

                // The eval only makes progress once the process is resumed; completion is then
                // detected through the stop event.
                process.Go();

                WaitForCompletionOrCancel(process, eval, cancellationToken, out aborted, out abortFailed, out cancelled);
            }
            finally
            {
                // If the abort failed, the threads stay suspended and the exception from
                // WaitForCompletionOrCancel propagates. Otherwise the threads are resumed first,
                // and cancellation takes priority over timeout. For example, a cancelled token
                // with a successful abort sets both flags and produces OperationCanceledException.
                if (!abortFailed)
                {
                    process.CorProcess.SetAllThreadsDebugState(CorDebugThreadState.THREAD_RUN, mDbgThread.CorThread);
                    if (cancelled)
                    {
                        throw new OperationCanceledException("Evaluation cancelled.");
                    }
                    else if (aborted)
                    {
                        throw new Exception("Function evaluation timed out.");
                    }
                }
            }
        }

        /// <summary>
        /// Generic values are returned directly. Otherwise the reference chain is followed, and a
        /// string target yields its text. On false, result is null.
        /// </summary>
        public static bool TryGetPrimitiveObjectValue(CorValue value, out object result)
        {
            result = null;
            var genericValue = value.CastToGenericValue();
            if (genericValue != null)
            {
                result = genericValue.GetValue();
                return true;
            }

            // Try to convert a value to a string representation. Leaves result unchanged if failed.
            var referencedValue = Dereference(value);
            if (referencedValue != null && referencedValue.Type == CorElementType.ELEMENT_TYPE_STRING)
            {
                var str = referencedValue.CastToStringValue();
                if (str != null)
                {
                    result = str.String;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Primitives and strings report the runtime type of their extracted value; other values
        /// resolve their exact class token through the owning module's metadata importer.
        /// </summary>
        public static Type GetCorValueType(MDbgProcess process, CorValue value)
        {
            CorValue dereferenced = MDbgValue.DereferenceIfNeeded(value);

            if (TryGetPrimitiveObjectValue(dereferenced, out object result))
                return result.GetType();

            var corType = dereferenced.ExactType;
            var cls = corType.Class;
            var module = process.Modules.Lookup(cls.Module);

            return module.Importer.GetType(cls.Token);
        }

        /// <summary>
        /// The argument types are derived from the values themselves, then used to pick the
        /// constructor. The eval runs on the active thread, and process.Go().WaitOne() waits on the
        /// stop event without timeout, thread suspension or cancellation.
        /// </summary>
        public static MDbgValue CreateNewObject(MDbgProcess process, CorType corType, Type type, CorValue[] arguments)
        {
            var constructor = FindConstructor(process, corType, type, arguments.Select(x => GetCorValueType(process, x)).ToArray());
            var eval = process.Threads.Active.CorThread.CreateEval();
            // No generic type arguments are passed, so this path constructs objects through their
            // plain constructor.
            eval.NewParameterizedObject(constructor, new CorType[0], arguments);

            process.Go().WaitOne();

            return new MDbgValue(process, eval.Result);
        }

        private static void WaitForCompletionOrCancel(MDbgProcess process, CorEval eval, CancellationToken cancellationToken, out bool aborted, out bool abortFailed, out bool cancelled)
        {
            aborted = false;
            abortFailed = false;
            cancelled = false;
            while (true)
            {
                // Each pass gets a fresh ten-second window, because MonitorEvaluationStatus
                // restarts its stopwatch on every call.
                EvaluationStatus status = MonitorEvaluationStatus(cancellationToken, process.StopEvent);
                cancelled = status == EvaluationStatus.Cancelled;
                switch (status)
                {
                    case EvaluationStatus.Complete:
                        // A stop can arrive after cancellation was requested, so completion still
                        // counts as cancelled when the token is set.
                        cancelled = cancellationToken.IsCancellationRequested;
                        break;
                    case EvaluationStatus.TimedOut:
                    case EvaluationStatus.Cancelled:
                        var result = TryAbortEvaluation(eval, process.StopEvent);
                        if (result.IsFailure)
                        {
                            // This flag is set before throwing so that MakeEvalFunctionCall's
                            // finally block skips resuming threads and throwing its own exception.
                            abortFailed = true;
                            throw new Exception(result.ErrorMessage);
                        }

                        aborted = true;
                        break;
                    default:
                        // This branch is unreachable while the enum keeps its three values.
                        throw new Exception();
                }

                // Only eval completion, an eval exception or process exit ends the wait. Any other
                // stop resumes the process and waits again.
                if (process.StopReason is EvalCompleteStopReason || process.StopReason is ProcessExitedStopReason ||
                    process.StopReason is EvalExceptionStopReason)
                {
                    break;
                }

                process.Go();
            }
        }

        // Try to abort the evaluation thread in a few different ways in order from least to most forceful.
        // A graceful or rude abort of a corrupt or unsafe evaluation thread seems to have no effect, so
        // we throw an exception when the evaluation thread does not return to its breakpoint.
        private static Result TryAbortEvaluation(CorEval eval, WaitHandle stopEvent)
        {
            eval.Abort();
            // Because && short-circuits, a stop within the first 400 ms skips the second wait.
            // Otherwise the method allows 2 more seconds, so the graceful abort gets about 2.4
            // seconds in total. With the rude abort's further 2 seconds, the worst case is about
            // 4.4 seconds before failure.
            if (!stopEvent.WaitOne(TimeSpan.FromMilliseconds(400))

                // The graceful abort completed successfully
                && !stopEvent.WaitOne(TimeSpan.FromSeconds(2))) // The graceful abort was unable to interrupt the evaluation thread
            {
                eval.RudeAbort();
                if (!stopEvent.WaitOne(TimeSpan.FromSeconds(2))) // The rude abort was unable to interrupt the evaluation thread
                {
                    return Result.Fail("Function evaluation timed out and cannot be aborted.");
                }
            }

            return Result.Ok();
        }

        // Poll for evaluation status until cancelled or the eval thread indicates an exception or completion
        // Give a generous 10 second delay for function evaluation before aborting.
        private static EvaluationStatus MonitorEvaluationStatus(CancellationToken cancellationToken, WaitHandle stopEvent)
        {
            // The method waits in 500 ms slices and checks the elapsed time before each one. A
            // timeout can therefore return after slightly more than 10 seconds, about 20 slices.
            // Cancellation is checked only after a slice times out, so a stop signalled in the
            // same slice wins over cancellation.
            const int evaluationTimeoutSeconds = 10;
            var timeout = TimeSpan.FromSeconds(evaluationTimeoutSeconds);
            var evaluationTimer = new Stopwatch();

            evaluationTimer.Start();
            while (evaluationTimer.Elapsed < timeout)
            {
                if (stopEvent.WaitOne(TimeSpan.FromMilliseconds(500)))
                {
                    return EvaluationStatus.Complete;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return EvaluationStatus.Cancelled;
                }
            }

            return EvaluationStatus.TimedOut;
        }

        private static CorFunction FindConstructor(MDbgProcess process, CorType corType, Type type, Type[] argumentTypes)
        {
            // An exact in-order match on parameter full names is tried first. Failing that, the
            // first constructor with the same parameter count is taken. For example, arguments
            // (Int32, String) select a ctor(Int64, String) when no ctor(Int32, String) exists.
            var constructorInfo = type.GetConstructors().FirstOrDefault(x => x.GetParameters().Select(p => p.ParameterType.FullName).SequenceEqual(argumentTypes.Select(a => a.FullName)))
                ?? type.GetConstructors().FirstOrDefault(x => x.GetParameters().Length == argumentTypes.Length);
            if (constructorInfo == null)
            {
                return null;
            }

            // The constructor's metadata token is resolved in the module that owns corType's
            // class, yielding the debugger-side function.
            var module = process.Modules.Lookup(MDbgValue.GetTypeClass(process, corType).Module);
            return module.GetFunction(constructorInfo.MetadataToken).CorFunction;
        }

        // Determines if a given CorValue is a type reference or object reference and dereferences the pointer accordingly.
        private static CorValue Dereference(CorValue value)
        {
            // Chains of references are followed until a non-reference value is reached. A null
            // reference anywhere in the chain returns null.
            for (; ; )
            {
                var referenceValue = value.CastToReferenceValue();
                if (referenceValue == null)
                {
                    break;
                }

                if (referenceValue.IsNull)
                {
                    return null;
                }

                CorValue referencedValue = null;
                try
                {
                    referencedValue = referenceValue.Dereference();
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    // Only this one HRESULT is swallowed, leaving referencedValue null; every
                    // other COM error propagates.
                    if (e.ErrorCode != unchecked((int)0x80131c4a))
                    {
                        throw;
                    }
                }

                // When dereferencing yields nothing, the current reference itself is returned, so
                // TryGetPrimitiveObjectValue's string-type check then fails on it.
                if (referencedValue == null)
                {
                    break;
                }

                value = referencedValue;
            }

            return value;
        }
    }
}
