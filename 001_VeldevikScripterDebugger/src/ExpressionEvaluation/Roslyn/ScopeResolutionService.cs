/*
 * Answers scope questions for a debugger: given a file and a line/column position, it names the
 * enclosing method and can list its parameters. It can also shorten an absolute file path so that
 * it is relative to the running script's project or script folder. The file extension picks the C#
 * or Visual Basic evaluator. Parsed syntax trees are cached by lower-cased local path and are
 * reused until Reset is called. Source text comes from the debugger's current script run when
 * there is one, and otherwise from disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.Roslyn
{
    class ScopeResolutionService : IScopeResolutionService
    {
        /// <summary>
        /// Can be null; every use goes through the null-conditional operator.
        /// </summary>
        private IScriptDebugger debugger;
        /// <summary>
        /// Keys are lower-cased local paths, so the same file spelled with different letter case
        /// shares one entry.
        /// </summary>
        private IDictionary<string, SyntaxTree> syntaxTrees;

        public ScopeResolutionService(IScriptDebugger debugger)
        {
            this.debugger = debugger;
            syntaxTrees = new Dictionary<string, SyntaxTree>();
        }

        /// <summary>
        /// Cached trees are never refreshed on their own; call this after sources change, otherwise
        /// old trees keep answering.
        /// </summary>
        public void Reset()
        {
            syntaxTrees.Clear();
        }

        //  It will return the name of the containing method or constructor :
        //  <class name>.<method name>
        //
        //  fileName - path to a file, which has a source code
        //
        //  position - line and column in a file, used to find the method
        //  where position is located
        //
        //  parameters - if not null, filled with the method parameters
        //
        //  includeParamNames - indicates whether to include parameter names to
        //  parameter list
        //
        //  includeParamTypes - indicates whether to include parameter types
        //  to parameter list
        public string GetMethodName(string fileName, Point position,
            IList<string> parameters, bool includeParamNames = true,
            bool includeParamTypes = true)
        {
            if (string.IsNullOrEmpty(fileName))
                return string.Empty;

            SyntaxTree syntaxTree = null;
            // fileName must be absolute or a file URI, because Uri rejects a relative path by
            // throwing.
            string path = new Uri(fileName).LocalPath.ToLower();
            bool useCsharpLanguage = false;
            // An unrecognized extension returns before the cache or the file system is touched.
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".cs":
                case ".csx":
                    useCsharpLanguage = true;
                    break;
                case ".vb":
                case ".vbx":
                    useCsharpLanguage = false;
                    break;
                default:
                    return string.Empty;
            }

            // When the tree is not cached and the file does not exist, TryGetValue has left
            // syntaxTree null, so the method ends with an empty string.
            if (!syntaxTrees.TryGetValue(path, out syntaxTree) &&
                new FileInfo(fileName).Exists)
            {
                // Parse file into syntax tree

                string code = debugger?.ScriptRun != null ?
                    debugger.ScriptRun.LoadScript(fileName) :
                    File.ReadAllText(fileName);

                syntaxTree = useCsharpLanguage ?
                    ScopeEvaluatorCSharp.ParseText(fileName, code) :
                    ScopeEvaluatorVisualBasic.ParseText(fileName, code);

                if (syntaxTree != null)
                    syntaxTrees[path] = syntaxTree;
            }

            if (syntaxTree != null)
            {
                // Get node under the position

                var root = syntaxTree.GetRoot();

                int pos = GetPosFromPosition(syntaxTree, position);
                // A position outside the text gives an empty string; pos equal to the end of the
                // text is still accepted.
                if (pos < 0 || pos > root.Span.End)
                    return string.Empty;

                var span = new TextSpan(pos, 0);
                // A zero-width span makes FindNode return the smallest node that contains that
                // point, and the climb to the enclosing method starts from there.
                var node = root.FindNode(span);

                // Get name from the node

                if (useCsharpLanguage)
                {
                    if (parameters != null)
                        ScopeEvaluatorCSharp.ProcessMethodParams(node,
                            parameters, includeParamNames, includeParamTypes);

                    return ScopeEvaluatorCSharp.GetMethodName(node);
                }
                else
                {
                    if (parameters != null)
                        ScopeEvaluatorVisualBasic.ProcessMethodParams(node,
                            parameters, includeParamNames, includeParamTypes);

                    return ScopeEvaluatorVisualBasic.GetMethodName(node);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Null, empty and relative names come back unchanged. The base folder is the project
        /// file's folder if there is a project, otherwise the script file's folder; with neither,
        /// the path is returned as is.
        /// </summary>
        public virtual string GetRelativeFilePath(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return fileName;

            if (!Path.IsPathRooted(fileName))
                return fileName;

            Uri relativePath = null;

            var scriptSource = debugger?.ScriptRun?.ScriptSource;
            if (scriptSource != null)
            {
                // The trailing "/" makes Uri treat the folder as a directory, so MakeRelativeUri
                // resolves against the folder itself and not against its parent.
                if (scriptSource.HasProject)
                    relativePath = new Uri(Path.GetDirectoryName(
                        scriptSource.ProjectFileName) + "/");
                else if (scriptSource.HasScriptFile)
                    relativePath = new Uri(Path.GetDirectoryName(scriptSource.ScriptFile) +
                        "/");
            }

            string path = fileName;
            if (!string.IsNullOrEmpty(path) && relativePath != null)
            {
                // relativeTo and path can be at same folder, in this case
                // Uri.MakeRelativeUri will remove both folder names from path result

                if (string.Compare(Path.GetDirectoryName(relativePath.LocalPath),
                    Path.GetDirectoryName(path),
                    true) == 0)
                {
                    path = Path.GetFileName(path);
                }
                else
                {
                    // Different folders give a URI-style result with forward slashes: base
                    // C:\proj\ and file C:\proj\sub\a.cs give "sub/a.cs", and C:\other\b.cs gives
                    // "../other/b.cs".
                    var result = relativePath.MakeRelativeUri(new Uri(path)).ToString();
                    path = path.Replace(path, result);
                }
            }

            return path;
        }

        private int GetPosFromPosition(SyntaxTree tree, Point position)
        {
            var source = tree?.GetText();
            if (source != null && position.Y >= 0 && position.Y < source.Lines.Count)
            {
                int pos = source.Lines.GetPosition(
                    new LinePosition(position.Y, position.X));
                if (pos >= 0 && pos <= source.Length)
                {
                    return pos;
                }
            }

            return -1;
        }
    }
}
