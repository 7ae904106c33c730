using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    /// <summary>
    /// Represents service which provides capabilities for preforming expression
    /// evaluation over an injected agent (<see cref="InjectedAgent"/>).
    /// </summary>
    internal abstract class EvaluationInjectionService
    {
        private readonly MDbgProcess process;
        private readonly IMemberAccessExpressionBuilder memberAccessExpressionBuilder;
        private InjectedAgentClientProxy clientProxy;

        public EvaluationInjectionService(MDbgProcess process, IMemberAccessExpressionBuilder memberAccessExpressionBuilder)
        {
            this.process = process;
            this.memberAccessExpressionBuilder = memberAccessExpressionBuilder;
        }

        /// <summary>
        /// Created on first use, then reused for every later call on this service.
        /// </summary>
        private InjectedAgentClientProxy ClientProxy => clientProxy ?? (clientProxy = CreateClientProxy(process));

        /// <summary>
        /// Subclasses pick the language-specific agent proxy.
        /// </summary>
        protected abstract InjectedAgentClientProxy CreateClientProxy(MDbgProcess process);

        /// <summary>
        /// Evaluates runtime object members.
        /// </summary>
        /// <param name="expression">An expression to evaluate.</param>
        /// <param name="parentValue">An object on which members will be evaluated.</param>
        /// <param name="allowedAttributes">A value which defines which members are allowed to show.</param>
        /// <param name="cancellationToken">An instance of <see cref="CancellationToken"/> which allows terminate
        /// evaluation in the middle of process.</param>
        /// <returns>Evaluation results for members</returns>
        /// <remarks>It is impossible to pass context object (debugged thread object) remotely. Since agent was injected
        /// into debbuged process, it already has a look at the debugged thread, so accepting a context as an argument is not needed.</remarks>
        public IEnumerable<EvaluationResult> EvaluateMembers(
            string expression,
            MDbgValue parentValue,
            CorValue? culture,
            EvaluatedMemberAttributes allowedAttributes,
            CancellationToken cancellationToken)
        {
            var result = ClientProxy.EvaluateMembers(
                parentValue,
                culture,
                allowedAttributes,
                cancellationToken);

            // The agent reports a failed request as ErrorMessage rather than throwing across the
            // process. The message is rethrown here.
            if (result.ErrorMessage != null)
                throw new Exception(result.ErrorMessage);

            // ToArray enumerates the lazy results before returning, so the child expressions are
            // built during this call.
            return GetEvaluationResults(
                expression,
                result,
                item => memberAccessExpressionBuilder.MakeMemberAccessExpression(
                    expression,
                    item.Name)).ToArray();
        }

        /// <summary>
        /// Tries to evaluate type member.
        /// </summary>
        /// <param name="type">An object which is expected to be a <see cref="Type">type object</see>.</param>
        /// <param name="memberName">An object which is expected to be a member name.</param>
        /// <returns>If member exists, returns the evaluation result, otherwise returns <c>null</c>.</returns>
        public CorValue? TryEvaluateTypeMember(CorValue type, CorValue memberName)
        {
            // Returns null when the member does not exist.
            return ClientProxy.TryEvaluateTypeMember(
                    type,
                    memberName);
        }

        /// <summary>
        /// Tries to evaluate symbolic expression to type object.
        /// </summary>
        /// <param name="expression">An object representing expression to evaluate.</param>
        /// <param name="prefixes">An object representing additional namespace prefixes,
        /// could be <c>null</c>.</param>
        /// <returns>Return evaluation result, could be <c>null</c></returns>
        public CorValue? TryEvaluateType(CorValue expression, CorValue prefixes)
        {
            // Prefixes may be null.
            return ClientProxy.TryEvaluateType(expression, prefixes);
        }

        /// <summary>
        /// Tries to invoke static <see cref="Type"/> method.
        /// </summary>
        /// <param name="type">An object which is expected to be a <see cref="Type">type object</see>.</param>
        /// <param name="methodName">An object which is expected to be a method name.</param>
        /// <param name="arguments">Method invocation argument objects.</param>
        /// <returns>If method exists, evaluation result, otherwise <c>null</c>.</returns>
        public CorValue? TryInvokeTypeMethod(CorValue type, CorValue methodName, CorValue[] arguments)
        {
            // Returns null when the method does not exist.
            return ClientProxy.TryInvokeTypeMethod(
                type,
                methodName,
                arguments);
        }

        /// <summary>
        /// Evaluates array elements.
        /// </summary>
        /// <param name="expression">An expression to evaluate.</param>
        /// <param name="parentValue">An object of array type on which elements will be evaluated.</param>
        /// <param name="culture">An object of type <see cref="string"/> representing a current language string representation.</param>
        /// <param name="cancellationToken">An instance of <see cref="CancellationToken"/> which allows terminate
        /// evaluation in the middle of process.</param>
        /// <returns>Evaluation results for array elements.</returns>
        public IEnumerable<EvaluationResult> EvaluateArrayElements(
            string expression,
            MDbgValue parentValue,
            CorValue? culture,
            CancellationToken cancellationToken)
        {
            var result = ClientProxy.EvaluateArrayElements(
                parentValue,
                culture,
                cancellationToken);

            if (result.ErrorMessage != null)
                throw new Exception(result.ErrorMessage);

            return GetEvaluationResults(
                expression,
                result,
                item => memberAccessExpressionBuilder.MakeArrayElementAccessExpression(
                    expression,
                    item.IndicesInArray)).ToArray();
        }

        /// <summary>
        /// A failure on a single item becomes an ErrorEvaluationResult, so the other items are
        /// still returned.
        /// </summary>
        private IEnumerable<EvaluationResult> GetEvaluationResults(
            string parentExpression,
            InjectedAgentDto.ResultData result,
            Func<InjectedAgentDto.ResultItemData, string> childExpressionBuilder)
        {
            foreach (var item in result.Items)
            {
                var name = item.Name;
                // Built before the error check, so error rows also carry an expression.
                var childExpression = childExpressionBuilder(item);

                if (item.ErrorMessage != null)
                {
                    yield return new ErrorEvaluationResult(
                        childExpression,
                        name,
                        item.ErrorMessage);
                    continue;
                }

                yield return new ValueEvaluationResult(
                    childExpression,
                    name,
                    new EvaluatedMemberMetadata(
                        item.TypeFullName,
                        item.MemberKind,
                        item.MemberVisibility,
                        item.IsStatic),
                    item.ValueString,
                    item.HasChildren);
            }
        }
    }
}
