/*
 * Resolves scope details for a position in a C# or Visual Basic script file: the enclosing method
 * name and parameters, the namespaces and imports in scope, the using static types and the
 * enclosing type. Most public methods follow the same path. They pick the language from the file
 * extension and fetch a parsed syntax tree from a per-instance cache. Where a position is
 * involved, they turn the zero-based line and column point into a character offset, find the
 * syntax node covering it and hand that node to the language-specific evaluator. Trees stay cached
 * until Reset clears the dictionary, and every access to it happens under a lock on the dictionary
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Veldevik.Scripter.Debugger;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.Roslyn
{
    /// <summary>
    /// Provides methods to resolve scope-related information from files.
    /// </summary>
    [Customizable]
    internal class ScopeResolutionService : IScopeResolutionService
    {
        private IScriptDebugger debugger;
        /// <summary>
        /// Parsed trees keyed by the lowercased local path built in TryGetSyntaxTree. This
        /// dictionary also serves as the lock object. A cached tree is not re-read when the file
        /// changes on disk; only Reset drops it.
        /// </summary>
        private IDictionary<string, SyntaxTree> syntaxTrees;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScopeResolutionService"/> class.
        /// </summary>
        /// <param name="debugger">The debugger instance to use.</param>
        public ScopeResolutionService(IScriptDebugger debugger)
        {
            this.debugger = debugger;
            this.syntaxTrees = new Dictionary<string, SyntaxTree>();
        }

        /// <inheritdoc />
        public void Reset()
        {
            // Takes the same lock as TryGetSyntaxTree, so clearing cannot interleave with a lookup
            // followed by an insert.
            lock (this.syntaxTrees)
            {
                this.syntaxTrees.Clear();
            }
        }

        /// <inheritdoc />
        public string GetMethodName(string fileName, System.Drawing.Point position, IList<string> parameters, bool includeParamNames = true, bool includeParamTypes = true)
        {
            // A null or empty name gives an empty method name before any extension or path
            // handling.
            if (String.IsNullOrEmpty(fileName))
            {
                return String.Empty;
            }

            bool isCSharp;
            if (!TryDetectLanguage(fileName, out isCSharp))
            {
                return String.Empty;
            }

            SyntaxTree tree = TryGetSyntaxTree(fileName, isCSharp);

            if (tree != null)
            {
                SyntaxNode root = tree.GetRoot();
                int pos = GetPosFromPosition(tree, position);

                // Offsets up to and including root.Span.End are accepted, so a caret placed right
                // after the last character still maps to a node; -1 from GetPosFromPosition means
                // the point could not be mapped.
                if (pos < 0 || pos > root.Span.End)
                {
                    return String.Empty;
                }

                TextSpan span = new TextSpan(pos, 0);
                SyntaxNode node = root.FindNode(span);

                if (isCSharp)
                {
                    // When a list is supplied, it is handed to the evaluator together with the two
                    // flags; passing null skips parameter processing and returns only the name.
                    if (parameters != null)
                    {
                        ScopeEvaluatorCSharp.ProcessMethodParams(node, parameters, includeParamNames, includeParamTypes);
                    }

                    return ScopeEvaluatorCSharp.GetMethodName(node);
                }
                else
                {
                    if (parameters != null)
                    {
                        ScopeEvaluatorVisualBasic.ProcessMethodParams(node, parameters, includeParamNames, includeParamTypes);
                    }

                    return ScopeEvaluatorVisualBasic.GetMethodName(node);
                }
            }

            return String.Empty;
        }

        /// <inheritdoc />
        public string[] GetDirectlyAvailableTypePrefixes(string fileName, Point position)
        {
            // The same empty array is returned for every early exit below.
            string[] result = new string[] { };

            bool isCSharp;
            if (!TryDetectLanguage(fileName, out isCSharp))
            {
                return result;
            }

            var syntaxTree = TryGetSyntaxTree(fileName, isCSharp);

            if (syntaxTree == null)
            {
                return result;
            }

            var root = syntaxTree.GetRoot();
            var pos = GetPosFromPosition(syntaxTree, position);
            if (pos < 0)
            {
                return result;
            }

            var node = root.FindNode(new TextSpan(pos, 0));

            if (isCSharp)
            {
                // For C#, the enclosing namespaces come first, followed by the namespaces from the
                // file's using directives.
                return ScopeEvaluatorCSharp.GetAllEnclosingNamespaces(node).Concat(
                ScopeEvaluatorCSharp.GetAllUsingDirectiveNamespaces(root)).ToArray();
            }
            else
            {
                // With an active script run, its root namespace is passed, and the script source's
                // project-level imports go between the enclosing namespaces and the file's Imports
                // statements; without a run, an empty root namespace is used and only file Imports
                // are added.
                if (debugger.ScriptRun != null)
                {
                    return ScopeEvaluatorVisualBasic.GetAllEnclosingNamespaces(node, debugger.ScriptRun.ScriptSource.RootNamespace).Concat(
                        debugger.ScriptRun.ScriptSource.Imports).Concat(
                        ScopeEvaluatorVisualBasic.GetAllImportsStatementNamespaces(root)).ToArray();
                }
                else
                {
                    return ScopeEvaluatorVisualBasic.GetAllEnclosingNamespaces(node, string.Empty).Concat(
                        ScopeEvaluatorVisualBasic.GetAllImportsStatementNamespaces(root)).ToArray();
                }
            }
        }

        /// <inheritdoc />
        public string[] GetUsingStaticTypeNames(string fileName)
        {
            string[] result = new string[] { };

            bool isCSharp;
            if (!TryDetectLanguage(fileName, out isCSharp))
            {
                return result;
            }

            var syntaxTree = TryGetSyntaxTree(fileName, isCSharp);

            if (syntaxTree == null)
            {
                return result;
            }

            var root = syntaxTree.GetRoot();

            if (isCSharp)
            {
                return ScopeEvaluatorCSharp.GetUsingStaticTypeNames(root).ToArray();
            }
            else
            {
                // Visual Basic files always give an empty array here.
                return new string[] { };
            }
        }

        /// <inheritdoc />
        public string GetEnclosingTypeName(string fileName, Point position)
        {
            bool isCSharp;
            if (!TryDetectLanguage(fileName, out isCSharp))
            {
                return null;
            }

            var syntaxTree = TryGetSyntaxTree(fileName, isCSharp);

            if (syntaxTree == null)
            {
                return null;
            }

            var root = syntaxTree.GetRoot();
            var pos = GetPosFromPosition(syntaxTree, position);
            if (pos < 0)
            {
                return null;
            }

            var node = root.FindNode(new TextSpan(pos, 0));

            if (isCSharp)
            {
                return ScopeEvaluatorCSharp.GetEnclosingTypeName(node);
            }
            else
            {
                // The root namespace comes from the active script run, or an empty string when
                // there is none.
                return ScopeEvaluatorVisualBasic.GetEnclosingTypeName(
                    node,
                    debugger.ScriptRun != null ? debugger.ScriptRun.ScriptSource.RootNamespace : string.Empty);
            }
        }

        /// <inheritdoc />
        public virtual string GetRelativeFilePath(string fileName)
        {
            // The null-conditional chain passes a null script source when there is no debugger or
            // no script run.
            return ScriptFilePathService.GetRelativeFilePath(this.debugger?.ScriptRun?.ScriptSource, fileName);
        }

        /// <summary>
        /// Matching is case-insensitive because of ToLowerInvariant, so "Main.CSX" gives ".csx" and
        /// counts as C#. Any extension other than the four listed returns false, with isCSharp left
        /// false.
        /// </summary>
        private static bool TryDetectLanguage(string fileName, out bool isCSharp)
        {
            isCSharp = false;
            string extension = Path.GetExtension(fileName).ToLowerInvariant();

            switch (extension)
            {
                case ".cs":
                case ".csx":
                    isCSharp = true;
                    return true;
                case ".vb":
                case ".vbx":
                    isCSharp = false;
                    return true;
            }

            return false;
        }

        private SyntaxTree TryGetSyntaxTree(string fileName, bool isCSharp)
        {
            // The key is the local path in lower case, so two spellings of a path that differ only
            // in case share one cached tree.
            string file = new Uri(fileName).LocalPath.ToLower();

            lock (this.syntaxTrees)
            {
                // Parsing happens only on a cache miss for a file that exists. For a missing file,
                // tree keeps the default null from TryGetValue and nothing is stored, so the next
                // call tries again.
                if (!this.syntaxTrees.TryGetValue(file, out SyntaxTree tree) && new System.IO.FileInfo(fileName).Exists)
                {
                    // Text is loaded through the active script run when there is one; otherwise it
                    // is read straight from disk.
                    string text =
                        debugger != null && debugger.ScriptRun != null ? debugger.ScriptRun.LoadScript(fileName)
                        : File.ReadAllText(fileName);

                    tree = isCSharp ? ScopeEvaluatorCSharp.ParseText(fileName, text) : ScopeEvaluatorVisualBasic.ParseText(fileName, text);
                    // Only non-null parse results are cached, so a failed parse is retried on the
                    // next call.
                    if (tree != null)
                    {
                        this.syntaxTrees[file] = tree;
                    }
                }

                return tree;
            }
        }

        private int GetPosFromPosition(SyntaxTree tree, Point position)
        {
            // Waits synchronously for the tree's source text; a null tree gives a null text and
            // ends in -1.
            var sourceText = tree?.GetTextAsync().Result;

            if (sourceText != null)
            {
                // Y is the zero-based line and X the zero-based column. For example, Y=2 and X=4
                // on text whose third line starts at offset 30 gives 34. A line outside the text
                // gives -1.
                if (position.Y >= 0 && position.Y < sourceText.Lines.Count)
                {
                    int targetPosition = sourceText.Lines.GetPosition(
                        new LinePosition(position.Y, position.X));  // 0 based
                    // The offset must lie between 0 and the text length inclusive; anything else
                    // falls through to -1, which callers treat as "no position".
                    if (targetPosition >= 0 && targetPosition <= sourceText.Length)
                    {
                        return targetPosition;
                    }
                }
            }

            return -1;
        }
    }
}
