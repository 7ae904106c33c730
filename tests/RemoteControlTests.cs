/*
 * Tests that control a script process from the test process. Each test writes a script with
 * ScriptSession and starts the example executable under mono with --script-process, a fresh pipe
 * name and the script path. It then connects a client on that pipe and on the same name plus
 * "Callbacks". The first test's script polls for a marker file, so the test chooses when the
 * script ends and can check IsScriptRunning on both sides of that moment. The second test checks
 * that a compile error comes back in the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Veldevik.Scripter.Debugger.Tests
{
    public class RemoteControlTests
    {
        [Fact]
        public void ScriptProcessIsControlledFromAnotherProcess()
        {
            // A temp path that does not exist yet; the script below only ends once a file appears
            // at this path.
            var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The marker path is placed in a verbatim string literal inside the script's source,
            // and the script checks for it every 10 ms.
            var script = "class Program { static void Main() { while (!System.IO.File.Exists(@\"" + marker + "\")) { System.Threading.Thread.Sleep(10); } } }";
            using (var session = new ScriptSession(script))
            using (var scriptProcess = StartScriptProcess(session.File, out var control))
            {
                // compiled is read at the end without any wait, so the assertion on it relies on
                // CompileScript having called back before it returns.
                ScriptCompilationResult compiled = null;
                control.CompileScript(x => compiled = x);
                var ready = new ManualResetEventSlim();
                control.ReadyToDebug(ready.Set);
                var finished = new ManualResetEventSlim();
                control.StartScript(finished.Set);
                // Read before the marker is written, while the script is still in its polling
                // loop, so this is expected to be true.
                var runningBeforeEnd = control.IsScriptRunning();
                File.WriteAllText(marker, string.Empty);
                // Wait returns false on timeout, which fails the test instead of blocking it.
                Assert.True(finished.Wait(ScriptSession.Timeout));
                var runningAfterEnd = control.IsScriptRunning();
                // Removing the marker makes the second run loop again, so StopScript ends a script
                // that is still running rather than one that has already finished.
                File.Delete(marker);
                var stopped = new ManualResetEventSlim();
                control.StartScript(stopped.Set);
                control.StopScript();

                Assert.True(compiled.Success);
                Assert.True(ready.Wait(ScriptSession.Timeout));
                Assert.True(runningBeforeEnd);
                Assert.False(runningAfterEnd);
                Assert.True(stopped.Wait(ScriptSession.Timeout));
                Assert.False(control.IsScriptRunning());
                scriptProcess.StandardInput.Close();
            }
        }

        [Fact]
        public void CompileErrorsAreSentBack()
        {
            using (var session = new ScriptSession("class Program { static void Main() { int x = \"text\"; } }"))
            using (var scriptProcess = StartScriptProcess(session.File, out var control))
            {
                ScriptCompilationResult compiled = null;
                control.CompileScript(x => compiled = x);

                Assert.False(compiled.Success);
                // Assert.Single requires exactly one error and returns it; CS0029 is the
                // compiler's implicit-conversion error for assigning "text" to an int.
                Assert.Contains("error CS0029", Assert.Single(compiled.Errors));
                scriptProcess.StandardInput.Close();
            }
        }

        // The example runs as the script process; the pipe names are new for each test.
        private static Process StartScriptProcess(string file, out IScriptDebuggerRemoteControl control)
        {
            var pipe = "VeldevikTests" + Guid.NewGuid().ToString("N");
            // The example executable is expected beside the test assembly; CodeBase is a URI, so
            // it is turned into a local path before taking its directory.
            var example = Path.Combine(Path.GetDirectoryName(new Uri(typeof(RemoteControlTests).Assembly.CodeBase).LocalPath), "Veldevik.Scripter.Debugger.Example.exe");
            // For example: mono "/path/Veldevik.Scripter.Debugger.Example.exe" --script-process
            // VeldevikTests3f2a... "/tmp/.../Script.cs"; the paths are quoted so spaces survive,
            // and stdin is redirected so the test can close it.
            var process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --script-process {1} \"{2}\"", example, pipe, file))
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            });
            // The client connects on the same pipe name passed to the process, with callbacks on
            // that name plus "Callbacks", right after the process is started.
            control = DebuggerCommunication.StartClient(pipe, null, pipe + "Callbacks");
            return process;
        }
    }
}
