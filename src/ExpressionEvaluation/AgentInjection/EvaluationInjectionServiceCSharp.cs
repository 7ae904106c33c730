using System.Diagnostics;

using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    /// <summary>
    /// Represents service which provides capabilities to preform expression
    /// evaluation in CSharp script environment.
    /// </summary>
    internal class EvaluationInjectionServiceCSharp : EvaluationInjectionService
    {
        public EvaluationInjectionServiceCSharp(MDbgProcess process, IMemberAccessExpressionBuilder memberAccessExpressionBuilder)
            : base(process, memberAccessExpressionBuilder)
        {
        }

        /// <summary>
        /// Binds this service to the C# agent. The base class caches the proxy, so this runs once
        /// per service.
        /// </summary>
        protected override InjectedAgentClientProxy CreateClientProxy(MDbgProcess process)
            => new InjectedAgentClientProxyCSharp(process);
    }
}
