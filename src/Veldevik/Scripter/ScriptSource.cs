namespace Veldevik.Scripter
{
    /// <summary>
    /// Describes the sources of a script.
    /// </summary>
    public class ScriptSource
    {
        /// <summary>
        /// Gets or sets the paths of the script's source files.
        /// </summary>
        public string[] Files { get; set; } = new string[0];

        /// <summary>
        /// Gets or sets the paths of the assemblies the script references.
        /// </summary>
        public string[] References { get; set; } = new string[0];

        /// <summary>
        /// Gets or sets the root namespace of a Visual Basic script.
        /// </summary>
        public string RootNamespace { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the namespaces a Visual Basic script imports in all its files.
        /// </summary>
        public string[] Imports { get; set; } = new string[0];
    }
}
