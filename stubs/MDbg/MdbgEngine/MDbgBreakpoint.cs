// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// Line breakpoints, bound to the sequence points of the script that start on their line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Samples.Debugging.CorDebug;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    public class MDbgBreakpointCollection : IEnumerable
    {
        private readonly MDbgProcess process;
        private readonly List<MDbgBreakpoint> breakpoints = new List<MDbgBreakpoint>();

        internal MDbgBreakpointCollection(MDbgProcess process)
        {
            this.process = process;
        }

        public MDbgBreakpoint CreateBreakpoint(string fileName, int lineNumber)
        {
            // Binding happens only here, so a breakpoint created before CreateProcess finds no
            // methods and stays unbound for good; MDbg binds pending breakpoints as modules load.
            var corBreakpoints = process.Methods
                .SelectMany(method => method.SequencePoints
                    .Where(x => x.StartLine == lineNumber && string.Equals(x.Document, fileName, StringComparison.OrdinalIgnoreCase))
                    .Take(1)
                    .Select(x => new CorBreakpoint(method, x.Offset)))
                .ToArray();
            var breakpoint = new MDbgBreakpoint(this, new BreakpointLineNumberLocation(fileName, lineNumber), corBreakpoints);
            lock (breakpoints)
            {
                breakpoints.Add(breakpoint);
            }

            return breakpoint;
        }

        public void DeleteAll()
        {
            foreach (var breakpoint in ToArray())
            {
                breakpoint.Delete();
            }
        }

        public IEnumerator GetEnumerator() => ToArray().GetEnumerator();

        internal void Remove(MDbgBreakpoint breakpoint)
        {
            lock (breakpoints)
            {
                breakpoints.Remove(breakpoint);
            }
        }

        /// <summary>
        /// Finds an active breakpoint at a sequence point.
        /// </summary>
        internal CorBreakpoint FindActive(InstrumentedMethod method, int offset)
        {
            return ToArray().SelectMany(x => x.CorBreakpoints.Cast<CorBreakpoint>())
                .FirstOrDefault(x => x.IsActive && x.Method == method && x.Offset == offset);
        }

        private MDbgBreakpoint[] ToArray()
        {
            lock (breakpoints)
            {
                return breakpoints.ToArray();
            }
        }
    }

    public class MDbgBreakpoint
    {
        private readonly MDbgBreakpointCollection collection;
        private readonly CorBreakpoint[] corBreakpoints;

        internal MDbgBreakpoint(MDbgBreakpointCollection collection, object location, CorBreakpoint[] corBreakpoints)
        {
            this.collection = collection;
            Location = location;
            this.corBreakpoints = corBreakpoints;
        }

        public object Location { get; }

        public bool IsBound => corBreakpoints.Length > 0;

        public CorBreakpoint CorBreakpoint => corBreakpoints.FirstOrDefault();

        public IEnumerable CorBreakpoints => corBreakpoints;

        public bool Enabled
        {
            get => corBreakpoints.All(x => x.IsActive);
            set
            {
                foreach (var corBreakpoint in corBreakpoints)
                {
                    corBreakpoint.IsActive = value;
                }
            }
        }

        public void Delete()
        {
            Enabled = false;
            collection.Remove(this);
        }
    }

    public class BreakpointLineNumberLocation
    {
        internal BreakpointLineNumberLocation(string fileName, int lineNumber)
        {
            FileName = fileName;
            LineNumber = lineNumber;
        }

        public string FileName { get; }

        public int LineNumber { get; }
    }
}
