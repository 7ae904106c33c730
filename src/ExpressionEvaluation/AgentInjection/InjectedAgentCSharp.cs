using System;
using System.Collections;
using System.Diagnostics;

using Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    /// <summary>
    /// Provides CSharp script functionality for retrieving runtime objects metadata .
    /// </summary>
    internal static class InjectedAgentCSharp
    {
        /// <summary>
        /// CSharp specific implementation of <see cref="InjectedAgent.EvaluateMembers(object, EvaluatedMemberAttributes, string)"/>.
        /// </summary>
        public static InjectedAgentDto.ResultData EvaluateMembers(object parentValue, EvaluatedMemberAttributes allowedAttributes, string culture)
        {
            // C# needs no adjustment for member evaluation; the call goes straight to the shared
            // agent.
            return InjectedAgent.EvaluateMembers(parentValue, allowedAttributes, culture);
        }

        /// <summary>
        /// CSharp specific implementation of <see cref="InjectedAgent.EvaluateArrayElements(object, string, string)"/>.
        /// </summary>
        public static InjectedAgentDto.ResultData EvaluateArrayElements(object parentValue, string culture)
        {
            // Element names use C# indexer syntax, with the index placed at {0}; index 2 gives
            // "[2]".
            return InjectedAgent.EvaluateArrayElements(parentValue, "[{0}]", culture);
        }

        /// <summary>
        /// CSharp specific implementation of <see cref="InjectedAgent.TryEvaluateTypeMember(Type, string)"/>.
        /// </summary>
        public static object TryEvaluateTypeMember(Type type, string memberName)
        {
            // Forwarded unchanged to the shared agent.
            return InjectedAgent.TryEvaluateTypeMember(type, memberName);
        }

        /// <summary>
        /// CSharp specific implementation of <see cref="InjectedAgent.TryInvokeTypeMethod(Type, string, ICollection)"/>.
        /// </summary>
        public static object TryInvokeTypeMethod(Type type, string methodName, ICollection arguments)
        {
            // Forwarded unchanged to the shared agent.
            return InjectedAgent.TryInvokeTypeMethod(type, methodName, arguments);
        }

        /// <summary>
        /// CSharp specific implementation of <see cref="InjectedAgent.TryEvaluateType(string, string)"/>.
        /// </summary>
        public static Type TryEvaluateType(string expression, string prefixes)
        {
            // Forwarded unchanged to the shared agent.
            return InjectedAgent.TryEvaluateType(expression, prefixes);
        }
    }
}
