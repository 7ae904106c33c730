namespace Veldevik.Scripter
{
    /// <summary>
    /// Remote control of the script, implemented on the side of the process that runs it.
    /// </summary>
    public interface IScriptRemoteControl : IScriptDebuggerRemoteControl
    {
    }
}
