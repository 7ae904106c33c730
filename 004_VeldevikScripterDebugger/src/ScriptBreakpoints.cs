/*
 * Breakpoint list for script debugging; its add, remove and enable hooks pass each breakpoint's
 * file path and line number to the debugger.
 */
namespace Veldevik.Scripter.Debugger
{
    public class ScriptBreakpoints : ScriptBreakpointsBase
    {
        public ScriptBreakpoints(IScriptDebuggerBase debugger)
        : base(debugger)
        {
        }

        /// <summary>
        /// If Debugger is not an IScriptDebugger, this hook and the others do nothing.
        /// </summary>
        protected override void EnableBreakpointInternal(Breakpoint breakpoint, bool enable)
        {
            (Debugger as IScriptDebugger)?.EnableBreakpoint(breakpoint.FilePath, breakpoint.LineNumber, enable);
        }

        protected override void RemoveBreakpointInternal(Breakpoint breakpoint)
        {
            (Debugger as IScriptDebugger)?.RemoveBreakpoint(breakpoint.FilePath, breakpoint.LineNumber);
        }

        protected override void AddBreakpointInternal(Breakpoint breakpoint)
        {
            (Debugger as IScriptDebugger)?.AddBreakpoint(breakpoint.FilePath, breakpoint.LineNumber);
        }
    }
}
