/*
 * Keeps the editor-side list of breakpoints and passes each add, remove and enable change on to
 * the debugger once it has started. Every change raises its own event and also the general Changed
 * event. Changed is held back while the update count is above zero, so BeginUpdate and EndUpdate
 * can batch many changes into one notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldevik.Common;

namespace Veldevik.Scripter.Debugger
{
    public class ScriptBreakpoints : IScriptBreakpoints, IUpdate
    {
        int updateCount;
        List<Breakpoint> breakpoints = new List<Breakpoint>();

        public ScriptBreakpoints(ScriptDebugger debugger)
        {
            this.Debugger = debugger;
        }

        public event EventHandler Changed;

        public event EventHandler<BreakpointEventArgs> BreakpointAdded;
        public event EventHandler<BreakpointEventArgs> BreakpointRemoved;
        public event EventHandler<BreakpointEventArgs> BreakpointStateChanged;

        public ScriptDebugger Debugger { get; private set; }

        public int UpdateCount => this.updateCount;

        /// <summary>
        /// Returns a copy, so callers can iterate it while the list changes; Clear relies on this.
        /// </summary>
        public Breakpoint[] Breakpoints => this.breakpoints.ToArray();

        public void AddBreakpoint(string filePath, int lineNumber)
        {
            var breakpoint = new Breakpoint(this, filePath, lineNumber);

            // There is no duplicate check, so adding the same file and line twice keeps two
            // entries.
            this.breakpoints.Add(breakpoint);

            if (this.Debugger.IsStarted)
                this.Debugger.AddBreakpoint(filePath, lineNumber);

            this.OnBreakpointAdded(breakpoint);

            this.OnChanged();
        }

        public bool RemoveBreakpoint(Breakpoint breakpoint)
        {
            // Matches by file and line rather than by reference, so another Breakpoint object at
            // the same location removes the stored one, and only the first match is removed.
            var item = this.breakpoints.FirstOrDefault(
                x => x.LineNumber == breakpoint.LineNumber && x.FilePath == breakpoint.FilePath);
            if (item == null)
                return false;
            this.breakpoints.Remove(item);
            if (this.Debugger.IsStarted)
                this.Debugger.RemoveBreakpoint(breakpoint.FilePath, breakpoint.LineNumber);

            this.OnBreakpointRemoved(item);

            this.OnChanged();

            return true;
        }

        public void RemoveBreakpoints(IList<Breakpoint> breakpoints)
        {
            foreach (Breakpoint breakpoint in breakpoints)
            {
                this.RemoveBreakpoint(breakpoint);
            }
        }

        public void Clear()
        {
            foreach (var bp in this.Breakpoints)
            {
                this.RemoveBreakpoint(bp);
            }
        }

        /// <summary>
        /// Leaves the list unchanged; it only forwards the new state to the debugger and raises the
        /// events.
        /// </summary>
        public void EnableBreakpoint(Breakpoint breakpoint, bool enable)
        {
            if (this.Debugger.IsStarted)
                this.Debugger.EnableBreakpoint(breakpoint.FilePath, breakpoint.LineNumber, enable);

            this.OnBreakpointStateChanged(breakpoint);

            this.OnChanged();
        }

        public int BeginUpdate()
        {
            this.updateCount++;
            return this.updateCount;
        }

        /// <summary>
        /// Example: BeginUpdate sets the count to 1, three AddBreakpoint calls raise no Changed,
        /// and EndUpdate drops it to 0 and calls Update, which raises Changed once. Extra calls are
        /// clamped at zero instead of going negative.
        /// </summary>
        public int EndUpdate()
        {
            this.updateCount--;
            if (this.updateCount <= 0)
            {
                this.updateCount = 0;
                this.Update();
            }
            return this.updateCount;
        }

        public int DisableUpdate()
        {
            this.updateCount++;
            return this.updateCount;
        }

        /// <summary>
        /// Unlike EndUpdate, this neither clamps nor raises Changed, so held-back changes stay
        /// unannounced until the next change or Update.
        /// </summary>
        public int EnableUpdate()
        {
            this.updateCount--;
            return this.updateCount;
        }

        public virtual void Update()
        {
            this.OnChanged();
        }

        void OnChanged()
        {
            // Only Changed is held back; the per-breakpoint events fire whatever the update count
            // is.
            if (this.updateCount <= 0)
                this.Changed?.Invoke(this, EventArgs.Empty);
        }

        void OnBreakpointAdded(Breakpoint breakpoint)
        {
            this.BreakpointAdded?.Invoke(this, new BreakpointEventArgs(breakpoint));
        }

        void OnBreakpointRemoved(Breakpoint breakpoint)
        {
            this.BreakpointRemoved?.Invoke(this, new BreakpointEventArgs(breakpoint));
        }

        void OnBreakpointStateChanged(Breakpoint breakpoint)
        {
            this.BreakpointStateChanged?.Invoke(this, new BreakpointEventArgs(breakpoint));
        }
    }
}
