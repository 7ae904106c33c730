/*
 * Gives the base client proxy, as its agent class name, the full name of the C# server proxy type
 * defined alongside it.
 */
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
	internal class InjectedAgentClientProxyCSharp : InjectedAgentClientProxy
	{
		public InjectedAgentClientProxyCSharp(MDbgProcess process)
			: base(process)
		{
		}

		protected override string AgentClassName
		{
			get
			{
				return "Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection.InjectedAgentServerProxyCSharp";
			}
		}
	}
}
