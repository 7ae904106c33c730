/*
 * Thin C# entry points into the shared injected agent: member evaluation is passed through
 * unchanged, and array elements are evaluated with the "[{0}]" index format.
 */
namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
	internal static class InjectedAgentCSharp
	{
		public static InjectedAgentDto.ResultData EvaluateMembers(
			object parentValue,
			EvaluatedMemberAttributes allowedAttributes)
		{
			return InjectedAgent.EvaluateMembers(parentValue, allowedAttributes);
		}

		public static InjectedAgentDto.ResultData EvaluateArrayElements(
			object parentValue)
		{
			const string indexFormat = "[{0}]";
			return InjectedAgent.EvaluateArrayElements(parentValue, indexFormat);
		}
	}
}
