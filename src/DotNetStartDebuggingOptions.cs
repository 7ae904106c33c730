/*
 * Start options for .NET debugging, with the CLR launcher option on by default.
 */
namespace Veldevik.Scripter.Debugger
{
    public class DotNetStartDebuggingOptions : StartDebuggingOptions
    {
        public DotNetStartDebuggingOptions()
        {
            UseClrLauncherForNetCoreHostApplications = true;
        }

        /// <summary>
        /// Builds a new instance on each read, so one caller's edits never affect another's.
        /// </summary>
        public static DotNetStartDebuggingOptions Default { get => new()
        {
            UseClrLauncherForNetCoreHostApplications = true
        }; }

        public bool UseClrLauncherForNetCoreHostApplications { get; set; }
    }
}
