using System;
using System.Threading.Tasks;

namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Runs commands on the debugger thread, the only thread that talks to the debugging engine.
    /// </summary>
    public interface IDebuggerCommandDispatcher
    {
        /// <summary>
        /// Runs an action on the debugger thread.
        /// </summary>
        /// <param name="action">The action to run.</param>
        /// <returns>A task that completes when the action has run.</returns>
        Task ExecuteCommandInDebuggerThread(Action action);

        /// <summary>
        /// Runs an action on the debugger thread and rethrows, to the caller, an exception the action throws.
        /// </summary>
        /// <param name="action">The action to run.</param>
        /// <returns>A task that completes when the action has run.</returns>
        Task ExecuteCommandInDebuggerThreadAndMarshalException(Action action);
    }
}
