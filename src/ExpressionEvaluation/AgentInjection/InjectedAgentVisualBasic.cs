/*
 * Forwards each call to the shared InjectedAgent logic, adding Visual Basic specifics where
 * needed; the only one here is the parenthesised format handed to EvaluateArrayElements.
 */
using System;
using System.Collections;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    /// <summary>
    /// VB specific injected agent functionality
    /// </summary>
    internal static class InjectedAgentVisualBasic
    {
        public static InjectedAgentDto.ResultData EvaluateMembers(object parentValue,
            EvaluatedMemberAttributes allowedAttributes, string culture)
            => InjectedAgent.EvaluateMembers(parentValue, allowedAttributes, culture);

        public static InjectedAgentDto.ResultData EvaluateArrayElements(object parentValue, string culture)
            => InjectedAgent.EvaluateArrayElements(parentValue, "({0})", culture);

        public static object TryEvaluateTypeMember(Type type, string memberName)
            => InjectedAgent.TryEvaluateTypeMember(type, memberName);

        public static object TryInvokeTypeMethod(Type type, string methodName, ICollection arguments)
            => InjectedAgent.TryInvokeTypeMethod(type, methodName, arguments);

        public static Type TryEvaluateType(string expression, string prefixes)
            => InjectedAgent.TryEvaluateType(expression, prefixes);
    }
}
