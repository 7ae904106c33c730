/*
 * Static entry points that each wrap one InjectedAgentCSharp call and return its result serialized
 * to a string. An exception thrown during evaluation or serialization is caught and turned into a
 * ResultData serialized the same way, so a failure reaches the caller as data rather than as an
 * exception.
 */
using System;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
	/// <summary>
	/// This is a proxy class used to evaluate expressions inside the CLR.
	/// </summary>
	internal static class InjectedAgentServerProxyCSharp
	{
		public static string EvaluateMembers(object parentValue, EvaluatedMemberAttributes allowedAttributes)
		{
			try
			{
				var result = InjectedAgentCSharp.EvaluateMembers(parentValue, allowedAttributes);
				return InjectedAgentDto.Serialize(result);
			}
			catch (Exception e)
			{
				// e.ToString() carries the exception type, message and stack trace into the
				// result.
				var result = new InjectedAgentDto.ResultData(e.ToString());
				return InjectedAgentDto.Serialize(result);
			}
		}

		public static string EvaluateArrayElements(object parentValue)
		{
			try
			{
				var result = InjectedAgentCSharp.EvaluateArrayElements(parentValue);
				return InjectedAgentDto.Serialize(result);
			}
			catch (Exception e)
			{
				var result = new InjectedAgentDto.ResultData(e.ToString());
				return InjectedAgentDto.Serialize(result);
			}
		}
	}
}
