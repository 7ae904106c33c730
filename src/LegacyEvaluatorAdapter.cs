/*
 * Evaluates debugger expressions in batches and maps the evaluation service's results into request
 * and result objects. The single-request and current-exception helpers both go through the batch
 * method. When the debugger is not paused, that method answers with an error result for each
 * request; otherwise it runs every evaluation as one command on the debugger thread. A failure in
 * one expression becomes an error item while the batch continues, but cancellation or a non-paused
 * state on the debugger thread aborts the batch and is rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Veldevik.Scripter.Debugger.ExpressionEvaluation;

namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Provides backward compatibility with the <see cref="ClrDebugger"/> class's expression evaluation
    /// implementation.
    /// </summary>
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

        public async Task<ExpressionEvaluationResult> EvaluateCurrentExceptionAsync(
            CancellationToken cancellationToken = default)
        {
            // The expression is passed through like any other; ExpandValues also requests its
            // children.
            return await EvaluateExpressionAsync(
                new ExpressionEvaluationRequest("$exception")
                {
                    ExpandValues = true
                },
                cancellationToken);
        }

        public async Task<ExpressionEvaluationResult> EvaluateExpressionAsync(
            ExpressionEvaluationRequest request,
            CancellationToken cancellationToken = default)
        {
            var results = await EvaluateExpressionsAsync(new[] { request }, cancellationToken);

            // Single holds because one request is sent and each path adds exactly one result per
            // request.
            return results.Single();
        }

        public async Task<IEnumerable<ExpressionEvaluationResult>> EvaluateExpressionsAsync(
            IEnumerable<ExpressionEvaluationRequest> requests,
            CancellationToken cancellationToken = default)
        {
            if (debugger.State != DebuggerState.Paused)
            {
                // ToArray runs the lazy iterator now, so the message is picked from the current
                // state rather than when the caller enumerates.
                return GetInvalidStateEvaluationResult(requests).ToArray();
            }

            var results = new List<ExpressionEvaluationResult>();

            // Anything thrown inside the dispatched command is captured here and rethrown after
            // the await.
            Exception exception = null;

            await dispatcher.ExecuteCommandInDebuggerThread(() =>
            {
                try
                {
                    // Checked again on the debugger thread where evaluation runs; failing here
                    // aborts the whole batch with an exception instead of per-request error
                    // results.
                    if (debugger.State != DebuggerState.Paused)
                    {
                        throw new Exception(
                            "Cannot evaluate expression when debuggee is running.");
                    }

                    foreach (var request in requests)
                    {
                        ExpressionEvaluationResult result;

                        try
                        {
                            var value = expressionEvaluationService.EvaluateExpression(
                                request.Expression,
                                cancellationToken);

                            result = new ExpressionEvaluationResult()
                            {
                                Expression = request.Expression,
                                Result = MakeResultItem(value)
                            };

                            if (request.ExpandValues)
                            {
                                // Children are fetched in the legacy all-members mode and
                                // converted with the same mapping as the top-level value.
                                var children = expressionEvaluationService.EvaluateChildren(
                                    request.Expression,
                                    EvaluationOptions.LegacyAllMembersMode,
                                    cancellationToken);

                                result.Children = children.Select(MakeResultItem).ToArray();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation bypasses the per-request catch, reaches the outer catch
                            // and is rethrown after dispatch, ending the whole batch.
                            throw;
                        }
                        catch (Exception exp)
                        {
                            // Any other failure becomes an error item for this request only, and
                            // later requests still run.
                            result = new ExpressionEvaluationResult()
                            {
                                Expression = request.Expression,
                                Result = new ExpressionEvaluationResultItem()
                                {
                                    Expression = request.Expression,
                                    ErrorMessage = exp.Message
                                },
                            };
                        }

                        results.Add(result);
                    }
                }
                catch (Exception exp)
                {
                    exception = exp;
                }
            });

            if (exception != null)
            {
                throw exception;
            }

            return results;
        }

        private string GetInvalidStateEvaluationErrorMessage()
        {
            // Reached only after the state was seen as not paused; NotStarted and Starting share
            // one message, Started uses the running message, and any other state throws.
            switch (debugger.State)
            {
                case DebuggerState.NotStarted:
                case DebuggerState.Starting:
                    return ErrorMessages.UnableToEvaluteExpressionWhenNotStarted;

                case DebuggerState.Started:
                    return ErrorMessages.UnableToEvaluteExpressionWhileRunning;
            }

            throw new Exception();
        }

        private IEnumerable<ExpressionEvaluationResult> GetInvalidStateEvaluationResult(
            IEnumerable<ExpressionEvaluationRequest> requests)
        {
            string message = GetInvalidStateEvaluationErrorMessage();

            foreach (var request in requests)
            {
                yield return new ExpressionEvaluationResult()
                {
                    Expression = request.Expression,
                    Result = new ExpressionEvaluationResultItem()
                    {
                        Expression = request.Expression,
                        ErrorMessage = message
                    },
                };
            }
        }

        private ExpressionEvaluationResultItem MakeResultItem(
            EvaluationResult result)
        {
            // Value results carry display string, type name and expandability; error results carry
            // only the message and name; any other result type throws.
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

            if (result is ErrorEvaluationResult errorResult)
            {
                return new ExpressionEvaluationResultItem()
                {
                    ErrorMessage = errorResult.ErrorMessage,
                    Expression = errorResult.Name,
                };
            }

            throw new Exception();
        }
    }
}
