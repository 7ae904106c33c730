/*
 * Decides whether two breakpoints land on the same source position in a process. Both must be
 * function breakpoints with locations that can resolve sequence points, and each is resolved
 * against the process's modules. They match only on equal function full name and line, so any
 * failed check gives false.
 */
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger
{
    internal static class BreakpointsComparer
    {
        public static bool AreBreakpointsEquivalent(
            MDbgProcess process,
            MDbgBreakpoint a,
            MDbgBreakpoint b)
        {
            if (a is not MDbgFunctionBreakpoint aFunction
                || b is not MDbgFunctionBreakpoint bFunction)
            {
                return false;
            }

            if (a.Location is not ISequencePointResolver aResolver
                || b.Location is not ISequencePointResolver bResolver)
            {
                return false;
            }

            var aLocation = GetLocation(aResolver, aFunction);
            var bLocation = GetLocation(bResolver, bFunction);

            if (aLocation == null || bLocation == null)
            {
                return false;
            }

            bool fullNameEquals =
                aLocation.Value.Function.FullName == bLocation.Value.Function.FullName;

            bool lineEquals = aLocation.Value.Line == bLocation.Value.Line;

            return fullNameEquals && lineEquals;

            (MDbgFunction Function, int Line)? GetLocation(
                ISequencePointResolver resolver,
                MDbgFunctionBreakpoint breakpoint)
            {
                // Modules are tried in the process's order and the first successful resolution
                // wins, so a location found in several modules is compared by its first match.
                foreach (MDbgModule module in process.Modules)
                {
                    if (resolver.ResolveLocation(breakpoint, module, out var function, out int line))
                    {
                        return (function, line);
                    }
                }

                return null;
            }
        }
    }
}
