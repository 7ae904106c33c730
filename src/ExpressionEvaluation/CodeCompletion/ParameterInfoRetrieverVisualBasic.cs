/*
 * Builds Visual Basic parameter-help data for the invocation around a caret position and formats
 * it for display. GetParameterInfo climbs the syntax tree to the enclosing invocation and finds
 * which argument holds the caret. It then binds the invoked expression speculatively and collects
 * either the single bound method or the overload candidates. Each symbol becomes a
 * ParameterInfo.Symbol with its summary, return type, parameters and the selected argument index.
 * GetFormattedParameterInfoSymbolString later renders one of those symbols as a VB signature, with
 * the current parameter wrapped in bold tags.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
	public static class ParameterInfoRetrieverVisualBasic
	{
		public static string GetFormattedParameterInfoSymbolString(
			ParameterInfo parameterInfo,
			int currentSymbolIndex)
		{
			// A negative index, such as -1 when no overload's parameter count matched the argument
			// count, falls back to the first symbol.
			int index = currentSymbolIndex;
			if (index < 0)
			{
				index = 0;
			}

			var symbol = parameterInfo.Symbols[index];

			var sb = new StringBuilder();
			// A null return type marks either a method returning nothing or a non-method symbol,
			// and is shown as "Sub"; anything else is shown as "Function".
			sb.AppendFormat(
				"{0} {1}",
				symbol.ReturnType == null ? "Sub" : "Function",
				symbol.Name);

			int parametersCount = symbol.Parameters.Count;
			if (parametersCount > 0)
			{
				sb.Append("(");
			}

			// Example: Add with parameters a and b of type Integer, current parameter 1 and return
			// type Integer renders as "Function Add(a As Integer,<b>b As Integer</b>) As Integer";
			// a symbol without parameters gets no parentheses, e.g. "Sub Clear".
			for (int m = 0; m < parametersCount; m++)
			{
				var p = symbol.Parameters[m];
				bool isCurrentParameter = m == symbol.CurrentParameterIndex;
				if (isCurrentParameter)
				{
					sb.Append("<b>");
				}

				sb.AppendFormat("{0} As {1}", p.Name, p.Type);

				if (isCurrentParameter)
				{
					sb.Append("</b>");
				}

				if (m < parametersCount - 1)
				{
					sb.Append(",");
				}
			}

			if (parametersCount > 0)
			{
				sb.Append(")");
			}

			if (symbol.ReturnType != null)
			{
				sb.AppendFormat(" As {0}", symbol.ReturnType);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Returns null when the position is not inside the argument list of an invocation.
		/// </summary>
		public static ParameterInfo GetParameterInfo(
			SemanticModel model,
			SyntaxNode node,
			int position)
		{
			var symbolsInfo = GetSymbolsInfo(model, node, position);
			if (symbolsInfo == null)
			{
				return null;
			}

			return new ParameterInfo(
				GetSymbols(symbolsInfo),
				symbolsInfo.SelectedSymbolIndex);
		}

		private static System.Collections.Generic.IReadOnlyList<ParameterInfo.Symbol> GetSymbols(
			SymbolsInfo symbolsInfo)
		{
			var symbols = new System.Collections.Generic.List<ParameterInfo.Symbol>();
			foreach (var symbol in symbolsInfo.Symbols)
			{
				// Every symbol gets the same selected argument index, because that index comes
				// from the caret and not from the overload.
				var doc = symbol.GetDocumentationComment();

				var completionSymbol = new ParameterInfo.Symbol(
					symbol.Name,
					doc.SummaryText,
					GetReturnType(symbol),
					GetParameters(symbol, doc),
					symbolsInfo.SelectedArgumentIndex);

				symbols.Add(completionSymbol);
			}

			return symbols;
		}

		private static System.Collections.Generic.IReadOnlyList<ParameterInfo.Symbol.Parameter> GetParameters(
			ISymbol symbol,
			DocumentationComment documentationComment)
		{
			var parameters = new System.Collections.Generic.List<ParameterInfo.Symbol.Parameter>();

			// Non-method symbols yield an empty parameter list.
			if (symbol is IMethodSymbol methodSymbol)
			{
				foreach (var parameter in methodSymbol.Parameters)
				{
					var param = new ParameterInfo.Symbol.Parameter(
						parameter.Name,
						GetParameterDescription(documentationComment, parameter),
						GetTypeName(parameter.Type));
					parameters.Add(param);
				}
			}

			return parameters;
		}

		private static string GetParameterDescription(
			DocumentationComment documentationComment,
			IParameterSymbol parameter)
		{
			// Null when the documentation has no text for this parameter; otherwise the text is
			// prefixed with the bold parameter name, e.g. "<b>count:</b> Number of items".
			var text = documentationComment.GetParameterText(parameter.Name);
			string description = null;
			if (!string.IsNullOrEmpty(text))
			{
				description = string.Format("<b>{0}:</b> {1}", parameter.Name, text);
			}

			return description;
		}

		private static string GetTypeName(ITypeSymbol type)
		{
			return type.ToDisplayString();
		}

		private static string GetReturnType(ISymbol symbol)
		{
			string returnType = null;
			if (symbol is IMethodSymbol methodSymbol)
			{
				if (!methodSymbol.ReturnsVoid)
				{
					returnType = GetTypeName(methodSymbol.ReturnType);
				}
			}

			return returnType;
		}

		private static SymbolsInfo GetSymbolsInfo(
			SemanticModel model,
			SyntaxNode node,
			int position)
		{
			// sourceIndex stays 0 when no argument is marked selected, and index stays 0 when a
			// single symbol is bound.
			int sourceIndex = 0;
			int index = 0;
			var symbols = new System.Collections.Generic.List<ISymbol>();

			if (!GetInvocationExpression(
				node,
				position,
				out var arg,
				out var invocation))
			{
				return null;
			}

			var argumentList = GetArgumentListInfo(arg, position);

			for (int i = 0; i < argumentList.Length; i++)
			{
				if (argumentList[i].IsSelected)
				{
					sourceIndex = i;
					break;
				}
			}

			if (sourceIndex < 0)
			{
				return null;
			}

			// A single bound symbol is used as is; when binding leaves only candidates, as an
			// overloaded method group can, all of them are offered.
			var symbolSpecInfo = model.GetSpeculativeSymbolInfo(
				invocation.SpanStart,
				invocation.Expression,
				SpeculativeBindingOption.BindAsExpression);

			var name = GetInvocationName(invocation);

			if (symbolSpecInfo.Symbol == null)
			{
				if (symbolSpecInfo.CandidateSymbols.Length > 0)
				{
					var knownSymbols = FillSymbolInfoList(symbolSpecInfo, name);
					// Candidates are ordered by parameter count, and the selected one is the first
					// whose count equals the number of arguments typed. Example: with overloads of
					// 0, 1 and 2 parameters, two arguments give index 2, while three arguments
					// give -1, because the default pair's null value is not in the list.
					var elements = knownSymbols.OrderBy(t => t.Key.Count);

					symbols = elements.Select(t => t.Value).ToList();
					index = symbols.IndexOf(elements.FirstOrDefault(t => t.Key.Count == argumentList.Length).Value);
				}
			}
			else
			{
				symbols = new[] { symbolSpecInfo.Symbol }.ToList();
			}

			var symbolsInfo = new SymbolsInfo(
				symbols,
				index,
				sourceIndex);
			return symbolsInfo;
		}

		/// <summary>
		/// Dictionary key that describes a candidate by its parameter count and parameter type
		/// display strings; the name appears only in ToString, e.g. "Foo(Integer,String)".
		/// </summary>
		private struct FilterSymbolInfo
		{
			public readonly int Count;
			public readonly string[] ArgumentsType;
			private readonly string name;

			public FilterSymbolInfo(int count, string name)
			{
				ArgumentsType = new string[count];
				Count = count;
				this.name = name;
			}

			/// <summary>
			/// Two keys are equal when their counts and every type string match, whatever their
			/// names.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj == null)
				{
					return false;
				}

				if (!(obj is FilterSymbolInfo))
				{
					return false;
				}

				FilterSymbolInfo info = (FilterSymbolInfo)obj;

				if (info.Count != Count)
				{
					return false;
				}

				if (Count == 0)
				{
					return true;
				}

				for (int i = 0; i < Count; i++)
				{
					if (info.ArgumentsType[i] != ArgumentsType[i])
					{
						return false;
					}
				}

				return true;
			}

			public override int GetHashCode()
			{
				return base.GetHashCode();
			}

			public override string ToString()
			{
				var sb = new StringBuilder();
				for (int i = 0; i < ArgumentsType.Length; i++)
				{
					sb.Append(ArgumentsType[i]);
					if (i != ArgumentsType.Length - 1)
					{
						sb.Append(",");
					}
				}

				return string.Format("{0}({1})", name, sb);
			}
		}

		private class SymbolsInfo
		{
			public SymbolsInfo(
				System.Collections.Generic.List<ISymbol> symbols,
				int selectedSymbolIndex,
				int selectedArgumentIndex)
			{
				this.Symbols = symbols;
				this.SelectedSymbolIndex = selectedSymbolIndex;
				this.SelectedArgumentIndex = selectedArgumentIndex;
			}

			public System.Collections.Generic.List<ISymbol> Symbols { get; private set; }

			public int SelectedSymbolIndex { get; private set; }

			public int SelectedArgumentIndex { get; private set; }
		}

		private static System.Collections.Generic.Dictionary<FilterSymbolInfo, ISymbol> FillSymbolInfoList(
			SymbolInfo symbolSpecInfo,
			string name)
		{
			// Only method candidates are kept, and a candidate whose key is already present is
			// skipped, so the first of any equal signatures wins.
			var knownSymbols = new System.Collections.Generic.Dictionary<FilterSymbolInfo, ISymbol>(symbolSpecInfo.CandidateSymbols.Length);
			foreach (var symbol in symbolSpecInfo.CandidateSymbols)
			{
				if (symbol is IMethodSymbol methodSymbol)
				{
					var info = new FilterSymbolInfo(methodSymbol.Parameters.Length, name);
					for (int i = 0; i < methodSymbol.Parameters.Length; i++)
					{
						info.ArgumentsType[i] = methodSymbol.Parameters[i].Type.ToDisplayString();
					}

					if (!knownSymbols.ContainsKey(info))
					{
						knownSymbols.Add(info, symbol);
					}
				}
			}

			return knownSymbols;
		}

		/// <summary>
		/// Returns the name after the dot of a member access, or a plain identifier, and an empty
		/// string for any other invoked expression; it is used only in the keys' ToString.
		/// </summary>
		private static string GetInvocationName(InvocationExpressionSyntax expression)
		{
			switch (expression.Expression.Kind())
			{
				case SyntaxKind.SimpleMemberAccessExpression:
				{
					if (!(expression.Expression is MemberAccessExpressionSyntax member))
					{
						return string.Empty;
					}

					return member.Name.Identifier.ValueText;
				}

				case SyntaxKind.IdentifierName:
				{
					if (!(expression.Expression is IdentifierNameSyntax identifier))
					{
						return string.Empty;
					}

					return identifier.Identifier.ValueText;
				}

				default:
					return string.Empty;
			}
		}

		private static bool GetInvocationExpression(
			SyntaxNode expression,
			int position,
			out ArgumentListSyntax arg,
			out InvocationExpressionSyntax invocation)
		{
			arg = null;
			invocation = null;

			// Climbs towards the root and stops at the first invocation, keeping the last argument
			// list passed on the way. Success needs that list to start before the position, so a
			// caret on the invoked name itself finds nothing.
			while (expression != null)
			{
				if (expression is ArgumentListSyntax)
				{
					arg = (ArgumentListSyntax)expression;
				}

				if (expression is InvocationExpressionSyntax)
				{
					if ((arg != null) && (arg.SpanStart < position))
					{
						invocation = (InvocationExpressionSyntax)expression;
					}

					break;
				}

				expression = expression.Parent;
			}

			return invocation != null;
		}

		private struct ArgumentListInfo
		{
			public string Type;
			public bool IsSelected;
		}

		private static ArgumentListInfo[] GetArgumentListInfo(
			ArgumentListSyntax arg,
			int occurPosition)
		{
			var info = new System.Collections.Generic.List<ArgumentListInfo>();

			if (arg != null)
			{
				if (arg.Parent != null)
				{
					bool isSelected = false;
					// Walks tokens and argument nodes in order; a token or node whose full span
					// holds the position marks the next recorded argument as selected, so a caret
					// just after "(" or "," selects the argument that follows.
					foreach (var node in arg.ChildNodesAndTokens())
					{
						if (node.FullSpan.Start < occurPosition)
						{
							if (occurPosition <= node.FullSpan.End)
							{
								isSelected = true;
							}
						}

						if (node.IsNode)
						{
							if (node.AsNode() is ArgumentSyntax argument)
							{
								info.Add(
									new ArgumentListInfo()
									{
										IsSelected = isSelected,
										Type = argument.GetExpression().Kind().ToString(),
									});
								// Reset so the flag applies to one argument only; a flag set by
								// the closing parenthesis is never recorded.
								isSelected = false;
							}
						}
					}
				}
			}

			return info.ToArray();
		}
	}
}
