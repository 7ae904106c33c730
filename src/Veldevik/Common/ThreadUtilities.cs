using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Veldevik.Common
{
    /// <summary>
    /// Provides native thread information (Windows).
    /// </summary>
    public static class ThreadUtilities
    {
        /// <summary>
        /// Gets the native ID of a thread; only the calling thread's ID can be read.
        /// </summary>
        public static uint GetNativeThreadId(Thread thread)
        {
            // GetCurrentThreadId can only report the caller's own ID, so any other thread is
            // refused.
            if (thread != Thread.CurrentThread)
            {
                throw new ArgumentException("Only the native ID of the calling thread can be read.", nameof(thread));
            }

            return GetCurrentThreadId();
        }

        /// <summary>
        /// Gets the native ID of the thread that created a window.
        /// </summary>
        public static uint GetWindowThreadProcessId(IntPtr windowHandle)
        {
            // The process ID is discarded.
            return GetWindowThreadProcessId(windowHandle, out _);
        }

        /// <summary>
        /// These are Windows imports, and calling them elsewhere fails when the DLL is loaded.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr windowHandle, out uint processId);
    }
}
