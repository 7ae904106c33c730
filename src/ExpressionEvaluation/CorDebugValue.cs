/*
 * Wraps an MDbgValue as a DebuggerValue and forwards its array flag and name straight from the
 * wrapped value.
 */
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    internal class CorDebugValue : DebuggerValue
    {
        public CorDebugValue(MDbgValue value) { this.Value = value; }

        public MDbgValue Value { get; private set; }

        public override bool IsArrayType { get { return this.Value.IsArrayType; } }

        public override string Name { get { return this.Value.Name; } }
    }
}
