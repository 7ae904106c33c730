/*
 * Runs expression evaluation inside the debugged process through a client proxy that subclasses
 * create, and converts the proxy's flat result records into evaluation results. For member and
 * array-element listings, a top-level error message is thrown as an exception. Errors on single
 * items become error results, so the rest of the list still shows. Each child gets an expression
 * built from the parent expression plus its member name or array indices. Type lookup and static
 * member access pass their CorValue arguments straight through to the proxy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EasyPipes;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.MdbgEngine;
using Microsoft.Samples.Debugging.Native;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
	internal abstract class EvaluationInjectionService
	{
		private readonly MDbgProcess process;
		private readonly IMemberAccessExpressionBuilder memberAccessExpressionBuilder;

		private InjectedAgentClientProxy clientProxy;
		/// <summary>
		/// The proxy is built on first access rather than in the constructor, then reused for every
		/// later call.
		/// </summary>
		private InjectedAgentClientProxy ClientProxy => clientProxy ??= CreateClientProxy(process);

		protected abstract InjectedAgentClientProxy CreateClientProxy(MDbgProcess process);

		public EvaluationInjectionService(MDbgProcess process, IMemberAccessExpressionBuilder memberAccessExpressionBuilder)
		{
			this.process = process;
			this.memberAccessExpressionBuilder = memberAccessExpressionBuilder;
		}

		public IEnumerable<EvaluationResult> EvaluateMembers(string expression, MDbgValue parentValue, EvaluatedMemberAttributes allowedAttributes,
			CancellationToken cancellationToken)
		{
			InjectedAgentDto.ResultData resultData = ClientProxy.EvaluateMembers(parentValue, allowedAttributes, cancellationToken);
			if (resultData.ErrorMessage != null)
				throw new Exception(resultData.ErrorMessage);

			// ToArray runs the lazy iterator now, so every child expression is built before
			// returning. Each child is addressed by the parent expression plus the item's member
			// name.
			return GetEvaluationResults(expression, resultData, item => memberAccessExpressionBuilder.MakeMemberAccessExpression(expression, item.Name)).ToArray();
		}

		public CorValue TryEvaluateTypeMember(CorValue type, CorValue memberName)
		{
			return ClientProxy.TryEvaluateTypeMember(type, memberName);
		}

		public CorValue TryEvaluateType(CorValue expression, CorValue prefixes)
		{
			return ClientProxy.TryEvaluateType(expression, prefixes);
		}

		public CorValue TryInvokeTypeMethod(CorValue type, CorValue methodName, CorValue[] arguments)
		{
			return ClientProxy.TryInvokeTypeMethod(type, methodName, arguments);
		}

		public IEnumerable<EvaluationResult> EvaluateArrayElements(string expression, MDbgValue parentValue, CancellationToken cancellationToken)
		{
			InjectedAgentDto.ResultData resultData = ClientProxy.EvaluateArrayElements(parentValue, cancellationToken);
			if (resultData.ErrorMessage != null)
				throw new Exception(resultData.ErrorMessage);

			// Array children are addressed by their coordinates, which the agent reports in
			// IndicesInArray.
			return GetEvaluationResults(expression, resultData, item => memberAccessExpressionBuilder.MakeArrayElementAccessExpression(expression, item.IndicesInArray)).ToArray();
		}

		/// <summary>
		/// An item with an ErrorMessage yields only an error result without type metadata. Other
		/// items carry type name, kind, visibility, static flag, display text and whether they can
		/// be expanded.
		/// </summary>
		private IEnumerable<EvaluationResult> GetEvaluationResults(string parentExpression, InjectedAgentDto.ResultData result, Func<InjectedAgentDto.ResultItemData, string> childExpressionBuilder)
		{
			foreach (var item in result.Items)
			{
				string name = item.Name;
				string childExpression = childExpressionBuilder(item);

				if (item.ErrorMessage != null)
				{
					yield return new ErrorEvaluationResult(childExpression, name, item.ErrorMessage);
					continue;
				}

				var metadata = new EvaluatedMemberMetadata(typeName: item.TypeFullName, kind: item.MemberKind,
					visibility: item.MemberVisibility, isStatic: item.IsStatic);

				yield return new ValueEvaluationResult(childExpression, name, metadata, item.ValueString, item.HasChildren);
			}
		}
	}
}
