// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A thread of the debuggee: its shadow stack of instrumented frames (each as it was at its last sequence
// point), the evaluation queued on it, and where it is to jump when it goes on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Samples.Debugging.CorDebug;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    internal class DebuggeeThread
    {
        private readonly List<ShadowFrame> stack = new List<ShadowFrame>();
        private int jumpIndex = -1;

        public DebuggeeThread(MDbgProcess process, Thread thread)
        {
            Process = process;
            Thread = thread;
            CorThread = new CorThread(this);
            MDbgThread = new MDbgThread(process, this);
        }

        public MDbgProcess Process { get; }

        public Thread Thread { get; }

        public CorThread CorThread { get; }

        public MDbgThread MDbgThread { get; }

        /// <summary>
        /// Gets or sets the exception that escaped the thread.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Gets or sets the evaluation set up on the thread; it is run when the process next goes.
        /// </summary>
        public CorEval QueuedEvaluation { get; set; }

        /// <summary>
        /// Gets or sets the evaluation the thread is to run now.
        /// </summary>
        public CorEval PendingEvaluation { get; set; }

        public CorEval RunningEvaluation { get; private set; }

        public bool IsSuspended { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the thread waits in a hook, where it can evaluate and jump.
        /// </summary>
        public bool IsInHook { get; set; }

        /// <summary>
        /// Gets or sets the breakpoint at the position a step ended on; it is hit when the process next goes.
        /// </summary>
        public CorBreakpoint PendingBreakpoint { get; set; }

        /// <summary>
        /// Gets the number of times the stack has changed, so that frames read from it can be renewed.
        /// </summary>
        public int StackVersion { get; private set; }

        public int Depth
        {
            get
            {
                lock (stack)
                {
                    return stack.Count;
                }
            }
        }

        public ShadowFrame[] GetStack()
        {
            lock (stack)
            {
                return stack.ToArray();
            }
        }

        /// <summary>
        /// Records the frame at its sequence point; the frames of the script on the real stack give its depth.
        /// </summary>
        public void Update(InstrumentedMethod method, int offset, object[] locals, object[] arguments)
        {
            var module = method.Method.Module;
            var depth = Math.Max(1, new StackTrace(false).GetFrames()?.Count(x => x.GetMethod()?.Module == module) ?? 1);
            lock (stack)
            {
                if (stack.Count >= depth)
                {
                    if (stack[depth - 1].Method == method)
                    {
                        stack[depth - 1].PendingValues?.Invoke(locals, arguments);
                    }

                    stack.RemoveRange(depth - 1, stack.Count - depth + 1);
                }

                while (stack.Count < depth - 1)
                {
                    stack.Add(new ShadowFrame { Method = method, Offset = offset, Locals = locals, Arguments = arguments });
                }

                stack.Add(new ShadowFrame { Method = method, Offset = offset, Locals = locals, Arguments = arguments });
                StackVersion++;
            }
        }

        public bool IsStoppedIn(ShadowFrame frame)
        {
            lock (stack)
            {
                return IsInHook && stack.Count > 0 && stack[stack.Count - 1] == frame;
            }
        }

        public void SetLocal(ShadowFrame frame, int index, object value) => Set(frame, (locals, arguments) => locals[index] = value);

        public void SetArgument(ShadowFrame frame, int index, object value) => Set(frame, (locals, arguments) => arguments[index] = value);

        /// <summary>
        /// Moves the stopped frame to another sequence point of its method.
        /// </summary>
        public void JumpTo(ShadowFrame frame, int offset)
        {
            lock (stack)
            {
                jumpIndex = frame.Method.GetJumpIndex(offset);
                frame.Offset = offset;
                StackVersion++;
            }
        }

        public int TakeJumpIndex()
        {
            var result = jumpIndex;
            jumpIndex = -1;
            return result;
        }

        /// <summary>
        /// Stores a value into a frame; a frame the thread is not stopped in, whose hook has returned, gets it
        /// again when its method next reaches a sequence point.
        /// </summary>
        private void Set(ShadowFrame frame, Action<object[], object[]> store)
        {
            lock (stack)
            {
                store(frame.Locals, frame.Arguments);
                if (!IsStoppedIn(frame))
                {
                    frame.PendingValues += store;
                }
            }
        }

        public void QueueEvaluation(CorEval evaluation)
        {
            Process.QueueEvaluation(this, evaluation);
        }

        public void AbortEvaluation(CorEval evaluation)
        {
            Process.AbortEvaluation(this, evaluation);
        }

        /// <summary>
        /// Runs an evaluation on this thread; a hook reached meanwhile does not stop.
        /// </summary>
        public void RunEvaluation(CorEval evaluation)
        {
            RunningEvaluation = evaluation;
            try
            {
                evaluation.Run();
            }
            catch (ThreadAbortException)
            {
                if (!Process.IsKilled)
                {
                    Thread.ResetAbort();
                    evaluation.SetException(new OperationCanceledException("The evaluation was aborted."));
                }
            }
            finally
            {
                RunningEvaluation = null;
            }
        }
    }
}
