namespace Veldevik.Scripter
{
    /// <summary>
    /// The mode in which a script is run.
    /// </summary>
    public enum ScriptMode
    {
        /// <summary>
        /// The script is compiled to modules and run.
        /// </summary>
        Script
    }
}
