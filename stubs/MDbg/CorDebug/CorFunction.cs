// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A function of the debuggee: one method, or a method name of a type whose overload is picked from the
// arguments when it is called.
using System;
using System.Linq;
using System.Reflection;

namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorFunction
    {
        internal CorFunction(MethodBase method)
        {
            Candidates = new[] { method };
        }

        internal CorFunction(Type type, string name)
        {
            Candidates = type.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(x => x.Name == name).ToArray();
        }

        public CorClass Class => CorClass.Get(Method.DeclaringType);

        /// <summary>
        /// Unlike the real one, which is a single function, this may hold several overloads; Method
        /// is the first.
        /// </summary>
        internal MethodBase Method => Candidates.FirstOrDefault();

        internal MethodBase[] Candidates { get; }
    }
}
