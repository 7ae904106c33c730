/*
 * Builds Roslyn syntax and semantic data for an expression typed while a script is paused, by
 * inserting the expression into the script's text right after the current execution line so it is
 * analyzed in that scope. One path patches the host's own workspace document just long enough to
 * take a semantic model and then restores it. The other copies the host's compilation into a new
 * AdhocWorkspace. Both compile the script first when neither this instance nor the host reports it
 * compiled. Both return a SyntaxData holding the document, the model, the patched tree and the
 * caret position mapped into that tree.
 */
using System;
using System.Linq;

using Veldevik.Scripter.Roslyn;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
    public class SyntaxDataProvider
    {
        private ExecutionPosition? executionPosition;
        private IScriptRun scriptRun;

        /// <summary>
        /// Set from the result of Compile, so a failed compile is attempted again on the next call.
        /// </summary>
        private bool scriptCompiled;
        
        public SyntaxDataProvider(IScriptRun scriptRun, ExecutionPosition? executionPosition)
        {
            this.scriptRun = scriptRun;
            this.executionPosition = executionPosition;
        }

        /// <summary>
        /// Falls back to C# script when no run is attached.
        /// </summary>
        public ScriptLanguage ScriptLanguage => scriptRun == null ? ScriptLanguage.CSharpScript : scriptRun.ScriptLanguage;

        public virtual SyntaxData? PrepareSyntaxDataForWorkspace(string expressionToEvaluate, int positionInExpression)
        {
            // Only a RoslynScriptHost exposes a workspace and a compilation; any other host, or a
            // null run, yields null.
            if (!(scriptRun?.ScriptHost is RoslynScriptHost host))
                return null;

            if (!scriptCompiled && !host.Compiled)
            {
                scriptCompiled  = host.Compile(false, true, true);
            }

            var workspace = host.Workspace;

            if (workspace == null)
                return null;
            
            var solution = workspace.CurrentSolution;

            if (solution == null)
                return null;

            // The document is matched by the file of the current execution position, and the first
            // match is used.
            var docId = solution.GetDocumentIdsWithFilePath(executionPosition.File).FirstOrDefault();

            if (docId == null)
                return null;

            var document = solution.GetDocument(docId);

            if (document == null)
                return null;

            var tree = document.GetSyntaxTreeAsync().Result;
            var textOfScriptFile = tree.GetText();

            var textOfScriptFileLength = textOfScriptFile.Lines[executionPosition.Line - 1].Span.End;

            var addedText = "\n" + expressionToEvaluate + "\n";
            var textWithAddedExpression = textOfScriptFile.WithChanges(
                new TextChange(new TextSpan(textOfScriptFileLength, 0), addedText));            

            var treeWithAddedExpression = tree.WithChangedText(textWithAddedExpression);

            // The +1 skips the leading newline. With insertion at 40 and the caret at offset 5 in
            // the expression, the position is 46.
            var positionInTree = textOfScriptFileLength + positionInExpression + 1;

            // The patched root stays in the workspace only while the semantic model is taken.
            ApplySolutionChanges(workspace, s => s.WithDocumentSyntaxRoot(
                document.Id, treeWithAddedExpression.GetRoot()));

            document = workspace.CurrentSolution.GetDocument(docId);
            var semanticModel = document?.GetSemanticModelAsync().Result;
            // Puts the original tree back so the host's workspace again holds the unchanged
            // script.
            ApplySolutionChanges(workspace, s => s.WithDocumentSyntaxRoot(docId, tree.GetRoot()));

            // No workspace is returned here, unlike the compilation path, which returns its own
            // AdhocWorkspace.
            return new SyntaxData(host, null, document, semanticModel, treeWithAddedExpression, positionInTree);
        }

        public virtual SyntaxData? PrepareSyntaxDataForCompilation(string expressionToEvaluate, int positionInExpression, bool allDocuments = false)
        {
            if (!(scriptRun?.ScriptHost is RoslynScriptHost host))
                return null;

            if (!scriptCompiled && !host.Compiled)
            {
                scriptCompiled  = host.Compile(false, true, true);
            }

            var compilation = host.Compilation;

            if (compilation == null)
                return null;

            var fileName = executionPosition.File;
            // The tree is matched by file path, ignoring case.
            var tree = compilation.SyntaxTrees.FirstOrDefault(x =>
                string.Equals(
                    x.FilePath,
                    fileName,
                    StringComparison.OrdinalIgnoreCase));

            if (tree == null)
                return null;

            var textOfScriptFile = tree.GetText();
            var textOfScriptFileLength = textOfScriptFile.Lines[executionPosition.Line - 1].Span.End;

            var addedText = "\n" + expressionToEvaluate + "\n";
           
            var textWithAddedExpression = textOfScriptFile.WithChanges(
                new TextChange(new TextSpan(textOfScriptFileLength, 0), addedText));
            
            var positionInTree = textOfScriptFileLength + positionInExpression + 1;
            
            // A separate workspace with one project that carries the compilation's references, so
            // the host's workspace is not modified.
            var workspace = new AdhocWorkspace();
            var projectId = ProjectId.CreateNewId();

            ApplySolutionChanges(workspace, s => s.AddProject(
                projectId, "tempProject.csproj", "tempProject.csproj",
                GetLanguageName(executionPosition.File)));
            ApplySolutionChanges(workspace, s => s.AddMetadataReferences(projectId, compilation.References));
            var docId = DocumentId.CreateNewId(projectId, fileName);

            ApplySolutionChanges(workspace, s => s.AddDocument(
                docId, fileName, textWithAddedExpression,
                filePath: fileName));

            // Adds every other script tree so the model can resolve declarations from those files.
            // Otherwise only the patched file is present.
            if (allDocuments)
            {
                foreach (var item in compilation.SyntaxTrees)
                {
                    var path = item.FilePath;
                    if (item != tree)
                    {
                        var id = DocumentId.CreateNewId(projectId, path);
                        var text = item.GetText();

                        ApplySolutionChanges(workspace, s => s.AddDocument(
                            id, path, text,
                            filePath: path));
                    }
                }
            }

            var document = workspace.CurrentSolution?.GetDocument(docId);
            var treeWithAddedExpression = document?.GetSyntaxTreeAsync().Result;
            var semanticModel = document?.GetSemanticModelAsync().Result;

            return new SyntaxData(host, workspace, document, semanticModel, treeWithAddedExpression, positionInTree);
        }

        /// <summary>
        /// Repeats until TryApplyChanges succeeds, and each attempt rebuilds the change from the
        /// workspace's latest CurrentSolution.
        /// </summary>
        private void ApplySolutionChanges(Workspace workspace, Func<Solution, Solution> action)
        {
            var solution = workspace.CurrentSolution;

            bool changed;

            do
            {
                var newSolution = action(solution);
                changed = workspace.TryApplyChanges(newSolution);
                solution = workspace.CurrentSolution;

            } while (!changed);
        }

        private string GetLanguageName(string fileName)
        {
            var ext = System.IO.Path.GetExtension(fileName);
            // Only a ".vb" extension, in any case, selects Visual Basic; any other extension, or
            // none, gives C#.
            var isVb = String.Compare(ext, ".vb", ignoreCase: true) == 0;
            return isVb ? LanguageNames.VisualBasic : LanguageNames.CSharp;
        }
    }
}
