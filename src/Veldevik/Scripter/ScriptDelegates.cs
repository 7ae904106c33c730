namespace Veldevik.Scripter
{
    /// <summary>
    /// Called when a script has been compiled.
    /// </summary>
    /// <param name="result">The result of the compilation.</param>
    public delegate void ScriptCompiledDelegate(ScriptCompilationResult result);

    /// <summary>
    /// Called when a script has finished.
    /// </summary>
    public delegate void ScriptFinishedDelegate();

    /// <summary>
    /// Called when a script is ready to be debugged.
    /// </summary>
    public delegate void StartDebugDelegate();
}
