/*
 * Static entry points with plain parameter and return types that forward to InjectedAgentCSharp.
 * The two listing methods return serialized InjectedAgentDto text. On any exception they serialize
 * a ResultData built from the exception's full text instead, so the failure comes back as a string
 * rather than propagating. The three Try methods pass their arguments and results through
 * unchanged.
 */
using Veldevik.Scripter.Debugger;
using Veldevik.Scripter;
using System;
using System.Collections;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal static class InjectedAgentServerProxyCSharp
    {
        public static string EvaluateMembers(object parentValue, EvaluatedMemberAttributes allowedAttributes)
        {
            try
            {
                return InjectedAgentDto.Serialize(InjectedAgentCSharp.EvaluateMembers(parentValue, allowedAttributes));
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
                return InjectedAgentDto.Serialize(InjectedAgentCSharp.EvaluateArrayElements(parentValue));
            }
            catch (Exception ex)
            {
                return InjectedAgentDto.Serialize(new InjectedAgentDto.ResultData(ex.ToString()));
            }
        }

        /// <summary>
        /// Unlike the listing methods, exceptions from here are not caught.
        /// </summary>
        public static object TryEvaluateTypeMember(Type type, string memberName)
        {
            return InjectedAgentCSharp.TryEvaluateTypeMember(type, memberName);
        }

        public static object TryInvokeTypeMethod(Type type, string methodName, ICollection arguments)
        {
            return InjectedAgentCSharp.TryInvokeTypeMethod(type, methodName, arguments);
        }

        public static Type TryEvaluateType(string expression, string prefixes)
        {
            return InjectedAgentCSharp.TryEvaluateType(expression, prefixes);
        }
    }
}
