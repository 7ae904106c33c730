namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Options of a debugging session.
    /// </summary>
    public class StartDebuggingOptions
    {
        /// <summary>
        /// Gets new default options.
        /// </summary>
        public static StartDebuggingOptions Default => new StartDebuggingOptions();

        /// <summary>
        /// Gets or sets the command-line arguments of the script.
        /// </summary>
        public string[] Arguments { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether execution stops on the first line of the script.
        /// </summary>
        public bool BreakOnStart { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether all code is treated as user code.
        /// </summary>
        public bool DisableJustMyCode { get; set; }

        /// <summary>
        /// Gets or sets the application that hosts the script, if it is not run on its own.
        /// </summary>
        public string HostApplication { get; set; }

        /// <summary>
        /// Gets or sets the modules that contain user code.
        /// </summary>
        public string[] MyCodeModules { get; set; }
    }
}
