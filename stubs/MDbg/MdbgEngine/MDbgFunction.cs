// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A function of the debuggee; for an instrumented function of the script, its frames' locals and
// arguments, named by the portable PDB, are read from and stored back to the shadow stack (a caller's
// frame gets a set value at its method's next sequence point).
using System.Linq;
using System.Reflection;
using Microsoft.Samples.Debugging.CorDebug;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    public class MDbgFunction
    {
        private readonly MDbgProcess process;
        private readonly InstrumentedMethod instrumented;

        internal MDbgFunction(MDbgProcess process, CorFunction function, InstrumentedMethod instrumented = null)
        {
            this.process = process;
            CorFunction = function;
            this.instrumented = instrumented;
        }

        public CorFunction CorFunction { get; }

        public MethodInfo MethodInfo => CorFunction.Method as MethodInfo;

        public string FullName => CorFunction.Method.DeclaringType.FullName + "." + CorFunction.Method.Name;

        public MDbgModule Module => process.Modules.Lookup(CorModule.Get(CorFunction.Method.DeclaringType.Assembly));

        /// <summary>
        /// Gets the IL offset of the first sequence point that starts on a line.
        /// </summary>
        public bool GetIPFromLine(int lineNumber, out int ip)
        {
            var sequencePoint = instrumented?.SequencePoints.FirstOrDefault(x => x.StartLine == lineNumber);
            ip = sequencePoint?.Offset ?? 0;
            return sequencePoint != null;
        }

        /// <summary>
        /// Gets the named locals whose scope covers the frame's offset.
        /// </summary>
        public MDbgValue[] GetActiveLocalVars(MDbgFrame frame)
        {
            var shadow = frame.Frame;
            var types = shadow.Method.Method.GetMethodBody().LocalVariables;
            return shadow.Method.Locals
                .Where(x => x.ScopeStart <= shadow.Offset && shadow.Offset < x.ScopeEnd)
                .Select(x => new MDbgValue(process, x.Name, CorValue.Create(
                    shadow.Locals[x.Index], types[x.Index].LocalType, value => frame.CorFrame.Thread.SetLocal(shadow, x.Index, value))))
                .ToArray();
        }

        /// <summary>
        /// Gets the arguments of the frame, "this" first for an instance method.
        /// </summary>
        public MDbgValue[] GetArguments(MDbgFrame frame)
        {
            var shadow = frame.Frame;
            var method = shadow.Method.Method;
            var thisSlot = method.IsStatic ? 0 : 1;
            var result = method.GetParameters().Select(x => new MDbgValue(process, x.Name, CorValue.Create(
                shadow.Arguments[x.Position + thisSlot], x.ParameterType, value => frame.CorFrame.Thread.SetArgument(shadow, x.Position + thisSlot, value))));
            return method.IsStatic
                ? result.ToArray()
                : new[] { new MDbgValue(process, "this", CorValue.Create(shadow.Arguments[0], method.DeclaringType)) }.Concat(result).ToArray();
        }
    }
}
