/*
 * Builds a semantic model in which an expression typed during debugging is bound as if it were
 * written in the script at the current execution line. The script is compiled first if needed. The
 * syntax tree for the current file, matched case-insensitively, gets the expression inserted on a
 * new line after that line, and the altered tree replaces the original in a copy of the
 * compilation. SyntaxData carries the host, the model, the tree and the caret position translated
 * into the new text.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Veldevik.Scripter.Debugger;
using Veldevik.Common;
using Veldevik.Scripter.Roslyn;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
	public class SyntaxDataProvider
	{
		private ExecutionPosition executionPosition;
		private IScriptRun scriptRun;
		private bool scriptCompiled;

		public SyntaxDataProvider(IScriptRun scriptRun, ExecutionPosition executionPosition)
		{
			this.scriptRun = scriptRun;
			this.executionPosition = executionPosition;
		}

		public ScriptLanguage ScriptLanguage
		{
			get
			{
				// Without a script run, the language is reported as Auto.
				if (scriptRun == null)
				{
					return ScriptLanguage.Auto;
				}
				else
				{
					return scriptRun.ScriptLanguage;
				}
			}
		}

		public virtual SyntaxData PrepareSyntaxData(
			string expressionToEvaluate,
			int positionInExpression)
		{
			var scriptHost = scriptRun?.ScriptHost as RoslynScriptHost;
			if (scriptHost == null)
			{
				return null;
			}

			// Compiles only when neither this provider nor the host has compiled yet; the previous
			// on-disk setting is restored even if Compile throws.
			if ((scriptCompiled == false) && (scriptHost.Compiled == false))
			{
				bool oldValue = scriptHost.GenerateModulesOnDisk;
				try
				{
					// Do not generate modules on disk while the code is executing.
					scriptHost.GenerateModulesOnDisk = false;
					scriptCompiled = scriptHost.Compile();
				}
				finally
				{
					scriptHost.GenerateModulesOnDisk = oldValue;
				}
			}

			var compilation = scriptHost.Compilation;
			if (compilation == null)
			{
				return null;
			}

			var syntaxTree = compilation.SyntaxTrees
				.FirstOrDefault(x => string.Equals(
					x.FilePath,
					executionPosition.File,
					StringComparison.OrdinalIgnoreCase));
			if (syntaxTree == null)
			{
				return null;
			}

			var text = syntaxTree.GetText();
			// Line is 1-based. Example: if the current line ends at offset 120 and the expression
			// "x.Fo" has position 4, it is inserted as "\nx.Fo\n" at 120, so the full position is
			// 120 + 4 + 1 = 125, right after "Fo".
			var span = text.Lines[executionPosition.Line - 1].Span;
			var estimatedPosition = span.End;
			var expressionWithPadding = "\n" + expressionToEvaluate + "\n";
			var newText = text.WithChanges(
				new[]
				{
					new TextChange(new Microsoft.CodeAnalysis.Text.TextSpan(estimatedPosition, 0), expressionWithPadding),
				});
			var newSyntaxTree = syntaxTree.WithChangedText(newText);
			var fullPosition = estimatedPosition + positionInExpression + 1;

			var newCompilation = compilation;
			if (!compilation.ContainsSyntaxTree(newSyntaxTree))
			{
				newCompilation = compilation.AddSyntaxTrees(newSyntaxTree);
				newCompilation = newCompilation.RemoveSyntaxTrees(syntaxTree);
			}

			var model = newCompilation.GetSemanticModel(
				newSyntaxTree,
				ignoreAccessibility: false);

			return new SyntaxData(
				scriptHost,
				model,
				newSyntaxTree,
				fullPosition);
		}
	}

	public class SyntaxData
	{
		public SyntaxData(
			RoslynScriptHost scriptHost,
			SemanticModel model,
			SyntaxTree tree,
			int positionInSource)
		{
			ScriptHost = scriptHost;
			Model = model;
			Tree = tree;
			PositionInSource = positionInSource;
		}

		public RoslynScriptHost ScriptHost { get; private set; }

		public SemanticModel Model { get; private set; }

		public SyntaxTree Tree { get; private set; }

		public int PositionInSource { get; private set; }
	}
}
