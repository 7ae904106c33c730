/*
 * Static entry points the debugger calls by function evaluation. Each returns serialized XML so
 * the debugger reads back one string. Any exception is caught and returned as a result-level
 * ResultData error holding ex.ToString(), so the evaluation itself completes normally and the
 * debugger side rethrows that text.
 */
using System;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection;
using Veldevik.Scripter.Debugger.ExpressionEvaluation;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal static class InjectedAgentServerProxyVisualBasic
    {
        public static string EvaluateMembers(object parentValue,
            EvaluatedMemberAttributes allowedAttributes)
        {
            try
            {
                return InjectedAgentDto.Serialize(InjectedAgentVisualBasic.EvaluateMembers(parentValue,
                    allowedAttributes));
            }
            catch (Exception ex)
            {
                return InjectedAgentDto.Serialize(new InjectedAgentDto.ResultData(ex.ToString()));
            }
        }

        public static string EvaluateArrayElements(object parentValue)
        {
            try
            {
                return InjectedAgentDto.Serialize(InjectedAgentVisualBasic.EvaluateArrayElements(parentValue));
            }
            catch (Exception ex)
            {
                return InjectedAgentDto.Serialize(new InjectedAgentDto.ResultData(ex.ToString()));
            }
        }
    }
}
