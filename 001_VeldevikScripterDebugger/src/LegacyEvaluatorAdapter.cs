/*
 * Answers expression-evaluation requests through ExpressionEvaluationService and returns the
 * results in the ExpressionEvaluationResult shape. Every public method leads into
 * EvaluateExpressionsAsync. That method evaluates only while the debugger is stepping, runs the
 * evaluations on the debugger thread through the dispatcher, and turns each service result into a
 * result item. A failing request becomes an item carrying the error message, while cancellation or
 * a state change ends the whole batch with an exception that is rethrown after the dispatcher
 * call.
 */
using Veldevik.Scripter.Debugger.ExpressionEvaluation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Uses the new implementation of a debugger expression's evaluator and provides a 
    /// an implementation of the legacy API. We are trying to remove legacy APIs but
    /// still maintain the functionality of evaluator until it is completely replaced.
    /// </summary>
    class LegacyEvaluatorAdapter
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
        /// Evaluate the current exception.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token for operation.</param>
        public async Task<ExpressionEvaluationResult> EvaluateCurrentExceptionAsync(CancellationToken cancellationToken = default)
        {
            // Expands values, so the result holds the current exception and also its members as
            // children.
            var result = await EvaluateExpressionAsync(
                new ExpressionEvaluationRequest("$exception") { ExpandValues = true }, cancellationToken);
            return result;
        }

        /// <summary>
        /// Evaluates an expression.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        public async Task<ExpressionEvaluationResult> EvaluateExpressionAsync(
            ExpressionEvaluationRequest request, 
            CancellationToken cancellationToken = default)
        {
            var results = await EvaluateExpressionsAsync(new[] { request }, cancellationToken);
            // Single holds because the batch path yields exactly one result per request, or else
            // throws.
            return results.Single();
        }

        /// <summary>
        /// Evaluates multiple expessions.
        /// </summary>
        /// <param name="requests"></param>
        /// <param name="cancellationToken"></param>
        public async Task<IEnumerable<ExpressionEvaluationResult>> EvaluateExpressionsAsync(
            IEnumerable<ExpressionEvaluationRequest> requests, 
            CancellationToken cancellationToken = default)
        {

            // This check runs before switching threads. In any other state, every request gets an
            // error item and nothing is dispatched.
            if (debugger.State != DebuggerState.Stepping)
            {
                // ToArray forces the lazy iterator now, so an unmapped state throws here rather
                // than later when the caller enumerates.
                return GetInvalidStateEvaluationResult(requests).ToArray();
            }

            var results = new List<ExpressionEvaluationResult>();
            // Exceptions inside the dispatched delegate are caught and stored here, then rethrown
            // after the await. The caller therefore sees them whatever the dispatcher does with
            // exceptions.
            Exception evaluationException = null;

            await dispatcher.ExecuteCommandInDebuggerThread(() =>
            {
                try
                {
                    // The state is checked again on the debugger thread because it may have left
                    // Stepping since the first check. Here a bad state fails the whole batch
                    // instead of giving per-request error items.
                    if (debugger.State != DebuggerState.Stepping)
                    {
                        throw new Exception("Cannot evaluate expression when debuggee is running.");
                    }

                    foreach (var request in requests)
                    {
                        ExpressionEvaluationResult result;

                        try
                        {
                            // For example, request "x" with ExpandValues set: Result comes from
                            // evaluating x, and Children holds one item per member of x in legacy
                            // all-members mode.
                            var eresult = expressionEvaluationService.EvaluateExpression(request.Expression, cancellationToken);
                            result = new ExpressionEvaluationResult()
                            {
                                Expression = request.Expression,
                                Result = MakeResultItem(eresult)
                            };
                            if (request.ExpandValues)
                            {
                                var children = expressionEvaluationService.EvaluateChildren(
                                    request.Expression, EvaluationOptions.LegacyAllMembersMode, cancellationToken);
                                result.Children = children.Select(item => MakeResultItem(item)).ToArray();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown, stored by the outer handler, and thrown to
                            // the caller after the await. It therefore ends the batch instead of
                            // becoming an error item like other failures.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            result = new ExpressionEvaluationResult()
                            {
                                Expression = request.Expression,
                                Result = new ExpressionEvaluationResultItem()
                                {
                                    Expression = request.Expression,
                                    ErrorMessage = ex.Message
                                }
                            };
                        }

                        // Results follow the order of the requests. If the outer handler catches
                        // an exception, the partial list is discarded.
                        results.Add(result);
                    }
                }
                catch (Exception ex)
                {
                    evaluationException = ex;
                }
            });

            if (evaluationException != null)
            {
                throw evaluationException;
            }

            return results;
        }

        /// <summary>
        /// Only Stopped, NotWorking and Running map to a message; any other state, Stepping
        /// included, throws.
        /// </summary>
        private string GetInvalidStateEvaluationErrorMessage()
        {
            switch (debugger.State)
            {
                case DebuggerState.Stopped:
                case DebuggerState.NotWorking:
                    return ErrorMessages.UnableToEvaluteExpressionWhenNotStarted;

                case DebuggerState.Running:
                    return ErrorMessages.UnableToEvaluteExpressionWhileRunning;
            }

            throw new Exception();
        }

        private IEnumerable<ExpressionEvaluationResult> GetInvalidStateEvaluationResult(
            IEnumerable<ExpressionEvaluationRequest> requests)
        {
            // This runs on the first MoveNext, before the loop, so even an empty request list
            // throws for an unmapped state.
            var errorMessage = GetInvalidStateEvaluationErrorMessage();

            foreach (var request in requests)
            {
                yield return new ExpressionEvaluationResult()
                {
                    Expression = request.Expression,
                    Result = new ExpressionEvaluationResultItem()
                    {
                        Expression = request.Expression,
                        ErrorMessage = errorMessage
                    }
                };
            }
        }

        /// <summary>
        /// Only the two result kinds below are handled. Any other EvaluationResult throws, and the
        /// per-request handler in EvaluateExpressionsAsync turns that into an error item.
        /// </summary>
        private ExpressionEvaluationResultItem MakeResultItem(EvaluationResult result)
        {
            if (result is ValueEvaluationResult valueResult)
            {
                return new ExpressionEvaluationResultItem()
                {
                    Value = valueResult.ValueString,
                    Type = valueResult.Metadata.TypeFullName,
                    Expression = valueResult.Name,
                    CanExpand = valueResult.HasChildren
                };
            }
            else if (result is ErrorEvaluationResult errorResult)
            {
                return new ExpressionEvaluationResultItem()
                {
                    ErrorMessage = errorResult.ErrorMessage,
                    Expression = errorResult.Name
                };
            }

            throw new Exception();
        }
    }
}
