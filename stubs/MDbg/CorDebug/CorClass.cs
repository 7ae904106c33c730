// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A class of the debuggee (the generic definition of a generic type): one instance per type.
using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;

namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorClass
    {
        private static readonly ConcurrentDictionary<Type, CorClass> Classes = new ConcurrentDictionary<Type, CorClass>();

        private CorClass(Type type)
        {
            Type = type;
        }

        public CorModule Module => CorModule.Get(Type.Assembly);

        public int Token => Type.MetadataToken;

        internal Type Type { get; }

        internal static CorClass Get(Type type)
        {
            return Classes.GetOrAdd(type.IsGenericType ? type.GetGenericTypeDefinition() : type, x => new CorClass(x));
        }

        public CorType GetParameterizedType(CorElementType elementType, CorType[] typeArguments)
        {
            return CorType.Get(typeArguments == null || typeArguments.Length == 0
                ? Type
                : Type.MakeGenericType(typeArguments.Select(x => x.RuntimeType).ToArray()));
        }
    }
}
