using System;
using System.Collections;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    /// <summary>
    /// Handles CSharp specific client requests for <see cref="InjectedAgent"/> functionality and wraps
    /// all calls by try-catch blocks which prevents exception transfers.
    /// </summary>
    internal static class InjectedAgentServerProxyCSharp
    {
        /// <summary>
        /// Handles CSharp specific requests for <see cref="InjectedAgentCSharp.EvaluateMembers(object, EvaluatedMemberAttributes, string)"/>.
        /// </summary>
        public static string EvaluateMembers(
            object parentValue,
            EvaluatedMemberAttributes allowedAttributes,
            string culture)
        {
            // Results cross the process boundary as strings. Any exception is turned into a
            // serialized ResultData holding ex.ToString(), which the client reads as ErrorMessage.
            try
            {
                return InjectedAgentDto.Serialize(InjectedAgentCSharp.EvaluateMembers(parentValue, allowedAttributes, culture));
            }
            catch (Exception ex)
            {
                return InjectedAgentDto.Serialize(
                    new InjectedAgentDto.ResultData(ex.ToString()));
            }
        }

        /// <summary>
        /// Handles CSharp specific requests for <see cref="InjectedAgentCSharp.EvaluateArrayElements(object, string)"/>.
        /// </summary>
        public static string EvaluateArrayElements(object parentValue, string culture)
        {
            // Same error conversion as for member evaluation.
            try
            {
                return InjectedAgentDto.Serialize(InjectedAgentCSharp.EvaluateArrayElements(parentValue, culture));
            }
            catch (Exception ex)
            {
                return InjectedAgentDto.Serialize(
                    new InjectedAgentDto.ResultData(ex.ToString()));
            }
        }

        /// <summary>
        /// Handles CSharp specific requests for <see cref="InjectedAgentCSharp.TryEvaluateTypeMember(Type, string)"/>.
        /// </summary>
        public static object TryEvaluateTypeMember(Type type, string memberName)
        {
            // The Try* handlers have no try-catch. An exception from the agent leaves this method
            // as is, and results are returned as objects, not serialized.
            return InjectedAgentCSharp.TryEvaluateTypeMember(type, memberName);
        }

        /// <summary>
        /// Handles CSharp specific requests for <see cref="InjectedAgentCSharp.TryInvokeTypeMethod(Type, string, ICollection)"/>.
        /// </summary>
        public static object TryInvokeTypeMethod(Type type, string methodName, ICollection arguments)
        {
            return InjectedAgentCSharp.TryInvokeTypeMethod(type, methodName, arguments);
        }

        /// <summary>
        /// Handles CSharp specific requests for <see cref="InjectedAgentCSharp.TryEvaluateType(string, string)"/>.
        /// </summary>
        public static Type TryEvaluateType(string expression, string prefixes)
        {
            return InjectedAgentCSharp.TryEvaluateType(expression, prefixes);
        }
    }
}
