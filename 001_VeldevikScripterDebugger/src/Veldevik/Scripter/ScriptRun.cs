using System.IO;
using Veldevik.Scripter.Roslyn;

namespace Veldevik.Scripter
{
    /// <summary>
    /// A script compiled by Roslyn from its source files.
    /// </summary>
    public class ScriptRun : IScriptRun
    {
        public ScriptRun(ScriptSource scriptSource, ScriptLanguage scriptLanguage)
        {
            ScriptSource = scriptSource;
            ScriptLanguage = scriptLanguage;
            ScriptHost = new RoslynScriptHost(scriptSource, scriptLanguage);
        }

        /// <inheritdoc/>
        public ScriptLanguage ScriptLanguage { get; }

        /// <inheritdoc/>
        public ScriptMode ScriptMode { get; set; }

        /// <inheritdoc/>
        public RoslynScriptHost ScriptHost { get; }

        /// <inheritdoc/>
        public ScriptSource ScriptSource { get; }

        /// <inheritdoc/>
        public bool Compiled => ScriptHost.Compiled;

        /// <inheritdoc/>
        public bool Compile() => ScriptHost.Compile();

        /// <inheritdoc/>
        public string LoadScript(string fileName) => File.ReadAllText(fileName);
    }
}
