using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// Evaluates and assigns debuggee expressions on the debugger thread. Each operation requires
    /// the debugger to be in the Break state; otherwise it returns an error result instead of
    /// running.
    /// </summary>
    internal class ExpressionEvaluator : IExpressionEvaluator
    {
        private readonly IScriptDebugger debugger;
        private readonly IDebuggerCommandDispatcher dispatcher;
        /// <summary>
        /// This factory is called inside each dispatched command, so a service is fetched per
        /// evaluation instead of being held by this class.
        /// </summary>
        private readonly Func<ExpressionEvaluationService> expressionEvaluationService;

        public ExpressionEvaluator(IScriptDebugger debugger, IDebuggerCommandDispatcher dispatcher, Func<ExpressionEvaluationService> expressionEvaluationService)
        {
            this.debugger = debugger;
            this.dispatcher = dispatcher;
            this.expressionEvaluationService = expressionEvaluationService;
        }

        public Task<EvaluationResult> EvaluateCurrentExceptionAsync(CancellationToken cancellationToken = default)
        {
            // $exception goes through the ordinary evaluation path, so it gets the same
            // break-state check and error wrapping as any other expression.
            return this.EvaluateExpressionAsync("$exception", cancellationToken);
        }

        /// <summary>
        /// Tries to set the value of a given object in the left side expression to the value of the right side expression
        /// </summary>
        /// <param name="leftSideExpression">The left side expression that will have its value overwritten.</param>
        /// <param name="rightSideExpression">The right side expression that denotes the value to write over the left side expression.</param>
        /// <param name="cancellationToken">The cancellation token being used to cancel the expression evaluation if it's taking too long.</param>
        /// <returns>An <see cref="EvaluationResult"/> representing the current value of the left side expression.</returns>
        public async Task<EvaluationResult> SetExpressionValueAsync(string leftSideExpression, string rightSideExpression, CancellationToken cancellationToken = default)
        {
            EvaluationResult result = null;

            try
            {
                await dispatcher.ExecuteCommandInDebuggerThreadAndMarshalException(() =>
                {
                    // The state is checked on the debugger thread, just before evaluating. A check
                    // made on the calling thread could already be stale when the command runs.
                    if (this.debugger.State != DebuggerState.Break)
                    {
                        throw new Exception("Cannot set expression value when debuggee is running.");
                    }

                    result = this.expressionEvaluationService().SetExpressionValue(leftSideExpression, rightSideExpression, cancellationToken);
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers can tell it apart. Any other failure,
                // including the not-in-break exception, becomes an ErrorEvaluationResult carrying
                // the message.
                throw;
            }
            catch (Exception e)
            {
                // The error result is keyed by the left side, because a successful result also
                // describes the left side's value.
                return new ErrorEvaluationResult(leftSideExpression, null, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Tries to evaluate an expression in the current context
        /// </summary>
        /// <param name="expression">The expression to evaluate.</param>
        /// <param name="cancellationToken">The cancellation token being used to cancel the expression evaluation if it's taking too long.</param>
        /// <returns>An <see cref="EvaluationResult"/> representing the value of <paramref name="expression"/> in the current context.</returns>
        public async Task<EvaluationResult> EvaluateExpressionAsync(string expression, CancellationToken cancellationToken = default)
        {
            EvaluationResult result = null;

            try
            {
                await dispatcher.ExecuteCommandInDebuggerThreadAndMarshalException(() =>
                {
                    if (this.debugger.State != DebuggerState.Break)
                    {
                        throw new Exception("Cannot evaluate expression when debuggee is running.");
                    }

                    result = this.expressionEvaluationService().EvaluateExpression(expression, cancellationToken);
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                return new ErrorEvaluationResult(expression, null, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Tries to evaluate an expression in the current context
        /// </summary>
        /// <param name="expression">The expression to evaluate.</param>
        /// <param name="cancellationToken">The cancellation token being used to cancel the expression evaluation if it's taking too long.</param>
        /// <returns>An enumerable <see cref="EvaluationResult"/> representing the evaluated children of <paramref name="expression"/> in the current context.</returns>
        public async Task<IEnumerable<EvaluationResult>> EvaluateChildrenAsync(string expression, CancellationToken cancellationToken = default)
        {
            IEnumerable<EvaluationResult> result = null;

            try
            {
                await dispatcher.ExecuteCommandInDebuggerThreadAndMarshalException(() =>
                {
                    if (this.debugger.State != DebuggerState.Break)
                    {
                        throw new Exception("Cannot evaluate expression when debuggee is running.");
                    }

                    result = this.expressionEvaluationService().EvaluateChildren(expression, EvaluationOptions.None, cancellationToken);
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                // On failure the caller gets a one-element sequence holding the error, not null or
                // an empty sequence.
                return new[] { new ErrorEvaluationResult(expression, null, e.Message) };
            }

            return result;
        }

        /// <summary>
        /// Gets the code completion service for this debugger.
        /// </summary>
        /// <param name="position">The <see cref="ExecutionPosition" /> at which to evaluate the completions.</param>
        /// <param name="keyConfiguration">The configuration for the keys used for auto completion.</param>
        /// <returns>The code <see cref="ICodeCompletionService" /> for this debugger.</returns>
        public virtual ICodeCompletionService GetCodeCompletionService(
            ExecutionPosition position,
            KeyConfiguration keyConfiguration)
        {
            // Without a script run there is no language to configure completion for, so callers
            // must handle a null service.
            if (this.debugger.ScriptRun == null)
                return null;

            bool isVisualBasic = this.debugger.ScriptRun.ScriptLanguage == ScriptLanguage.VisualBasic ||
                                 this.debugger.ScriptRun.ScriptLanguage == ScriptLanguage.VisualStudioForApplicationsVisualBasic;

            // A caller-supplied configuration is used unchanged. Only when none is given are
            // defaults picked: both Visual Basic languages get their own completion keys and no
            // case-sensitive preference.
            if (keyConfiguration == null) 
            {
                keyConfiguration = new KeyConfiguration();
                keyConfiguration.CompletionKeys = isVisualBasic ? 
                        KeyConfiguration.VisualBasicCompletionKeys : KeyConfiguration.DefaultCompletionKeys;
                keyConfiguration.PrioritizeCaseSensitiveMatch = !isVisualBasic;
            }

            return new CodeCompletionService(debugger?.ScriptRun, position, keyConfiguration);
        }
    }
}
