using System;
using System.Collections;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    /// <summary>
    /// Server side wrapper around VB specific functions of <see cref="InjectedAgentVisualBasic"/>. The functions data are marshalled in form of
    /// string, and catch any exceptions that happens on server side.
    /// </summary>
    internal static class InjectedAgentServerProxyVisualBasic
    {
        // NOTE: This function is called by debugger client
        public static string EvaluateMembers(object parentValue, EvaluatedMemberAttributes allowedAttributes, string culture)
        {
            // Any exception is returned as ResultData holding e.ToString(), so the client always
            // gets a string to deserialize.
            try
            {
                return InjectedAgentDto.Serialize(
                    InjectedAgentVisualBasic.EvaluateMembers(parentValue, allowedAttributes, culture));
            }
            catch (Exception e)
            {
                return InjectedAgentDto.Serialize(new InjectedAgentDto.ResultData(e.ToString()));
            }
        }

        // NOTE: This function is called by debugger client
        public static string EvaluateArrayElements(object parentValue, string culture)
        {
            try
            {
                return InjectedAgentDto.Serialize(
                    InjectedAgentVisualBasic.EvaluateArrayElements(parentValue, culture));
            }
            catch (Exception e)
            {
                return InjectedAgentDto.Serialize(new InjectedAgentDto.ResultData(e.ToString()));
            }
        }

        // NOTE: This function is called by debugger client
        public static object TryEvaluateTypeMember(Type type, string memberName)
        {
            // The Try functions are not wrapped: an exception here leaves the evaluation itself,
            // and a missing member is reported through the returned object.
            return InjectedAgentVisualBasic.TryEvaluateTypeMember(type, memberName);
        }

        // NOTE: This function is called by debugger client
        public static object TryInvokeTypeMethod(Type type, string methodName, ICollection arguments)
        {
            return InjectedAgentVisualBasic.TryInvokeTypeMethod(type, methodName, arguments);
        }

        // NOTE: This function is called by debugger client
        public static Type TryEvaluateType(string expression, string prefixes)
        {
            // Returns null when the expression names no type; the client treats a null result as
            // not found.
            return InjectedAgentVisualBasic.TryEvaluateType(expression, prefixes);
        }
    }
}
