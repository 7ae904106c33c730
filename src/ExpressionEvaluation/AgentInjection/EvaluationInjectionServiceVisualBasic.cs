/*
 * Supplies the Visual Basic variant of the injection service, overriding just the factory so each
 * process gets an InjectedAgentClientProxyVisualBasic.
 */
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal class EvaluationInjectionServiceVisualBasic : EvaluationInjectionService
    {
        public EvaluationInjectionServiceVisualBasic(MDbgProcess process,
            IMemberAccessExpressionBuilder memberAccessExpressionBuilder)
            : base(process, memberAccessExpressionBuilder)
        {
        }

        protected override InjectedAgentClientProxy CreateClientProxy(MDbgProcess process)
            => new InjectedAgentClientProxyVisualBasic(process);
    }
}
