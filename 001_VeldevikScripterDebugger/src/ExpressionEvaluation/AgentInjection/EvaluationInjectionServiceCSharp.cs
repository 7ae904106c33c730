/*
 * C# variant of the evaluation injection service: the constructor only forwards to the base, and
 * the override makes the base create a C#-specific agent client proxy.
 */
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
	internal class EvaluationInjectionServiceCSharp : EvaluationInjectionService
	{
		public EvaluationInjectionServiceCSharp(
			MDbgProcess process,
			IMemberAccessExpressionBuilder memberAccessExpressionBuilder)
			: base(process, memberAccessExpressionBuilder)
		{
		}

		protected override InjectedAgentClientProxy CreateClientProxy(
			MDbgProcess process)
		{
			return new InjectedAgentClientProxyCSharp(process);
		}
	}
}
