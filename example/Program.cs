using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Veldevik.Scripter;
using Veldevik.Scripter.Debugger;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion;

namespace Veldevik.Scripter.Debugger.Example
{
    /// <summary>
    /// Plays the part of the IDE: writes two small scripts, compiles them, asks for code completion and
    /// scope information, and prints what the debugger answers.
    /// </summary>
    internal static class Program
    {
        private const string CSharpScript = @"using System;
using static System.Math;
namespace Demo
{
    class Program
    {
        static void Main(string[] args)
        {
            int a = 2;
            int b = 3;
            string name = ""world"";
            Console.WriteLine(""script: "" + Max(a, b) + "" "" + name); //@print
        }
    }
}
";

        private const string VisualBasicScript = @"Imports System
Namespace Demo
    Class Program
        Shared Sub Main()
            Dim total As Integer = 41
            Console.WriteLine(""script: "" & (total + 1)) '@print
        End Sub
    End Class
End Namespace
";

        private static string folder;

        private static void Main()
        {
            folder = Path.Combine(Path.GetTempPath(), "VeldevikDebuggerExample");
            Directory.CreateDirectory(folder);

            var csharp = CreateScript("Demo.cs", CSharpScript, ScriptLanguage.CSharp);
            var visualBasic = CreateScript("DemoVb.vb", VisualBasicScript, ScriptLanguage.VisualBasic);
            Compiling(csharp, visualBasic);
            CodeCompletion(csharp, visualBasic);
            ScopeInformation(csharp, visualBasic);
        }

        private static ScriptDebugger CreateScript(string fileName, string code, ScriptLanguage language)
        {
            var file = Path.Combine(folder, fileName);
            File.WriteAllText(file, code);
            var scriptRun = new ScriptRun(new ScriptSource { Files = new[] { file }, RootNamespace = "Samples" }, language);
            return new ScriptDebugger { ScriptRun = scriptRun, GeneratedModulesPath = Path.Combine(folder, "modules") };
        }

        private static int LineOf(ScriptDebugger debugger, string marker)
        {
            var lines = File.ReadAllLines(debugger.ScriptRun.ScriptSource.Files[0]);
            return Array.FindIndex(lines, x => x.Contains("@" + marker)) + 1;
        }

        private static void Compiling(params ScriptDebugger[] debuggers)
        {
            Console.WriteLine("== Compiling");
            foreach (var debugger in debuggers)
            {
                var host = debugger.ScriptRun.ScriptHost;
                host.GenerateModulesOnDisk = true;
                host.ModulesDirectoryPath = debugger.GeneratedModulesPath;
                Console.WriteLine("{0}: compiled {1}, module {2}, PDB {3}", Path.GetFileName(debugger.ScriptRun.ScriptSource.Files[0]),
                    debugger.ScriptRun.Compile(), host.ExecutableModulePath, File.Exists(Path.ChangeExtension(host.ExecutableModulePath, ".pdb")));
            }

            var broken = CreateScript("Broken.cs", "class Program { static void Main() { int x = \"text\"; } }", ScriptLanguage.CSharp);
            broken.StartDebugging();
            Console.WriteLine("Broken.cs: CompileFailed {0}, state {1}", broken.ScriptRun.ScriptHost.CompileFailed, broken.State);
        }

        private static void CodeCompletion(ScriptDebugger csharp, ScriptDebugger visualBasic)
        {
            Console.WriteLine("== Code completion in the watch window");
            foreach (var debugger in new[] { csharp, visualBasic })
            {
                var position = new ExecutionPosition { File = debugger.ScriptRun.ScriptSource.Files[0], Line = LineOf(debugger, "print") };
                var service = debugger.ExpressionEvaluator.GetCodeCompletionService(position, null);
                var typed = debugger == csharp ? "na" : "tot";
                var symbols = service.GetRecommendedSymbols(typed, typed.Length, false)
                    .Where(x => x.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase) || x.Kind == SymbolKind.Keyword)
                    .Select(x => x.Name + " (" + x.Kind + ")").Take(6);
                Console.WriteLine("{0} '{1}': {2}", debugger.ScriptRun.ScriptLanguage, typed, string.Join(", ", symbols));

                const string call = "Math.Max(2, ";
                var info = service.GetParameterInfo(call, call.Length);
                var index = info.Symbols.ToList().FindIndex(x => x.Parameters.Count == 2 && x.Parameters[0].Type == (debugger == csharp ? "int" : "Integer"));
                Console.WriteLine("{0} '{1}': {2} overloads, {3}", debugger.ScriptRun.ScriptLanguage, call, info.Symbols.Count, debugger == csharp
                    ? ParameterInfoRetrieverCSharp.GetFormattedParameterInfoSymbolString(info, index)
                    : ParameterInfoRetrieverVisualBasic.GetFormattedParameterInfoSymbolString(info, index));
            }
        }

        private static void ScopeInformation(params ScriptDebugger[] debuggers)
        {
            Console.WriteLine("== Scope information");
            foreach (var debugger in debuggers)
            {
                var file = debugger.ScriptRun.ScriptSource.Files[0];
                var service = debugger.ScopeResolutionService;
                var position = new Point(0, LineOf(debugger, "print") - 1);
                var parameters = new List<string>();
                Console.WriteLine("{0}: method {1}({2}), type {3}, prefixes [{4}], using static [{5}], relative path {6}",
                    Path.GetFileName(file),
                    service.GetMethodName(file, position, parameters),
                    string.Join(", ", parameters),
                    service.GetEnclosingTypeName(file, position),
                    string.Join(", ", service.GetDirectlyAvailableTypePrefixes(file, position)),
                    string.Join(", ", service.GetUsingStaticTypeNames(file)),
                    service.GetRelativeFilePath(file));
                service.Reset();
            }
        }
    }
}
