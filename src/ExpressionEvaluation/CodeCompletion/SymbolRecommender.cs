/*
 * Produces code-completion entries for an expression typed while debugging. SyntaxDataProvider
 * places the expression into the script's compilation, Roslyn's Recommender lists the symbols
 * visible at that point, and each distinct name becomes a Symbol whose documentation is built only
 * when requested. Keywords for the script's language can be appended from caches that are built
 * lazily for each instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldevik.Common;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Recommendations;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
	public class SymbolRecommender : ISymbolRecommender
	{
		/// <summary>
		/// Built on first use and reused for later calls on this instance.
		/// </summary>
		private IEnumerable<Symbol> expressionKeywordSymbolsCSharp;
		private IEnumerable<Symbol> expressionKeywordSymbolsVisualBasic;

		private SyntaxDataProvider syntaxDataProvider;

		public SymbolRecommender(SyntaxDataProvider syntaxDataProvider)
		{
			this.syntaxDataProvider = syntaxDataProvider;
		}

		public IEnumerable<Symbol> GetRecommendedSymbols(
			string expressionToEvaluate,
			int positionInExpression,
			bool excludeKeywords)
		{
			var syntaxData = syntaxDataProvider.PrepareSyntaxData(expressionToEvaluate, positionInExpression);
			var workspace = syntaxData.ScriptHost.Workspace;
			#pragma warning disable CA2000 // Dispose objects before losing scope
			AdhocWorkspace adhocWorkspace = null;
			#pragma warning restore CA2000 // Dispose objects before losing scope

			// When the script host has no workspace, a temporary AdhocWorkspace is created for
			// this call and disposed right after the recommendation is obtained.
			if (workspace == null)
			{
				workspace = adhocWorkspace = new AdhocWorkspace();
			}

			// .Result blocks the caller until the asynchronous lookup finishes.
			var symbols = Recommender.GetRecommendedSymbolsAtPositionAsync(
				syntaxData.Model,
				syntaxData.PositionInSource,
				workspace).Result;
			Utilities.Dispose(ref adhocWorkspace);

			// Grouping by name keeps one symbol per name, so the overloads of a method appear as a
			// single entry carrying the first overload's documentation.
			var result = symbols.GroupBy(x => x.Name)
				.Select(x => x.First())
				.Select(x => MakeSymbol(x)).ToList();
			if (!excludeKeywords)
			{
				result.AddRange(GetKeywords());
			}

			return result.ToArray();
		}

		private IEnumerable<Symbol> GetKeywords()
		{
			// Keyword entries have no documentation, because their factory returns null.
			Func<string[], Symbol[]> keywordsSymbolConverter = (string[] names) =>
			{
				return names.Select(
					x => new Symbol(
							SymbolKind.Keyword,
							x,
							() => null)).ToArray();
			};

			var scriptLanguage = syntaxDataProvider.ScriptLanguage;
			// Auto is treated as C#; any language other than C#, Visual Basic or Auto throws.
			if (scriptLanguage == ScriptLanguage.Auto
				|| scriptLanguage == ScriptLanguage.CSharp)
			{
				if (expressionKeywordSymbolsCSharp == null)
				{
					expressionKeywordSymbolsCSharp = keywordsSymbolConverter(
						CodeCompletionKeywords.ExpressionKeywordsCSharp);
				}

				return expressionKeywordSymbolsCSharp;
			}
			else if (scriptLanguage == ScriptLanguage.VisualBasic)
			{
				if (expressionKeywordSymbolsVisualBasic == null)
				{
					expressionKeywordSymbolsVisualBasic = keywordsSymbolConverter(
						CodeCompletionKeywords.ExpressionKeywordsVisualBasic);
				}

				return expressionKeywordSymbolsVisualBasic;
			}
			else
			{
				throw Check.GetEnumValueNotSupportedException(scriptLanguage);
			}
		}

		private Symbol MakeSymbol(ISymbol input)
		{
			// The lambda captures the Roslyn symbol, so GetSymbolDocumentation runs only when a
			// caller asks for the documentation.
			return new Symbol(
				GetSymbolKind(input.Kind),
				input.Name,
				() => GetSymbolDocumentation(input));
		}

		private SymbolDocumentation GetSymbolDocumentation(ISymbol symbol)
		{
			var documentationComment = symbol.GetDocumentationComment();
			return new SymbolDocumentation(
				symbol.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat),
				documentationComment.SummaryText);
		}

		/// <summary>
		/// Maps Roslyn symbol kinds onto completion kinds: type-like and unlisted kinds become
		/// Type, aliases and labels become Text, and locals and parameters become Variable.
		/// </summary>
		private SymbolKind GetSymbolKind(Microsoft.CodeAnalysis.SymbolKind kind)
		{
			switch (kind)
			{
				case Microsoft.CodeAnalysis.SymbolKind.ArrayType:
				case Microsoft.CodeAnalysis.SymbolKind.Assembly:
				case Microsoft.CodeAnalysis.SymbolKind.DynamicType:
				case Microsoft.CodeAnalysis.SymbolKind.ErrorType:
				case Microsoft.CodeAnalysis.SymbolKind.NetModule:
				case Microsoft.CodeAnalysis.SymbolKind.NamedType:
				case Microsoft.CodeAnalysis.SymbolKind.PointerType:
				case Microsoft.CodeAnalysis.SymbolKind.RangeVariable:
				case Microsoft.CodeAnalysis.SymbolKind.TypeParameter:
				case Microsoft.CodeAnalysis.SymbolKind.Preprocessing:
					return SymbolKind.Type;

				case Microsoft.CodeAnalysis.SymbolKind.Event:
					return SymbolKind.Event;

				case Microsoft.CodeAnalysis.SymbolKind.Field:
					return SymbolKind.Field;

				case Microsoft.CodeAnalysis.SymbolKind.Alias:
				case Microsoft.CodeAnalysis.SymbolKind.Label:
					return SymbolKind.Text;

				case Microsoft.CodeAnalysis.SymbolKind.Local:
				case Microsoft.CodeAnalysis.SymbolKind.Parameter:
					return SymbolKind.Variable;

				case Microsoft.CodeAnalysis.SymbolKind.Method:
					return SymbolKind.Method;

				case Microsoft.CodeAnalysis.SymbolKind.Namespace:
					return SymbolKind.Namespace;

				case Microsoft.CodeAnalysis.SymbolKind.Property:
					return SymbolKind.Property;

				default:
					return SymbolKind.Type;
			}
		}
	}
}
