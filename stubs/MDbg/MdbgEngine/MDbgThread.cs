// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The threads of the debuggee and their frames: the instrumented frames of the script (no native or
// framework frames), each at its last sequence point.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Samples.Debugging.CorDebug;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    /// <summary>
    /// Imitates MDbg's thread, frame and source-position classes over the process's live threads.
    /// Each thread builds its frame array lazily from its stack, reversed so the current frame
    /// comes first. It rebuilds that array when the thread's StackVersion changes or after
    /// InvalidateStackWalker. Each frame keeps the shared array and its own index, so NextUp
    /// returns the caller, and maps its offset to a sequence point to get its source position.
    /// </summary>
    public class MDbgThreadCollection : IEnumerable
    {
        private readonly MDbgProcess process;

        internal MDbgThreadCollection(MDbgProcess process)
        {
            this.process = process;
        }

        public bool HaveActive => process.ActiveThread != null;

        public MDbgThread Active
        {
            get => process.ActiveThread?.MDbgThread;
            set => process.ActiveThread = value.Thread;
        }

        public MDbgThread Lookup(CorThread thread) => thread.Thread.MDbgThread;

        public IEnumerator GetEnumerator() => process.LiveThreads.Select(x => x.MDbgThread).GetEnumerator();
    }

    public class MDbgThread
    {
        private readonly MDbgProcess process;
        private MDbgFrame[] frames;
        private int framesVersion = -1;

        internal MDbgThread(MDbgProcess process, DebuggeeThread thread)
        {
            this.process = process;
            Thread = thread;
        }

        public int Id => Thread.Thread.ManagedThreadId;

        public CorThread CorThread => Thread.CorThread;

        public bool HaveCurrentFrame => Frames.Any();

        public MDbgFrame CurrentFrame => Frames.FirstOrDefault() ?? throw new MDbgNoCurrentFrameException();

        /// <summary>
        /// Gets the frames, the current one first.
        /// </summary>
        public IEnumerable<MDbgFrame> Frames
        {
            get
            {
                lock (this)
                {
                    if (frames == null || framesVersion != Thread.StackVersion)
                    {
                        framesVersion = Thread.StackVersion;
                        var stack = Thread.GetStack().Reverse().ToArray();
                        var result = new MDbgFrame[stack.Length];
                        for (var i = 0; i < stack.Length; i++)
                        {
                            result[i] = new MDbgFrame(process, this, stack[i], result, i);
                        }

                        frames = result;
                    }

                    return frames;
                }
            }
        }

        public MDbgValue CurrentException => Thread.Exception == null
            ? null
            : new MDbgValue(process, "$exception", Thread.CorThread.CurrentException);

        internal DebuggeeThread Thread { get; }

        public void InvalidateStackWalker()
        {
            lock (this)
            {
                frames = null;
            }
        }
    }

    public class MDbgFrame
    {
        private readonly MDbgFrame[] frames;
        private readonly int index;

        internal MDbgFrame(MDbgProcess process, MDbgThread thread, ShadowFrame frame, MDbgFrame[] frames, int index)
        {
            Frame = frame;
            this.frames = frames;
            this.index = index;
            Function = process.GetFunction(frame.Method);
            CorFrame = new CorFrame(thread.Thread, frame);
            var sequencePoint = frame.Method.GetSequencePoint(frame.Offset);
            SourcePosition = sequencePoint == null ? null : new MDbgSourcePosition(
                sequencePoint.Document, sequencePoint.StartLine, sequencePoint.EndLine, sequencePoint.StartColumn, sequencePoint.EndColumn);
        }

        public MDbgFunction Function { get; }

        public MDbgSourcePosition SourcePosition { get; }

        public CorFrame CorFrame { get; }

        public bool IsManaged => true;

        /// <summary>
        /// Gets the calling frame.
        /// </summary>
        public MDbgFrame NextUp => index + 1 < frames.Length ? frames[index + 1] : null;

        internal ShadowFrame Frame { get; }

        public override string ToString()
        {
            return SourcePosition == null ? Function.FullName : string.Format("{0} ({1})", Function.FullName, SourcePosition);
        }
    }

    public class MDbgSourcePosition
    {
        internal MDbgSourcePosition(string path, int startLine, int endLine, int startColumn, int endColumn)
        {
            Path = path;
            StartLine = startLine;
            EndLine = endLine;
            StartColumn = startColumn;
            EndColumn = endColumn;
        }

        public string Path { get; }

        public int Line => StartLine;

        public int StartLine { get; }

        public int EndLine { get; }

        public int StartColumn { get; }

        public int EndColumn { get; }

        public override string ToString() => Path + ":" + Line;
    }
}
