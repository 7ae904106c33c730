/*
 * Points the client proxy at InjectedAgentServerProxyVisualBasic, so agent functions are resolved
 * on that class's static methods in the injected assembly.
 */
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal class InjectedAgentClientProxyVisualBasic : InjectedAgentClientProxy
    {
        public InjectedAgentClientProxyVisualBasic(MDbgProcess process) : base(process)
        {
        }

        protected override string AgentClassName
            => typeof(InjectedAgentServerProxyVisualBasic).FullName;
    }
}
