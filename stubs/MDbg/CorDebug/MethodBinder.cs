// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// Picks, from a method name's overloads, the one a function evaluation's arguments fit, as the real
// engine does when the debugger resolves a function by name and calls it.
using System;
using System.Linq;
using System.Reflection;

namespace Microsoft.Samples.Debugging.CorDebug
{
    internal static class MethodBinder
    {
        /// <summary>
        /// Binds a call; for an instance method the first value is the instance.
        /// </summary>
        public static MethodBase Bind(MethodBase[] candidates, Type[] typeArguments, object[] values, out object target, out object[] parameters)
        {
            MethodBase best = null;
            var bestScore = -1;
            target = null;
            parameters = null;
            foreach (var candidate in candidates)
            {
                var isInstance = !candidate.IsStatic && !(candidate is ConstructorInfo);
                var instance = isInstance && values.Length > 0 ? values[0] : null;
                var arguments = values.Skip(isInstance ? 1 : 0).ToArray();
                var method = Close(candidate, instance, typeArguments);
                var parameterInfos = method?.GetParameters();
                if (method == null || parameterInfos.Length != arguments.Length
                    || (isInstance && (instance == null || !method.DeclaringType.IsInstanceOfType(instance))))
                {
                    continue;
                }

                var score = 0;
                for (var i = 0; i < arguments.Length && score >= 0; i++)
                {
                    var type = parameterInfos[i].ParameterType;
                    score = arguments[i] == null ? (type.IsValueType ? -1 : score)
                        : arguments[i].GetType() == type ? score + 2
                        : type.IsInstanceOfType(arguments[i]) ? score + 1
                        : CorType.CanConvert(arguments[i], type) ? score : -1;
                }

                if (score > bestScore)
                {
                    best = method;
                    bestScore = score;
                    target = instance;
                    parameters = arguments.Select((x, i) => CorType.ConvertTo(x, parameterInfos[i].ParameterType)).ToArray();
                }
            }

            if (best == null)
            {
                throw new MissingMethodException(string.Format(
                    "No overload of {0} takes the given arguments.", candidates.FirstOrDefault()?.Name));
            }

            return best;
        }

        private static MethodBase Close(MethodBase method, object instance, Type[] typeArguments)
        {
            var declaringType = method.DeclaringType;
            if (!declaringType.IsGenericTypeDefinition)
            {
                return method;
            }

            var closedType = instance?.GetType();
            while (closedType != null && !(closedType.IsGenericType && closedType.GetGenericTypeDefinition() == declaringType))
            {
                closedType = closedType.BaseType;
            }

            if (closedType == null && typeArguments != null && typeArguments.Length == declaringType.GetGenericArguments().Length)
            {
                closedType = declaringType.MakeGenericType(typeArguments);
            }

            return closedType == null ? null : MethodBase.GetMethodFromHandle(method.MethodHandle, closedType.TypeHandle);
        }
    }
}
