/*
 * Turns a debuggee value into a flat list of child EvaluationResult objects by asking an agent
 * that runs inside the debugged process. A client proxy is created lazily on first use, with the
 * subclass choosing its kind through CreateClientProxy; the proxy makes the remote call and
 * returns a ResultData. A result-level error message is rethrown as an Exception, while item-level
 * errors become ErrorEvaluationResult entries. The memberAccessExpressionBuilder supplies each
 * child's expression text, from the member name for members and from the index for array elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection;
using Veldevik.Scripter.Debugger.ExpressionEvaluation;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal abstract class EvaluationInjectionService
    {
        private readonly MDbgProcess process;
        private readonly IMemberAccessExpressionBuilder memberAccessExpressionBuilder;
        /// <summary>
        /// Stays null until ClientProxy is first read. The proxy then lives as long as this
        /// service, so the agent functions it has resolved are reused across calls.
        /// </summary>
        private InjectedAgentClientProxy clientProxy = null;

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

        public IEnumerable<EvaluationResult> EvaluateMembers(string expression, MDbgValue parentValue,
            EvaluatedMemberAttributes allowedAttributes, CancellationToken cancellationToken)
        {
            InjectedAgentDto.ResultData resultDataReceivedFromInjectedCode =
                this.ClientProxy.EvaluateMembers(parentValue, allowedAttributes, cancellationToken);
            // A non-null ErrorMessage here means the agent call as a whole failed, not just one
            // member.
            if (resultDataReceivedFromInjectedCode.ErrorMessage != null)
            {
                throw new Exception(resultDataReceivedFromInjectedCode.ErrorMessage);
            }

            // ToArray runs the lazy GetEvaluationResults now, so every builder call happens before
            // returning. For expression "obj" and an item named "Count", the builder receives
            // ("obj", "Count").
            return
                this.GetEvaluationResults(
                        expression,
                        resultDataReceivedFromInjectedCode,
                        item => memberAccessExpressionBuilder.MakeMemberAccessExpression(expression, item.Name))
                    .ToArray();
        }

        public IEnumerable<EvaluationResult> EvaluateArrayElements(string expression, MDbgValue parentValue, CancellationToken cancellationToken)
        {
            InjectedAgentDto.ResultData resultDataReceivedFromInjectedCode =
                this.ClientProxy.EvaluateArrayElements(parentValue, cancellationToken);
            if (resultDataReceivedFromInjectedCode.ErrorMessage != null)
            {
                throw new Exception(resultDataReceivedFromInjectedCode.ErrorMessage);
            }

            // Array children are addressed by index: for "arr" and element 2, the builder receives
            // ("arr", 2).
            return
                this.GetEvaluationResults(
                        expression,
                        resultDataReceivedFromInjectedCode,
                        item => memberAccessExpressionBuilder.MakeArrayElementAccessExpression(expression, item.IndexInArray))
                    .ToArray();
        }

        /// <summary>
        /// Called from ClientProxy, with this service's process, the first time a proxy is needed.
        /// </summary>
        protected abstract InjectedAgentClientProxy CreateClientProxy(MDbgProcess process);

        private IEnumerable<EvaluationResult> GetEvaluationResults(string parentExpression,
            InjectedAgentDto.ResultData result,
            Func<InjectedAgentDto.ResultItemData, string> childExpressionBuilder)
        {
            foreach (var item in result.Items)
            {
                var itemName = item.Name;
                // The expression is built before the error check, so failed items still carry one.
                var itemExpression = childExpressionBuilder(item);
                if (item.ErrorMessage != null)
                {
                    yield return new ErrorEvaluationResult(itemExpression, itemName, item.ErrorMessage);
                    continue;
                }

                yield return new ValueEvaluationResult(itemExpression, itemName,
                    new EvaluatedMemberMetadata(item.TypeFullName, item.MemberKind, item.MemberVisibility, item.IsStatic),
                    item.ValueString, item.HasChildren);
            }
        }
    }
}
