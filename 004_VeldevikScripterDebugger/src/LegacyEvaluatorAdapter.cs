/*
 * Evaluates expressions for a stopped debuggee by running them on the debugger thread through the
 * command dispatcher, turning the evaluation service's results into result items. The
 * single-expression and current-exception methods wrap the batch method with one request each.
 * When the debugger is not stopped, each request gets a state-specific error item without a
 * dispatch. A failure in one request becomes an error item for that request, while cancellation or
 * a state change found on the debugger thread fails the whole batch.
 */
using Veldevik.Scripter.Debugger.ExpressionEvaluation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Veldevik.Scripter.Debugger
{
    internal class LegacyEvaluatorAdapter
    {
        private readonly IScriptDebugger debugger;
        private readonly IDebuggerCommandDispatcher dispatcher;
        private readonly ExpressionEvaluationService expressionEvaluationService;

        public LegacyEvaluatorAdapter(
            IScriptDebugger debugger,
            IDebuggerCommandDispatcher dispatcher,
            ExpressionEvaluationService expressionEvaluationService)
        {
            this.debugger = debugger;
            this.dispatcher = dispatcher;
            this.expressionEvaluationService = expressionEvaluationService;
        }

        /// <summary>
        /// Evaluates the expression "$exception" with ExpandValues set, so the result also carries
        /// its child items.
        /// </summary>
        public async Task<ExpressionEvaluationResult> EvaluateCurrentExceptionAsync(CancellationToken cancellationToken = default)
        {
            var result = await EvaluateExpressionAsync(
                new ExpressionEvaluationRequest("$exception") { ExpandValues = true }, cancellationToken);
            return result;
        }

        public async Task<ExpressionEvaluationResult> EvaluateExpressionAsync(
            ExpressionEvaluationRequest request, CancellationToken cancellationToken = default)
        {
            var results = await EvaluateExpressionsAsync(new[] { request }, cancellationToken);
            // Single holds because one request yields exactly one result or the whole call throws.
            return results.Single();
        }

        public async Task<IEnumerable<ExpressionEvaluationResult>> EvaluateExpressionsAsync(
            IEnumerable<ExpressionEvaluationRequest> requests, CancellationToken cancellationToken = default)
        {
            // Fast check on the calling thread. ToArray forces the lazy iterator, so the
            // state-dependent message is computed here, and a state with no message throws here.
            if (debugger.State != DebuggerState.Stopped) {
                return GetInvalidStateEvaluationResult(requests).ToArray();
            }

            var results = new List<ExpressionEvaluationResult>();
            Exception? exception = null;

            // The results list and the exception variable are filled inside the dispatched action
            // and read only after the await returns.
            await dispatcher.ExecuteCommandInDebuggerThread(() => {
                try
                {
                    // Checked again on the debugger thread because the state may have changed
                    // since the first check; the outer catch stores this exception for the caller.
                    if (debugger.State != DebuggerState.Stopped)
                    {
                        throw new Exception("Cannot evaluate expression when debuggee is running.");
                    }

                    foreach (var request in requests)
                    {
                        ExpressionEvaluationResult res;
                        try
                        {
                            var result = expressionEvaluationService.EvaluateExpression(request.Expression, cancellationToken);
                            res = new ExpressionEvaluationResult
                            {
                                Expression = request.Expression,
                                Result = MakeResultItem(result)
                            };
                            // Child items are evaluated only on request, with pointers
                            // auto-expanded.
                            if (request.ExpandValues)
                            {
                                var children = expressionEvaluationService.EvaluateChildren(request.Expression, EvaluationOptions.AutoExpandPointers, cancellationToken);
                                res.Children = children.Select(MakeResultItem).ToArray();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation escapes the per-request handler and reaches the outer
                            // catch, so the partial results are discarded and the whole call
                            // fails.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure becomes an error item for this request only, and
                            // the loop continues with the next request.
                            res = new ExpressionEvaluationResult
                            {
                                Expression = request.Expression,
                                Result = new ExpressionEvaluationResultItem
                                {
                                    Expression = request.Expression,
                                    ErrorMessage = ex.Message
                                }
                            };
                        }
                        results.Add(res);
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            });

            if (exception != null) {
                throw exception;
            }

            return results;
        }

        private string GetInvalidStateEvaluationErrorMessage()
        {
            // NotLaunched and Starting map to the not-started message and Running to the
            // while-running message; any other state reaches the bare Exception below.
            switch (debugger.State)
            {
                case DebuggerState.NotLaunched:
                case DebuggerState.Starting:
                    return ErrorMessages.UnableToEvaluteExpressionWhenNotStarted;
                case DebuggerState.Running:
                    return ErrorMessages.UnableToEvaluteExpressionWhileRunning;
            }

            throw new Exception();
        }

        /// <summary>
        /// This is a lazy iterator: nothing runs, not even the message lookup, until the sequence
        /// is enumerated. Each request then gets one error result with the same message.
        /// </summary>
        private IEnumerable<ExpressionEvaluationResult> GetInvalidStateEvaluationResult(IEnumerable<ExpressionEvaluationRequest> requests)
        {
            var errorMessage = GetInvalidStateEvaluationErrorMessage();

            foreach (var r in requests)
            {
                yield return new ExpressionEvaluationResult
                {
                    Expression = r.Expression,
                    Result = new ExpressionEvaluationResultItem
                    {
                        Expression = r.Expression,
                        ErrorMessage = errorMessage
                    }
                };
            }
        }

        /// <summary>
        /// A value result carries its display string, full type name and whether it can expand. An
        /// error result carries only its message and name. Any other result type throws.
        /// </summary>
        private ExpressionEvaluationResultItem MakeResultItem(EvaluationResult result)
        {
            if (result is ValueEvaluationResult valRes)
            {
                return new ExpressionEvaluationResultItem
                {
                    Value = valRes.ValueString,
                    Type = valRes.Metadata.TypeFullName,
                    Expression = valRes.Name,
                    CanExpand = valRes.HasChildren
                };
            }

            if (result is ErrorEvaluationResult errRes)
            {
                return new ExpressionEvaluationResultItem
                {
                    ErrorMessage = errRes.ErrorMessage,
                    Expression = errRes.Name
                };
            }

            throw new Exception();
        }
    }
}
