/*
 * Decides whether two debugger breakpoints stop at the same code. Both must be function
 * breakpoints whose locations can resolve sequence points, and each is resolved against the
 * process's modules. Breakpoints count as equal when the resolved functions share a full name and
 * the offsets match. Any failed check or resolution gives false.
 */
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger
{
    internal static class BreakpointsComparer
    {
        public static bool AreBreakpointsEquivalent(MDbgProcess process, MDbgBreakpoint a, MDbgBreakpoint b)
        {
            if (a is not MDbgFunctionBreakpoint faBp || b is not MDbgFunctionBreakpoint fbBp)
            {
                return false;
            }

            if (a.Location is not ISequencePointResolver resolverA ||
                b.Location is not ISequencePointResolver resolverB)
            {
                return false;
            }

            var locationA = ResolveLocation(resolverA, faBp, process);
            var locationB = ResolveLocation(resolverB, fbBp, process);

            if (locationA is null || locationB is null)
            {
                return false;
            }

            return locationA.Value.Function.FullName == locationB.Value.Function.FullName &&
                locationA.Value.Offset == locationB.Value.Offset;
        }

        private static (MDbgFunction Function, int Offset)? ResolveLocation(
            ISequencePointResolver resolver,
            MDbgFunctionBreakpoint breakpoint,
            MDbgProcess process)
        {
            // Modules are tried in the process's enumeration order and the first one that resolves
            // wins; if no module resolves the breakpoint, the method returns null, which the
            // caller treats as not equivalent.
            foreach (MDbgModule module in process.Modules)
            {
                if (resolver.ResolveLocation(breakpoint, module,
                    out MDbgFunction? function, out int offset))
                {
                    return (function, offset);
                }
            }

            return null;
        }
    }
}
