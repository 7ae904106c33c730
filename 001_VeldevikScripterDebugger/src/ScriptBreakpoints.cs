/*
 * Keeps a local list of breakpoints and mirrors each add, remove and enable onto the
 * ScriptDebugger while it is started. When the debugger is not started, only the list changes, and
 * enabling does nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace Veldevik.Scripter.Debugger
{
    public class ScriptBreakpoints : IScriptBreakpoints
    {
        private List<Breakpoint> breakpoints = new List<Breakpoint>();

        public ScriptBreakpoints(ScriptDebugger debugger)
        { 
            Debugger = debugger;
        }

        public ScriptDebugger Debugger
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while the list changes.
        /// </summary>
        public Breakpoint[] Breakpoints
        {
            get
            {
                return breakpoints.ToArray();
            }
        }

        public void AddBreakpoint(string filePath, int lineNumber)
        {
            breakpoints.Add(new Breakpoint(this, filePath, lineNumber));
            if (Debugger.IsStarted)
            {
                Debugger.AddBreakpoint(filePath, lineNumber);
            }
        }

        public void RemoveBreakpoint(Breakpoint breakpoint)
        {
            // Matches by file path and line, not by reference. Only the first match is removed
            // when duplicates exist, which AddBreakpoint allows. First throws
            // InvalidOperationException if nothing matches.
            breakpoints.Remove(breakpoints.First(x => 
                x.LineNumber == breakpoint.LineNumber && 
                x.FilePath == breakpoint.FilePath));

            if (Debugger.IsStarted)
            {
                Debugger.RemoveBreakpoint(breakpoint.FilePath, breakpoint.LineNumber);
            }
        }
        
        public void RemoveBreakpoints(IList<Breakpoint> breakpoints)
        {
            foreach (var breakpoint in breakpoints)
            {
                RemoveBreakpoint(breakpoint);
            }
        }
        
        public void Clear()
        {
            // Iterates the copy from Breakpoints, so removing items inside the loop does not
            // modify the collection being enumerated.
            foreach (var breakpoint in Breakpoints)
            {
                RemoveBreakpoint(breakpoint);
            }
        }

        /// <summary>
        /// The local list is not changed, so enable state is not kept here.
        /// </summary>
        public void EnableBreakpoint(Breakpoint breakpoint, bool enable)
        {
            if (Debugger.IsStarted)
            {
                Debugger.EnableBreakpoint(breakpoint.FilePath, breakpoint.LineNumber, enable);
            }
        }
    }
}
