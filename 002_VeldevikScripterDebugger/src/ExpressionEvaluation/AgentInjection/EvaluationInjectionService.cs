/*
 * Exposes agent-backed evaluation to the rest of the debugger: every call goes to an
 * InjectedAgentClientProxy, which runs code inside the debuggee and returns either CorValues or a
 * deserialized result list. For member and array listings, an error on the whole result becomes an
 * exception. Otherwise each item becomes a value or error result, and its expression is built from
 * the parent expression. The proxy is created on first use through the abstract CreateClientProxy,
 * then reused for every later call.
 */
using EasyPipes;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.MdbgEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal abstract class EvaluationInjectionService
    {
        private readonly MDbgProcess process;
        private readonly IMemberAccessExpressionBuilder memberAccessExpressionBuilder;
        /// <summary>
        /// Null until the first read of ClientProxy; after that there is one proxy per service
        /// instance.
        /// </summary>
        private InjectedAgentClientProxy clientProxy;

        public EvaluationInjectionService(MDbgProcess process, IMemberAccessExpressionBuilder memberAccessExpressionBuilder)
        {
            this.process = process;
            this.memberAccessExpressionBuilder = memberAccessExpressionBuilder;
        }

        private InjectedAgentClientProxy ClientProxy
        {
            get
            {
                if (clientProxy == null)
                {
                    clientProxy = CreateClientProxy(process);
                }

                return clientProxy;
            }
        }

        /// <summary>
        /// Subclasses choose the proxy, and with it the agent class that runs inside the target.
        /// </summary>
        protected abstract InjectedAgentClientProxy CreateClientProxy(MDbgProcess process);

        public IEnumerable<EvaluationResult> EvaluateMembers(string expression, MDbgValue parentValue, EvaluatedMemberAttributes allowedAttributes, CancellationToken cancellationToken)
        {
            var agentResult = ClientProxy.EvaluateMembers(parentValue, allowedAttributes, cancellationToken);
            if (agentResult.ErrorMessage != null)
            {
                // An error on the whole listing aborts it; errors on single items are handled in
                // GetEvaluationResults instead.
                throw new Exception(agentResult.ErrorMessage);
            }

            return GetEvaluationResults(
                parentExpression: expression,
                result: agentResult,
                childExpressionBuilder: item => memberAccessExpressionBuilder.MakeMemberAccessExpression(expression, item.Name))
                .ToArray();
        }

        public CorValue TryEvaluateTypeMember(CorValue type, CorValue memberName)
        {
            // A null from the proxy means the agent found no static property or field of that
            // name.
            return ClientProxy.TryEvaluateTypeMember(type, memberName);
        }

        public CorValue TryEvaluateType(CorValue expression, CorValue prefixes)
        {
            return ClientProxy.TryEvaluateType(expression, prefixes);
        }

        public CorValue TryInvokeTypeMethod(CorValue type, CorValue methodName, CorValue[] arguments)
        {
            return ClientProxy.TryInvokeTypeMethod(type, methodName, arguments);
        }

        public IEnumerable<EvaluationResult> EvaluateArrayElements(string expression, MDbgValue parentValue, CancellationToken cancellationToken)
        {
            var agentResult = ClientProxy.EvaluateArrayElements(parentValue, cancellationToken);
            if (agentResult.ErrorMessage != null)
            {
                throw new Exception(agentResult.ErrorMessage);
            }

            return GetEvaluationResults(
                parentExpression: expression,
                result: agentResult,
                childExpressionBuilder: item => memberAccessExpressionBuilder.MakeArrayElementAccessExpression(expression, item.IndicesInArray))
                .ToArray();
        }

        private IEnumerable<EvaluationResult> GetEvaluationResults(
            string parentExpression,
            InjectedAgentDto.ResultData result,
            Func<InjectedAgentDto.ResultItemData, string> childExpressionBuilder)
        {
            foreach (var item in result.Items)
            {
                var name = item.Name;
                var childExpression = childExpressionBuilder.Invoke(item);
                // A failing item becomes an ErrorEvaluationResult instead of throwing, so one
                // failing getter does not hide its siblings.
                if (item.ErrorMessage != null)
                {
                    yield return new ErrorEvaluationResult(childExpression, name, item.ErrorMessage);
                }
                else
                {
                    yield return new ValueEvaluationResult(
                        childExpression,
                        name,
                        new EvaluatedMemberMetadata(item.TypeFullName, item.MemberKind, item.MemberVisibility, item.IsStatic),
                        item.ValueString,
                        item.HasChildren);
                }
            }
        }
    }
}
