/*
 * Builds parameter-help data for the call that encloses a caret position in C# code, and formats
 * one overload of it as a signature string with inline bold tags. GetParameterInfo walks up from
 * the syntax node to the nearest invocation, works out which argument the caret is in, and binds
 * the invoked expression speculatively to get one symbol or a list of overload candidates. The
 * symbols are then turned into ParameterInfo entries with names, summaries, return types and
 * parameter texts from their documentation comments. GetFormattedParameterInfoSymbolString takes
 * one of those entries, by index, and renders it for display.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
#pragma warning disable SA1119
	public static class ParameterInfoRetrieverCSharp
	{
		/// <summary>
		/// Renders a symbol as "Return Name(T a,U b)", with "void" when there is no return type and
		/// the current parameter wrapped in bold tags. For example, "int Max(int a, int b)" with
		/// current parameter 1 gives "int Max(int a,&lt;b&gt;int b&lt;/b&gt;)". A negative index is
		/// clamped to 0, because GetSymbolsInfo yields -1 when no overload matches the argument
		/// count.
		/// </summary>
		public static string GetFormattedParameterInfoSymbolString(
			ParameterInfo parameterInfo,
			int currentSymbolIndex)
		{
			int index = currentSymbolIndex;
			if (index < 0)
			{
				index = 0;
			}

			var symbol = parameterInfo.Symbols[index];
			var builder = new StringBuilder();
			builder.AppendFormat("{0} {1}(", symbol.ReturnType ?? "void", symbol.Name);
			for (int parameterIndex = 0; parameterIndex < symbol.Parameters.Count; parameterIndex++)
			{
				var p = symbol.Parameters[parameterIndex];
				bool isCurrentParameter = parameterIndex == symbol.CurrentParameterIndex;
				if (isCurrentParameter)
				{
					builder.Append("<b>");
				}

				builder.AppendFormat("{0} {1}", p.Type, p.Name);
				if (isCurrentParameter)
				{
					builder.Append("</b>");
				}

				if (parameterIndex < symbol.Parameters.Count - 1)
				{
					builder.Append(",");
				}
			}

			builder.Append(")");

			return builder.ToString();
		}

		/// <summary>
		/// Returns null when no enclosing invocation with an argument list before the position is
		/// found. Otherwise the symbol list may be empty, when binding produced neither a symbol
		/// nor candidates.
		/// </summary>
		public static ParameterInfo GetParameterInfo(SemanticModel model, SyntaxNode node, int position)
		{
			SymbolsInfo symbolsInfo = GetSymbolsInfo(model, node, position);
			if (symbolsInfo == null)
			{
				return null;
			}

			return new ParameterInfo(GetSymbols(symbolsInfo), symbolsInfo.SelectedSymbolIndex);
		}

		private static IReadOnlyList<ParameterInfo.Symbol> GetSymbols(SymbolsInfo symbolsInfo)
		{
			var result = new List<ParameterInfo.Symbol>();
			// Every symbol gets the same selected argument index, so the highlighted parameter
			// position is shared across overloads.
			foreach (ISymbol s in symbolsInfo.Symbols)
			{
				var documentationComment = s.GetDocumentationComment();
				result.Add(new ParameterInfo.Symbol(
					s.Name,
					documentationComment.SummaryText,
					GetReturnType(s),
					GetParameters(s, documentationComment),
					symbolsInfo.SelectedArgumentIndex));
			}

			return result;
		}

		/// <summary>
		/// Only method symbols have parameters; any other symbol yields an empty list.
		/// </summary>
		private static IReadOnlyList<ParameterInfo.Symbol.Parameter> GetParameters(
			ISymbol symbol,
			DocumentationComment documentationComment)
		{
			var result = new List<ParameterInfo.Symbol.Parameter>();
			var m = symbol as IMethodSymbol;
			if (m != null)
			{
				foreach (var parameter in m.Parameters)
				{
					var p = new ParameterInfo.Symbol.Parameter(
						parameter.Name,
						GetParameterDescription(documentationComment, parameter),
						GetTypeName(parameter.Type));
					result.Add(p);
				}
			}

			return result;
		}

		/// <summary>
		/// Returns null when the documentation has no text for this parameter, so no empty bold
		/// label is produced.
		/// </summary>
		private static string GetParameterDescription(DocumentationComment documentationComment, IParameterSymbol parameter)
		{
			var text = documentationComment.GetParameterText(parameter.Name);
			string result = null;
			if (!string.IsNullOrEmpty(text))
			{
				result = string.Format("<b>{0}:</b> {1}", parameter.Name, text);
			}

			return result;
		}

		private static string GetTypeName(ITypeSymbol type)
		{
			return type.ToDisplayString();
		}

		/// <summary>
		/// Null for void methods and for symbols that are not methods; the formatter substitutes
		/// "void" for null.
		/// </summary>
		private static string GetReturnType(ISymbol symbol)
		{
			string result = null;
			var m = symbol as IMethodSymbol;
			if (m != null)
			{
				if (!m.ReturnsVoid)
				{
					result = GetTypeName(m.ReturnType);
				}
			}

			return result;
		}

		private static SymbolsInfo GetSymbolsInfo(
			SemanticModel model,
			SyntaxNode node,
			int position)
		{
			int selectedArgumentIndex = 0;
			int selectedSymbolIndex = 0;
			List<ISymbol> symbols = new List<ISymbol>(0);
			ArgumentListSyntax argument;
			InvocationExpressionSyntax invocation;
			// The caret must lie after the start of an argument list belonging to the nearest
			// enclosing invocation.
			if (!GetInvocationExpression(node, position, out argument, out invocation))
			{
				return null;
			}

			var argInfos = GetArgumentListInfo(argument, position);

			// The first argument flagged as selected wins; if none is flagged, the index stays 0.
			for (int i = 0; i < argInfos.Length; i++)
			{
				if (argInfos[i].IsSelected)
				{
					selectedArgumentIndex = i;
					break;
				}
			}

			if (selectedArgumentIndex < 0)
			{
				return null;
			}

			// Binds the invoked expression at the invocation's start, so that an unresolved
			// overload call still yields its candidate symbols.
			SymbolInfo symbolSpecInfo = model.GetSpeculativeSymbolInfo(invocation.SpanStart, invocation.Expression, SpeculativeBindingOption.BindAsExpression);
			var name = GetInvocationName(invocation);
			if (symbolSpecInfo.Symbol == null)
			{
				if (symbolSpecInfo.CandidateSymbols.Length > 0)
				{
					// Candidates are de-duplicated by parameter signature and ordered by parameter
					// count, fewest first.
					var orderedSymbolInfo = FillSymbolInfoList(
						symbolSpecInfo,
						name)
						.OrderBy(t => t.Key.Count);

					symbols = orderedSymbolInfo.Select(t => t.Value).ToList();
					// Picks the first overload whose parameter count equals the number of
					// arguments written. If none matches, FirstOrDefault gives a null Value and
					// IndexOf returns -1.
					selectedSymbolIndex = symbols.IndexOf(orderedSymbolInfo.FirstOrDefault(t => t.Key.Count == argInfos.Length).Value);
				}
			}
			else
			{
				symbols = new[] { symbolSpecInfo.Symbol }.ToList();
			}

			return new SymbolsInfo(symbols, selectedSymbolIndex, selectedArgumentIndex);
		}

		/// <summary>
		/// Non-method candidates are skipped. Keys that the dictionary treats as equal keep only
		/// the first candidate.
		/// </summary>
		private static Dictionary<FilterSymbolInfo, ISymbol> FillSymbolInfoList(SymbolInfo symbolSpecInfo, string name)
		{
			var result = new Dictionary<FilterSymbolInfo, ISymbol>(symbolSpecInfo.CandidateSymbols.Length);
			foreach (var s in symbolSpecInfo.CandidateSymbols)
			{
				var m = s as IMethodSymbol;
				if (m != null)
				{
					var info = new FilterSymbolInfo(m.Parameters.Length, name);
					for (int i = 0; i < m.Parameters.Length; i++)
					{
						info.ArgumentsType[i] = m.Parameters[i].Type.ToDisplayString();
					}

					if (!result.ContainsKey(info))
					{
						result.Add(info, s);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Yields the identifier for "f(...)" and the rightmost name for "a.f(...)"; any other form
		/// gives an empty string. The name is used only in FilterSymbolInfo.ToString.
		/// </summary>
		private static string GetInvocationName(InvocationExpressionSyntax expression)
		{
			switch (expression.Expression.Kind())
			{
				case SyntaxKind.IdentifierName:
				{
					var name = expression.Expression as IdentifierNameSyntax;
					return (name == null) ? string.Empty : name.Identifier.ValueText;
				}

				case SyntaxKind.SimpleMemberAccessExpression:
				{
					var name = expression.Expression as MemberAccessExpressionSyntax;
					return (name == null) ? string.Empty : name.Name.Identifier.ValueText;
				}

				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Climbs parents and stops at the first invocation, remembering the last argument list
		/// passed on the way. With "f(g(x))", a caret inside g's parentheses selects g. Starting
		/// from the identifier g itself, no argument list has been passed yet, so the result is
		/// false.
		/// </summary>
		private static bool GetInvocationExpression(
			SyntaxNode expression,
			int position,
			out ArgumentListSyntax arg,
			out InvocationExpressionSyntax invocation)
		{
			arg = null;
			invocation = null;
			while (expression != null)
			{
				var a = expression as ArgumentListSyntax;
				if (a != null)
				{
					arg = a;
				}

				var i = expression as InvocationExpressionSyntax;
				if (i != null)
				{
					// Rejects the invocation when the caret is at or before the argument list
					// start, for example when it is on the method name.
					if ((arg == null) || (arg.SpanStart >= position))
					{
						break;
					}

					invocation = i;
					break;
				}

				expression = expression.Parent;
			}

			return invocation != null;
		}

		/// <summary>
		/// Dictionary key for overload filtering. Equals compares the parameter count and each
		/// parameter type display string; the name is ignored there and appears only in ToString.
		/// </summary>
		private struct FilterSymbolInfo
		{
			public readonly int Count;
			public readonly string[] ArgumentsType;
			private readonly string name;

			public FilterSymbolInfo(int count, string name)
			{
				this.ArgumentsType = new string[count];

				this.Count = count;
				this.name = name;
			}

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

				var fsi = (FilterSymbolInfo)obj;
				if (fsi.Count != Count)
				{
					return false;
				}

				if (Count == 0)
				{
					return true;
				}

				for (int i = 0; i < Count; i++)
				{
					if (fsi.ArgumentsType[i] != this.ArgumentsType[i])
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
				var builder = new StringBuilder();
				for (int i = 0; i < ArgumentsType.Length; i++)
				{
					builder.Append(ArgumentsType[i]);

					if (i != ArgumentsType.Length - 1)
					{
						builder.Append(",");
					}
				}

				return string.Format("{0}({1})", name, builder);
			}
		}

		/// <summary>
		/// Type holds the argument expression's syntax kind name and is not read in this file.
		/// </summary>
		private struct ArgumentListInfo
		{
			public string Type;
			public bool IsSelected;
		}

		private class SymbolsInfo
		{
			public SymbolsInfo(List<ISymbol> symbols, int selectedSymbolIndex, int selectedArgumentIndex)
			{
				Symbols = symbols;
				SelectedSymbolIndex = selectedSymbolIndex;
				SelectedArgumentIndex = selectedArgumentIndex;
			}

			public List<ISymbol> Symbols
			{
				get;
				private set;
			}

			public int SelectedSymbolIndex
			{
				get;
				private set;
			}

			public int SelectedArgumentIndex
			{
				get;
				private set;
			}
		}

		/// <summary>
		/// Walks parentheses, commas and arguments in order. A child whose full span contains the
		/// position raises a flag, and the next ArgumentSyntax takes the flag and resets it. For
		/// "f(a, |b)", the comma's span contains the caret, so b, the argument at index 1, is
		/// marked selected.
		/// </summary>
		private static ArgumentListInfo[] GetArgumentListInfo(ArgumentListSyntax arg, int occurPosition)
		{
			var result = new List<ArgumentListInfo>();
			if ((arg != null) && (arg.Parent != null))
			{
				bool isSelected = false;

				foreach (var item in arg.ChildNodesAndTokens())
				{
					// The start is exclusive and the end inclusive, so a caret just after "(" or
					// "," counts as inside that token, and the following argument is selected.
					if (item.FullSpan.Start < occurPosition)
					{
						if (occurPosition <= item.FullSpan.End)
						{
							isSelected = true;
						}
					}

					if (item.IsNode)
					{
						var syntaxNode = item.AsNode() as ArgumentSyntax;
						if (syntaxNode != null)
						{
							result.Add(new ArgumentListInfo
							{
								IsSelected = isSelected,
								Type = syntaxNode.Expression.Kind().ToString()
							});

							isSelected = false;
						}
					}
				}
			}

			return result.ToArray();
		}
	}
#pragma warning restore SA1119
}
