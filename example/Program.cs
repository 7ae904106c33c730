/*
 * Drives the debugger library the way an IDE would, using small scripts written into a temp
 * folder, and prints each answer. Main runs the sections in a fixed order: compiling, code
 * completion, scope information, debugging, evaluation, break/stop/attach, housekeeping and remote
 * control. The Demo.cs session carries its breakpoints and event count from one section to the
 * next. Most sections follow each command with ExampleSession.WaitForStop or WaitForEnd, so the
 * next command is issued only once the debuggee is paused or has ended. The remote section starts
 * a second copy of this program with --script-process, and Main routes that copy to
 * RunScriptProcess.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion;

namespace Veldevik.Scripter.Debugger.Example
{
    /// <summary>
    /// Plays the part of the IDE on small scripts: compiles them, asks for code completion and scope
    /// information, debugs them, and prints what the debugger answers.
    /// </summary>
    internal static class Program
    {
        private const string CSharpScript = @"using System;
using System.Collections.Generic;
using System.Threading;
using static System.Math;
namespace Demo
{
    class Person
    {
        public string Name = ""Ada"";
        public int Age { get; set; } = 36;
    }

    class Program
    {
        static int Square(int x)
        { //@enterSquare
            int result = x * x; //@square
            return result;
        }

        static void Main(string[] args)
        {
            int a = 2;
            int b = Square(a); //@b
            int c = a + b; //@c
            string name = ""world""; //@name
            var person = new Person();
            var numbers = new[] { 1, 2, 3 };
            var list = new List<int> { 4, 5 };
            var worker = new Thread(() =>
            {
                Console.WriteLine(""script: worker "" + Square(3)); //@worker
            });
            worker.Start();
            worker.Join(); //@join
            Console.WriteLine(""script: "" + Max(a, b) + "" "" + name + "" "" + c); //@print
            System.Diagnostics.Debugger.Log(0, ""demo"", ""script: done"");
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

        /// <summary>
        /// The loop never ends by itself, so Break, evaluation while running and StopDebuggingAsync
        /// always have a running debuggee to act on.
        /// </summary>
        private const string LoopScript = @"using System.Threading;
class Program
{
    static void Main()
    {
        int counter = 0;
        while (true)
        {
            counter++; //@loop
            Thread.Sleep(5);
        }
    }
}
";

        /// <summary>
        /// Marks a command line that makes this program act as the script process: the flag, then
        /// the pipe name, then the script path.
        /// </summary>
        private const string ScriptProcessArgument = "--script-process";

        /// <summary>
        /// Ends by itself after 20 sleeps of 50 ms, about one second. RemoteControl's first run can
        /// therefore finish on its own, while the second is stopped with StopScript.
        /// </summary>
        private const string FinishingScript = @"using System.Threading;
class Program
{
    static void Main()
    {
        for (int i = 0; i < 20; i++)
        {
            Thread.Sleep(50);
        }
    }
}
";

        /// <summary>
        /// Set first thing in Main and used by every section as the place where scripts and modules
        /// are written.
        /// </summary>
        private static string folder;

        private static void Main(string[] args)
        {
            folder = Path.Combine(Path.GetTempPath(), "VeldevikDebuggerExample");
            Directory.CreateDirectory(folder);
            // A child started by StartScriptProcess gets exactly three arguments, so it takes this
            // branch and never runs the demo sections.
            if (args.Length == 3 && args[0] == ScriptProcessArgument)
            {
                RunScriptProcess(args[1], args[2]);
                return;
            }

            // These two sessions are reused by later sections, so breakpoints set in Debugging are
            // still present in Housekeeping.
            var csharp = new ExampleSession(folder, "Demo.cs", CSharpScript, ScriptLanguage.CSharp);
            var visualBasic = new ExampleSession(folder, "DemoVb.vb", VisualBasicScript, ScriptLanguage.VisualBasic);
            Compiling(csharp, visualBasic);
            CodeCompletion(csharp, visualBasic);
            ScopeInformation(csharp, visualBasic);
            Debugging(csharp);
            Evaluation();
            BreakStopAndAttach();
            Housekeeping(csharp);
            RemoteControl();
        }

        private static void Compiling(params ExampleSession[] sessions)
        {
            Console.WriteLine("== Compiling");
            foreach (var session in sessions)
            {
                var host = session.Debugger.ScriptRun.ScriptHost;
                // With modules generated on disk in the debugger's GeneratedModulesPath, the
                // printed module path and the PDB check (the same path with a .pdb extension) both
                // refer to that folder.
                host.GenerateModulesOnDisk = true;
                host.ModulesDirectoryPath = session.Debugger.GeneratedModulesPath;
                ExampleSession.Print("{0}: compiled {1}, module {2}, PDB {3}", Path.GetFileName(session.File), session.Debugger.ScriptRun.Compile(),
                    host.ExecutableModulePath, File.Exists(Path.ChangeExtension(host.ExecutableModulePath, ".pdb")));
            }

            // Assigning a string to an int does not compile. StartDebugging is therefore not
            // followed by a wait; CompileFailed and State are read right after it.
            var broken = new ExampleSession(folder, "Broken.cs", "class Program { static void Main() { int x = \"text\"; } }", ScriptLanguage.CSharp);
            broken.Debugger.StartDebugging();
            ExampleSession.Print("Broken.cs: CompileFailed {0}, state {1}", broken.Debugger.ScriptRun.ScriptHost.CompileFailed, broken.Debugger.State);
        }

        private static void CodeCompletion(ExampleSession csharp, ExampleSession visualBasic)
        {
            Console.WriteLine("== Code completion in the watch window");
            foreach (var session in new[] { csharp, visualBasic })
            {
                var language = session.Debugger.ScriptRun.ScriptLanguage;
                // Completion is requested at the print marker's line, where the locals of Main are
                // in scope.
                var position = new ExecutionPosition { File = session.File, Line = session.Line("print") };
                var service = session.Debugger.ExpressionEvaluator.GetCodeCompletionService(position, null);
                // A partial name typed into the watch window: "na" matches name in C#, "tot"
                // matches total in Visual Basic.
                var typed = session == csharp ? "na" : "tot";
                // Keeps symbols whose names start with the typed text, ignoring case, plus all
                // keywords, and prints at most the first five.
                var symbols = service.GetRecommendedSymbols(typed, typed.Length, false)
                    .Where(x => x.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase) || x.Kind == SymbolKind.Keyword)
                    .Select(x => x.Name + " (" + x.Kind + ")").Take(5);
                ExampleSession.Print("{0} '{1}': {2}, ...", language, typed, string.Join(", ", symbols));

                // The text ends right after the first argument, so the parameter info is for a
                // call whose second argument is being typed.
                const string call = "Math.Max(2, ";
                var info = service.GetParameterInfo(call, call.Length);
                // Selects the two-parameter overload whose first parameter is int (Integer in
                // Visual Basic), so the formatter highlights that overload. If none matches,
                // FindIndex gives -1.
                var index = info.Symbols.ToList().FindIndex(x => x.Parameters.Count == 2 && x.Parameters[0].Type == (session == csharp ? "int" : "Integer"));
                ExampleSession.Print("{0} '{1}': {2} overloads, {3}", language, call, info.Symbols.Count, session == csharp
                    ? ParameterInfoRetrieverCSharp.GetFormattedParameterInfoSymbolString(info, index)
                    : ParameterInfoRetrieverVisualBasic.GetFormattedParameterInfoSymbolString(info, index));
            }
        }

        private static void ScopeInformation(params ExampleSession[] sessions)
        {
            Console.WriteLine("== Scope information");
            foreach (var session in sessions)
            {
                var service = session.Debugger.ScopeResolutionService;
                var position = new Point(0, session.Line("print") - 1);
                // GetMethodName fills this list with the method's parameters, which are printed
                // next to the method name.
                var parameters = new List<string>();
                ExampleSession.Print("{0}: method {1}({2}), type {3}, prefixes [{4}], using static [{5}], relative path {6}",
                    Path.GetFileName(session.File),
                    service.GetMethodName(session.File, position, parameters),
                    string.Join(", ", parameters),
                    service.GetEnclosingTypeName(session.File, position),
                    string.Join(", ", service.GetDirectlyAvailableTypePrefixes(session.File, position)),
                    string.Join(", ", service.GetUsingStaticTypeNames(session.File)),
                    service.GetRelativeFilePath(session.File));
                service.Reset();
            }
        }

        private static void Debugging(ExampleSession session)
        {
            Console.WriteLine("== Debugging Demo.cs: breakpoints, stepping, call stack, set next statement, run to cursor, threads");
            var debugger = session.Debugger;
            // Breakpoints are indexed in the order they are added: [0] is @b, [1] is @print and
            // [2] is @worker. The lines at 280, 304 and 313 rely on that order.
            debugger.Breakpoints.AddBreakpoint(session.File, session.Line("b"));
            debugger.Breakpoints.AddBreakpoint(session.File, session.Line("print"));
            debugger.Breakpoints.AddBreakpoint(session.File, session.Line("worker"));
            debugger.Breakpoints.Breakpoints[2].Enabled = false;
            Console.WriteLine("StartDebugging, breakpoints at lines {0}, disabled {1}", string.Join(", ", debugger.Breakpoints.Breakpoints.Select(x => x.LineNumber)), session.Line("worker"));
            debugger.StartDebugging();
            // Main stops at the @b line, before Square is called.
            session.WaitForStop();

            Console.WriteLine("StepInto, StepOver");
            // Each step is followed by WaitForStop, so the next command is sent only after the
            // step has ended in a pause.
            debugger.StepInto();
            session.WaitForStop();
            debugger.StepOver();
            session.WaitForStop();
            var frames = debugger.GetStackFramesAsync().Result.Frames;
            Console.WriteLine("call stack: {0}", string.Join(" | ", frames.Select(x => x.Name + (x.IsTop ? " (top)" : string.Empty))));
            // frames[1] is the frame below the top one, the caller of the method paused in.
            debugger.SwitchToStackFrame(frames[1]);
            Console.WriteLine("StepOut");
            debugger.StepOut();
            session.WaitForStop();

            // The first target lies in Square, a different method from the one paused in, and only
            // its ErrorMessage is printed. The second target moves execution past c = a + b.
            var failed = debugger.TrySetNextStatementAsync(session.Line("square")).Result;
            Console.WriteLine("set next statement to line {0} (in Square): {1}", session.Line("square"), failed.ErrorMessage);
            Console.WriteLine("set next statement to line {0}, skipping c = a + b: {1}", session.Line("name"),
                debugger.TrySetNextStatementAsync(session.Line("name")).Result.IsSuccess);
            // A successful move raises ExecutionStopped. Taking that event here keeps the queue
            // from handing this stop to the wait after Continue.
            session.WaitForStop();

            Console.WriteLine("enable the breakpoint at line {0}, Continue", session.Line("worker"));
            debugger.Breakpoints.Breakpoints[2].Enabled = true;
            // With @worker enabled, the worker thread stops in its lambda while Main is blocked in
            // worker.Join.
            debugger.Continue();
            session.WaitForStop();
            var threads = debugger.GetThreadsAsync().Result.Threads;
            Console.WriteLine("threads: {0}", string.Join(" | ", threads.Select(x => x.ThreadId + " at line " + x.Line + (x.IsActive ? " (active)" : string.Empty))));
            // Switches to a thread other than the one that stopped. First throws if every listed
            // thread is active.
            debugger.ActivateThread(threads.First(x => !x.IsActive).ThreadId);
            Console.WriteLine("position of the activated thread: line {0}", debugger.GetExecutionPositionAsync().Result.Line);

            Console.WriteLine("remove the breakpoint at line {0}, run to cursor at that line", session.Line("print"));
            // Removing index 1 drops the @print breakpoint, so the next stop there comes only from
            // the run-to-position breakpoint.
            debugger.Breakpoints.RemoveBreakpoint(debugger.Breakpoints.Breakpoints[1]);
            debugger.SetRunToPositionBreakpoint(new RunToPositionBreakpoint { FilePath = session.File, LineNumber = session.Line("print") });
            debugger.Continue();
            session.WaitForStop();
            Console.WriteLine("Continue");
            debugger.Continue();
            // No breakpoint is left on the remaining path, so the script runs to its end and
            // DebuggingStopped fires.
            session.WaitForEnd();
        }

        private static void Evaluation()
        {
            Console.WriteLine("== Variables and expression evaluation in Watch.cs, paused at the line that prints");
            // A fresh session on a copy of the C# script, paused at @print, where every local of
            // Main has been assigned.
            var session = new ExampleSession(folder, "Watch.cs", CSharpScript, ScriptLanguage.CSharp);
            var debugger = session.Debugger;
            var evaluator = debugger.ExpressionEvaluator;
            debugger.Breakpoints.AddBreakpoint(session.File, session.Line("print"));
            debugger.StartDebugging();
            session.WaitForStop();
            Console.WriteLine("variables in scope: {0}", string.Join(", ", debugger.GetVariablesInScopeAsync().Result.VariableNames));
            // Covers locals, arithmetic, fields, method calls, a static method, PI through the
            // script's using static System.Math, array and list indexing, and the malformed "a +*
            // ", whose error result Show prints.
            foreach (var expression in new[] { "a", "a + b", "person.Name", "name.ToUpper()", "Math.Max(a, b)", "PI", "numbers[1]", "list[1]", "a +* " })
            {
                Console.WriteLine("{0} = {1}", expression, Show(evaluator.EvaluateExpressionAsync(expression).Result));
            }

            foreach (var expression in new[] { "person", "numbers", "list" })
            {
                Console.WriteLine("children of {0}: {1}", expression,
                    string.Join(", ", evaluator.EvaluateChildrenAsync(expression).Result.Select(x => x.Name + " = " + Show(x))));
            }

            // The print line has not run yet, so the values set here show up in the script's own
            // output. With a = 2 and b = 4 it prints "script: 4 debugger 100".
            Console.WriteLine("set c = 100: {0}; set name = \"debugger\": {1}", Show(evaluator.SetExpressionValueAsync("c", "100").Result),
                Show(evaluator.SetExpressionValueAsync("name", "\"debugger\"").Result));
            // Single throws unless exactly one result comes back for the one request. ExpandValues
            // asks for person's members, which are printed as Children.
            var legacy = debugger.EvaluateExpressionsAsync(new[] { new ExpressionEvaluation.ExpressionEvaluationRequest("person") { ExpandValues = true } }).Result.Single();
            Console.WriteLine("legacy evaluation of person: {0} {1}, children {2}", legacy.Result.Type, legacy.Result.Value,
                string.Join(", ", legacy.Children.Select(x => x.Expression + " = " + x.Value)));
            Console.WriteLine("Continue: the script prints the values set");
            debugger.Continue();
            session.WaitForEnd();

            Console.WriteLine("== Evaluation in DemoVb.vb, paused at the line that prints");
            var visualBasic = new ExampleSession(folder, "WatchVb.vb", VisualBasicScript, ScriptLanguage.VisualBasic);
            visualBasic.Debugger.Breakpoints.AddBreakpoint(visualBasic.File, visualBasic.Line("print"));
            visualBasic.Debugger.StartDebugging();
            visualBasic.WaitForStop();
            foreach (var expression in new[] { "total * 2", "Math.Max(total, 50)", "total.ToString().Length" })
            {
                Console.WriteLine("{0} = {1}", expression, Show(visualBasic.Debugger.ExpressionEvaluator.EvaluateExpressionAsync(expression).Result));
            }

            visualBasic.Debugger.Continue();
            visualBasic.WaitForEnd();

            Console.WriteLine("== An unhandled exception");
            // No breakpoint is set: the unhandled InvalidOperationException is what stops the
            // script, and WaitForStop returns that stop.
            var throwing = new ExampleSession(folder, "Throw.cs",
                "class Program { static void Main() { var text = \"broken\"; throw new System.InvalidOperationException(text); } }", ScriptLanguage.CSharp);
            throwing.Debugger.StartDebugging();
            throwing.WaitForStop();
            // Only the first line of the shown value is printed.
            Console.WriteLine("$exception = {0}", Show(throwing.Debugger.ExpressionEvaluator.EvaluateCurrentExceptionAsync().Result).Split('\n')[0]);
            var exception = throwing.Debugger.EvaluateCurrentExceptionAsync().Result;
            // Single throws unless exactly one child has the expression "Message".
            Console.WriteLine("legacy $exception: {0}, Message = {1}", exception.Result.Type, exception.Children.Single(x => x.Expression == "Message").Value);
            // Ends the paused session. WaitForEnd then consumes the DebuggingStopped event so that
            // it is not left in the queue.
            throwing.Debugger.StopDebuggingAsync().Wait();
            throwing.WaitForEnd();
        }

        private static string Show(ExpressionEvaluation.EvaluationResult result)
        {
            switch (result)
            {
                case ExpressionEvaluation.ValueEvaluationResult value:
                    // Only field and property results add visibility and kind; person.Name, a
                    // field, would show them after its type name.
                    var member = value.Metadata.Kind == ExpressionEvaluation.EvaluatedMemberKind.Field || value.Metadata.Kind == ExpressionEvaluation.EvaluatedMemberKind.Property;
                    return string.Format("{0} ({1}{2})", value.ValueString, value.Metadata.TypeFullName,
                        member ? ", " + value.Metadata.Visibility + " " + value.Metadata.Kind : string.Empty);
                case ExpressionEvaluation.GroupEvaluationResult group:
                    return "[" + group.Name + "]";
                default:
                    // Any result type other than the three handled makes this cast throw
                    // InvalidCastException.
                    return "error: " + ((ExpressionEvaluation.ErrorEvaluationResult)result).ErrorMessage;
            }
        }

        private static void BreakStopAndAttach()
        {
            Console.WriteLine("== Break and stop a script that loops; attach");
            var session = new ExampleSession(folder, "Loop.cs", LoopScript, ScriptLanguage.CSharp);
            // BreakOnStart gives a first stop before the loop runs, which must be taken before
            // Continue.
            session.Debugger.StartDebugging(new StartDebuggingOptions { BreakOnStart = true });
            session.WaitForStop();
            session.Debugger.Continue();
            // Lets the loop run for a while so that Break interrupts a running script rather than
            // one just resumed.
            Thread.Sleep(300);
            Console.WriteLine("Break");
            session.Debugger.Break();
            session.WaitForStop();
            session.Debugger.Continue();
            Thread.Sleep(100);
            // Evaluates while the debuggee is running; whatever result comes back is printed.
            Console.WriteLine("evaluate counter while running: {0}", Show(session.Debugger.ExpressionEvaluator.EvaluateExpressionAsync("counter").Result));
            Console.WriteLine("StopDebuggingAsync while running");
            session.Debugger.StopDebuggingAsync().Wait();
            session.WaitForEnd();

            // Starts "sleep 1", a process that exits after one second. WaitForEnd then returns
            // once debugging of the attached process stops.
            using (var process = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false }))
            {
                var watcher = new ExampleSession(folder, "Loop.cs", LoopScript, ScriptLanguage.CSharp);
                Console.WriteLine("AttachToProcessAsync({0}), a process that ends after a second", process.Id);
                watcher.Debugger.AttachToProcessAsync(process.Id).Wait();
                watcher.WaitForEnd();
            }

            try
            {
                // int.MaxValue is used as a process id that no running process has. Wait wraps the
                // failure in an AggregateException, and GetBaseException unwraps it to print the
                // underlying message.
                new ScriptDebugger().AttachToProcessAsync(int.MaxValue).Wait();
            }
            catch (AggregateException ex)
            {
                Console.WriteLine("AttachToProcessAsync({0}): {1}", int.MaxValue, ex.GetBaseException().Message);
            }
        }

        private static void Housekeeping(ExampleSession session)
        {
            Console.WriteLine("== Housekeeping");
            // The count covers every event of the Demo.cs session since its construction:
            // compiling, completion, scope information and the whole Debugging section.
            Console.WriteLine("events raised through EventsSyncAction: {0}", session.EventCount);
            Console.WriteLine("default GeneratedModulesPath: {0}", new ScriptDebugger().GeneratedModulesPath);
            var debugger = session.Debugger;
            foreach (var disable in new[] { false, true })
            {
                Console.WriteLine("MyCodeModules [Other.dll], DisableJustMyCode {0}: the breakpoint at line {1} is {2}",
                    disable, session.Line("b"), disable ? "hit" : "skipped, the script is not my code");
                // Declaring only Other.dll as my code leaves the script outside Just My Code.
                // Breakpoints still set from Debugging are skipped in the first pass and hit in
                // the second. The first pass waits only for the end, so a stop there would leave
                // the debuggee paused until WaitForEnd times out.
                debugger.StartDebugging(new StartDebuggingOptions { MyCodeModules = new[] { "Other.dll" }, DisableJustMyCode = disable });
                if (disable)
                {
                    // The stop at @b is taken first, then StopDebuggingAsync ends the run, whose
                    // DebuggingStopped WaitForEnd below consumes.
                    session.WaitForStop();
                    debugger.StopDebuggingAsync().Wait();
                }

                session.WaitForEnd();
            }

            debugger.ClearTemporaryGeneratedModules();
            // Counts the files that clearing left in the modules folder.
            Console.WriteLine("ClearTemporaryGeneratedModules: {0} files left in {1}", Directory.GetFiles(debugger.GeneratedModulesPath).Length, debugger.GeneratedModulesPath);
        }

        private static void RemoteControl()
        {
            Console.WriteLine("== Remote control of a script process: a second copy of this program runs the script");
            foreach (var script in new[] { FinishingScript, "class Program { static void Main() { int x = \"text\"; } }" })
            {
                var file = Path.Combine(folder, script == FinishingScript ? "Remote.cs" : "RemoteBroken.cs");
                File.WriteAllText(file, script);
                // A new GUID in "N" format (32 hex digits, no hyphens) gives each run its own
                // name, so the two child processes never share one.
                var pipe = "VeldevikExample" + Guid.NewGuid().ToString("N");
                using (var scriptProcess = StartScriptProcess(pipe, file))
                {
                    // The client connects using the name passed to the child, plus the same name
                    // with "Callbacks" appended.
                    var control = DebuggerCommunication.StartClient(pipe, null, pipe + "Callbacks");
                    var compiled = new ManualResetEventSlim();
                    control.CompileScript(result =>
                    {
                        Console.WriteLine("{0} compiled: {1} {2}", Path.GetFileName(file), result.Success, string.Join(" ", result.Errors));
                        compiled.Set();
                    });
                    // Waits without a timeout for the compile result; the broken script reports
                    // Success false along with its errors.
                    compiled.Wait();
                    if (script == FinishingScript)
                    {
                        var ready = new ManualResetEventSlim();
                        control.ReadyToDebug(ready.Set);
                        Console.WriteLine("ready to debug: {0}", ready.Wait(TimeSpan.FromSeconds(30)));
                        // Run 0 lets the script finish on its own after about a second. Run 1
                        // calls StopScript right after the start. Both wait up to 30 seconds for
                        // the finished callback.
                        for (var run = 0; run < 2; run++)
                        {
                            var finished = new ManualResetEventSlim();
                            control.StartScript(finished.Set);
                            Console.WriteLine("StartScript: running {0}", control.IsScriptRunning());
                            if (run == 1)
                            {
                                Console.WriteLine("StopScript");
                                control.StopScript();
                            }

                            Console.WriteLine("finished: {0}, running {1}", finished.Wait(TimeSpan.FromSeconds(30)), control.IsScriptRunning());
                        }
                    }

                    // Closing the child's standard input ends Console.In.ReadToEnd in
                    // RunScriptProcess, so the child returns from Main and WaitForExit can
                    // complete.
                    scriptProcess.StandardInput.Close();
                    scriptProcess.WaitForExit();
                }
            }
        }

        private static Process StartScriptProcess(string pipe, string file)
        {
            var self = typeof(Program).Assembly.Location;
            return Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} {2} \"{3}\"", self, ScriptProcessArgument, pipe, file))
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            });
        }

        // The script process: serves the remote control of the script until its standard input closes.
        private static void RunScriptProcess(string pipe, string file)
        {
            // A ScriptRun without a RootNamespace, unlike ExampleSession's, whose modules go to a
            // "modules" folder next to the script file.
            var scriptRun = new ScriptRun(new ScriptSource { Files = new[] { file } }, ScriptLanguage.CSharp);
            scriptRun.ScriptHost.GenerateModulesOnDisk = true;
            scriptRun.ScriptHost.ModulesDirectoryPath = Path.Combine(Path.GetDirectoryName(file), "modules");
            DebuggerCommunication.StartServer(scriptRun, pipe);
            // Blocks until the parent closes standard input, keeping the server alive for the
            // whole remote section.
            Console.In.ReadToEnd();
        }
    }
}
