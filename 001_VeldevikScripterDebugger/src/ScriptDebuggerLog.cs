/*
 * Log accepts a message and does nothing with it, since its body is empty.
 */
using Veldevik.Common;
using Veldevik.Scripter.Common;
using Veldevik.Scripter.Debugger.Common;

using System.Diagnostics;

namespace Veldevik.Scripter.Debugger
{
	class ScriptDebuggerLog
	{
		public void Log(string message)
		{
		}
	}
}
