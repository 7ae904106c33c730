using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    /// <summary>
    /// Represents client proxy object for all CSharp script injected agent functionality.
    /// </summary>
    internal class InjectedAgentClientProxyCSharp : InjectedAgentClientProxy
    {
        public InjectedAgentClientProxyCSharp(MDbgProcess process)
            : base(process)
        {
        }

        /// <summary>
        /// Full name of the server-side class invoked inside the debugged process. It must match
        /// InjectedAgentServerProxyCSharp's namespace and name, or the calls cannot find it.
        /// </summary>
        protected override string AgentClassName => "Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection.InjectedAgentServerProxyCSharp";
    }
}
