using Veldevik.Scripter.Roslyn;

namespace Veldevik.Scripter
{
    /// <summary>
    /// Represents a script: its sources, its language and the host that compiles it.
    /// </summary>
    public interface IScriptRun : IScriptRunBase
    {
        /// <summary>
        /// Gets the language of the script.
        /// </summary>
        ScriptLanguage ScriptLanguage { get; }

        /// <summary>
        /// Gets or sets the mode in which the script is run.
        /// </summary>
        ScriptMode ScriptMode { get; set; }

        /// <summary>
        /// Gets the host that compiles the script.
        /// </summary>
        RoslynScriptHost ScriptHost { get; }

        /// <summary>
        /// Gets the sources of the script.
        /// </summary>
        ScriptSource ScriptSource { get; }

        /// <summary>
        /// Gets a value indicating whether the script has been compiled.
        /// </summary>
        bool Compiled { get; }

        /// <summary>
        /// Compiles the script.
        /// </summary>
        /// <returns><c>true</c> if the script compiled without errors.</returns>
        bool Compile();

        /// <summary>
        /// Loads the text of a script file.
        /// </summary>
        /// <param name="fileName">The path of the file.</param>
        /// <returns>The text of the file.</returns>
        string LoadScript(string fileName);
    }
}
