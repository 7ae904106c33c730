/*
 * Tests how a script is compiled before it is debugged. It should go into the debugger's generated
 * modules folder together with its references, compile in Visual Basic without a debug run, and
 * not be built at all when the source has an error. Each test builds a ScriptSession from inline
 * source and inspects the files and flags on its ScriptHost.
 */
using System.IO;
using Xunit;

namespace Veldevik.Scripter.Debugger.Tests
{
    public class CompilingTests
    {
        [Fact]
        public void StartDebuggingCompilesTheScriptIntoTheGeneratedModulesFolder()
        {
            // The script creates an EasyPipes.Client so that it needs this assembly, whose
            // location is passed as a reference. The test then expects a copy of the assembly
            // beside Script.exe.
            var library = typeof(EasyPipes.Client).Assembly.Location;
            using (var session = new ScriptSession(
                "class Program { static void Main() { new EasyPipes.Client(\"x\"); } }",
                source: new ScriptSource { References = new[] { library } }))
            {
                session.Debugger.StartDebugging();
                // The script ends right away, so waiting for the end is enough before the output
                // files are checked.
                session.WaitForEnd();

                var modules = session.Debugger.GeneratedModulesPath;
                Assert.Equal(Path.Combine(modules, "Script.exe"), session.Run.ScriptHost.ExecutableModulePath);
                Assert.True(File.Exists(Path.Combine(modules, "Script.exe")));
                Assert.True(File.Exists(Path.Combine(modules, "Script.pdb")));
                Assert.True(File.Exists(Path.Combine(modules, Path.GetFileName(library))));
                Assert.False(session.Run.ScriptHost.CompileFailed);
            }
        }

        [Fact]
        public void VisualBasicScriptCompiles()
        {
            using (var session = new ScriptSession(
                "Module Program\n    Sub Main()\n        Dim text As String = \"a\" & 1\n    End Sub\nEnd Module\n",
                ScriptLanguage.VisualBasic))
            {
                // Compile is called directly rather than through StartDebugging, so the host is
                // told here to write the modules to disk and where to put them.
                session.Run.ScriptHost.GenerateModulesOnDisk = true;
                session.Run.ScriptHost.ModulesDirectoryPath = session.Debugger.GeneratedModulesPath;

                Assert.True(session.Run.Compile());
                Assert.True(File.Exists(session.Run.ScriptHost.ExecutableModulePath));
            }
        }

        [Fact]
        public void ScriptWithAnErrorDoesNotStart()
        {
            // Assigning a string to an int is a compile error, so StartDebugging must leave the
            // debugger NotStarted and write no executable.
            using (var session = new ScriptSession("class Program { static void Main() { int x = \"text\"; } }"))
            {
                session.Debugger.StartDebugging();

                Assert.True(session.Run.ScriptHost.CompileFailed);
                Assert.Equal(DebuggerState.NotStarted, session.Debugger.State);
                Assert.False(File.Exists(session.Run.ScriptHost.ExecutableModulePath));
            }
        }
    }
}
