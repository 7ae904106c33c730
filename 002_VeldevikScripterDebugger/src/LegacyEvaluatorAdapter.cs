/*
 * Exposes the expression evaluation service as batched request and result objects. Each public
 * method funnels into EvaluateExpressionsAsync, which evaluates only while the debugger waits for
 * a user command and otherwise answers every request with an error that depends on the state.
 * Evaluation runs on the debugger thread through the command dispatcher. A failure in one
 * expression becomes an error item in that expression's result. Cancellation, or a state change
 * found on the debugger thread, ends the whole batch, and the exception is rethrown to the caller
 * once the dispatched work returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Veldevik.Scripter.Debugger.ExpressionEvaluation;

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

        public async Task<ExpressionEvaluationResult> EvaluateCurrentExceptionAsync(CancellationToken cancellationToken = default)
        {
            // Evaluated with ExpandValues set, so the children of $exception come back in the same
            // result.
            return await this.EvaluateExpressionAsync(
                new ExpressionEvaluationRequest("$exception") { ExpandValues = true },
                cancellationToken);
        }

        public async Task<ExpressionEvaluationResult> EvaluateExpressionAsync(
            ExpressionEvaluationRequest request,
            CancellationToken cancellationToken = default)
        {
            var results = await this.EvaluateExpressionsAsync(
                new[] { request },
                cancellationToken);

            // Single succeeds because each path yields exactly one result per request, or else
            // throws before returning.
            return results.Single();
        }

        public async Task<IEnumerable<ExpressionEvaluationResult>> EvaluateExpressionsAsync(
            IEnumerable<ExpressionEvaluationRequest> requests,
            CancellationToken cancellationToken = default)
        {
            // Quick check before dispatching, which answers with error results without using the
            // debugger thread. ToArray runs the lazy iterator now, while the state is still the
            // one just tested.
            if (this.debugger.State != DebuggerState.WaitingUserCommand)
            {
                return this.GetInvalidStateEvaluationResult(requests).ToArray();
            }

            var results = new List<ExpressionEvaluationResult>();
            Exception exception = null;

            await this.dispatcher.ExecuteCommandInDebuggerThread(() =>
            {
                try
                {
                    // Checked again on the debugger thread, because the state can change between
                    // the first check and the moment the dispatcher runs this action.
                    if (this.debugger.State != DebuggerState.WaitingUserCommand)
                    {
                        throw new Exception("Cannot evaluate expression when debuggee is running.");
                    }

                    foreach (var request in requests)
                    {
                        ExpressionEvaluationResult resultItem;
                        try
                        {
                            var evalResult = this.expressionEvaluationService.EvaluateExpression(request.Expression, cancellationToken);
                            resultItem = new ExpressionEvaluationResult
                            {
                                Expression = request.Expression,
                                Result = this.MakeResultItem(evalResult)
                            };

                            if (request.ExpandValues)
                            {
                                var children = this.expressionEvaluationService
                                    .EvaluateChildren(
                                        request.Expression,
                                        EvaluationOptions.Immediate,
                                        cancellationToken)
                                    .Select(this.MakeResultItem);
                                // ToArray makes the lazy Select evaluate the children here on the
                                // debugger thread, not later when the caller enumerates them.
                                resultItem.Children = children.ToArray();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation does not become an error item; it escapes to the outer
                            // catch and ends the whole batch.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            resultItem = new ExpressionEvaluationResult
                            {
                                Expression = request.Expression,
                                Result = new ExpressionEvaluationResultItem
                                {
                                    Expression = request.Expression,
                                    ErrorMessage = ex.Message
                                }
                            };
                        }

                        results.Add(resultItem);
                    }
                }
                catch (Exception ex)
                {
                    // Captured here instead of escaping the dispatched action, then rethrown on
                    // the caller's side after the await.
                    exception = ex;
                }
            });

            if (exception != null)
            {
                throw exception;
            }

            return results;
        }

        /// <summary>
        /// Maps NotStarted and Starting to one message and Running to another. Any other state
        /// throws, WaitingUserCommand included, so this is only meaningful after the state check
        /// has failed.
        /// </summary>
        private string GetInvalidStateEvaluationErrorMessage()
        {
            switch (this.debugger.State)
            {
                case DebuggerState.NotStarted:
                case DebuggerState.Starting:
                    return ErrorMessages.UnableToEvaluteExpressionWhenNotStarted;
                case DebuggerState.Running:
                    return ErrorMessages.UnableToEvaluteExpressionWhileRunning;
                default:
                    throw new Exception();
            }
        }

        private IEnumerable<ExpressionEvaluationResult> GetInvalidStateEvaluationResult(IEnumerable<ExpressionEvaluationRequest> requests)
        {
            // As an iterator body this runs only when enumerated, and the message lookup still
            // runs when the request list is empty.
            var errorMessage = this.GetInvalidStateEvaluationErrorMessage();
            foreach (var request in requests)
            {
                yield return new ExpressionEvaluationResult
                {
                    Expression = request.Expression,
                    Result = new ExpressionEvaluationResultItem
                    {
                        Expression = request.Expression,
                        ErrorMessage = errorMessage
                    }
                };
            }
        }

        /// <summary>
        /// A value result carries its type name and whether it can expand; an error result carries
        /// only its message and name. Any other EvaluationResult subtype throws.
        /// </summary>
        private ExpressionEvaluationResultItem MakeResultItem(EvaluationResult result)
        {
            if (result is ValueEvaluationResult valueEvaluationResult)
            {
                return new ExpressionEvaluationResultItem
                {
                    Value = valueEvaluationResult.ValueString,
                    Type = valueEvaluationResult.Metadata.TypeFullName,
                    Expression = valueEvaluationResult.Name,
                    CanExpand = valueEvaluationResult.HasChildren
                };
            }

            if (result is ErrorEvaluationResult errorEvaluationResult)
            {
                return new ExpressionEvaluationResultItem
                {
                    ErrorMessage = errorEvaluationResult.ErrorMessage,
                    Expression = errorEvaluationResult.Name
                };
            }

            throw new Exception();
        }
    }
}
