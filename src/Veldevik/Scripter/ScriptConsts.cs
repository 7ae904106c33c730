namespace Veldevik.Scripter
{
    /// <summary>
    /// Contains constants of the scripter.
    /// </summary>
    public static class ScriptConsts
    {
        /// <summary>
        /// The folder, under the temporary folder, where the modules of scripts are generated.
        /// </summary>
        public const string DefaultModuleGeneratedDirectory = "VeldevikScripterModules";
    }
}
