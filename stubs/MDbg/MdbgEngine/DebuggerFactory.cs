// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// Creates the debugger of a runtime version and the helpers that choose it.
using System;
using System.IO;
using System.Linq;
using Microsoft.Samples.Debugging.CorDebug;
using Mono.Cecil;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    public static class DebuggerFactory
    {
        /// <summary>
        /// Creates the debugger for the runtime version and hands it to <paramref name="onDebuggerCreated"/>,
        /// which starts or attaches to the process; the stand-in debugs .NET Framework executables in this process.
        /// </summary>
        public static void CreateDebugger(
            string runtimeVersion,
            int? processId,
            string fileName,
            string arguments,
            bool isHostApplication,
            Func<string> getDotNetExePath,
            Action<CorDebugger> onDebuggerCreated)
        {
            onDebuggerCreated(new CorDebugger());
        }
    }

    public static class MdbgVersionPolicy
    {
        /// <summary>
        /// Gets the runtime version an executable asks for; for a file that is not a .NET module, the running one.
        /// </summary>
        public static string GetDefaultLaunchVersion(string fileName)
        {
            try
            {
                using (var module = ModuleDefinition.ReadModule(fileName))
                {
                    return module.RuntimeVersion;
                }
            }
            catch (BadImageFormatException)
            {
                return "v" + Environment.Version.ToString(3);
            }
        }
    }

    public static class CoreClrLauncher
    {
        /// <summary>
        /// Gets the path of the dotnet host on the PATH, or <c>null</c>.
        /// </summary>
        public static string GetDotNetExePath()
        {
            return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator)
                .SelectMany(x => new[] { Path.Combine(x, "dotnet"), Path.Combine(x, "dotnet.exe") })
                .FirstOrDefault(File.Exists);
        }
    }
}
