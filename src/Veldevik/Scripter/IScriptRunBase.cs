namespace Veldevik.Scripter
{
    /// <summary>
    /// Marks a script run that a debugger can be attached to.
    /// </summary>
    public interface IScriptRunBase
    {
    }
}
