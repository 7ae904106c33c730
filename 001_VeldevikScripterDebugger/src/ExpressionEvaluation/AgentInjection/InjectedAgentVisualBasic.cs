/*
 * Visual Basic layer over InjectedAgent: members pass through unchanged, and array elements are
 * named with the "({0})" format, so index 3 shows as "(3)".
 */
using Veldevik.Scripter.Debugger.ExpressionEvaluation;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{

    internal static class InjectedAgentVisualBasic
    {
        public static InjectedAgentDto.ResultData EvaluateMembers(object parentValue,
            EvaluatedMemberAttributes allowedAttributes)
        {
            return InjectedAgent.EvaluateMembers(parentValue, allowedAttributes);
        }

        public static InjectedAgentDto.ResultData EvaluateArrayElements(object parentValue)
        {
            return InjectedAgent.EvaluateArrayElements(parentValue, "({0})");
        }
    }
}
