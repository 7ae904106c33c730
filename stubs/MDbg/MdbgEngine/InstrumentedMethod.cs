// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A method of the script, instrumented at its sequence points, with what its portable PDB says about it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Samples.Debugging.CorDebug;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    internal class InstrumentedMethod
    {
        private static readonly List<InstrumentedMethod> All = new List<InstrumentedMethod>();

        public InstrumentedMethod(MDbgProcess process, IList<SequencePointInfo> sequencePoints, IList<LocalInfo> locals)
        {
            Process = process;
            SequencePoints = sequencePoints;
            Locals = locals;
            JumpTargets = sequencePoints.Where(x => !x.IsInProtectedRegion).Select(x => x.Offset).ToList();
            lock (All)
            {
                Id = All.Count;
                All.Add(this);
            }
        }

        public int Id { get; }

        public MDbgProcess Process { get; }

        /// <summary>
        /// Gets or sets the metadata token of the method in the instrumented assembly.
        /// </summary>
        public int Token { get; set; }

        public MethodBase Method { get; set; }

        public CorModule Module { get; set; }

        public IList<SequencePointInfo> SequencePoints { get; }

        public IList<LocalInfo> Locals { get; }

        /// <summary>
        /// Gets the offsets the instruction pointer can be moved to: the sequence points outside protected regions.
        /// </summary>
        public IList<int> JumpTargets { get; }

        public static InstrumentedMethod Get(int id)
        {
            lock (All)
            {
                return All[id];
            }
        }

        public SequencePointInfo GetSequencePoint(int offset) => SequencePoints.FirstOrDefault(x => x.Offset == offset);

        public int GetJumpIndex(int offset) => JumpTargets.IndexOf(offset);
    }

    internal class SequencePointInfo
    {
        public int Offset;
        public string Document;
        public int StartLine;
        public int EndLine;
        public int StartColumn;
        public int EndColumn;
        public bool IsInProtectedRegion;
    }

    /// <summary>
    /// A named local variable and the IL range of the scope it is visible in.
    /// </summary>
    internal class LocalInfo
    {
        public int Index;
        public string Name;
        public int ScopeStart;
        public int ScopeEnd;
    }

    /// <summary>
    /// An instrumented frame of a thread's stack, as it was at its last sequence point.
    /// </summary>
    internal class ShadowFrame
    {
        public InstrumentedMethod Method;
        public int Offset;
        public object[] Locals;
        public object[] Arguments;

        /// <summary>
        /// Stores the values set while the thread was stopped in another frame into the method's next locals and arguments.
        /// </summary>
        public Action<object[], object[]> PendingValues;
    }
}
