/*
 * Points the client proxy at the Visual Basic server proxy class. Its full name resolves inside
 * the injected module because that class lives in the same assembly that gets loaded into the
 * debuggee.
 */
using Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal class InjectedAgentClientProxyVisualBasic : InjectedAgentClientProxy
    {
        public InjectedAgentClientProxyVisualBasic(MDbgProcess process) : base(process)
        {
        }
        
        protected override string AgentClassName
        {
            get
            {
                return
                    $"{typeof(InjectedAgentServerProxyVisualBasic).FullName}";
            }
        }
    }
}
