/*
 * Exposes a Log method that takes a message; its body is empty, so calls have no effect.
 */
namespace Veldevik.Scripter.Debugger
{
    class ScriptDebuggerLog
    {
        public void Log(string message)
        {
        }
    }
}
