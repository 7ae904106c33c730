// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A function evaluation: it is queued on a stopped thread of the debuggee and runs there, by reflection,
// when the process is told to go; the process then stops again with EvalComplete or EvalException.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Microsoft.Samples.Debugging.CorDebug
{
    public class CorEval
    {
        private Func<object> evaluation;
        private Type resultType;

        internal CorEval(DebuggeeThread thread)
        {
            Thread = thread;
        }

        public CorValue Result { get; private set; }

        internal DebuggeeThread Thread { get; }

        internal bool ThrewException { get; private set; }

        public void CallFunction(CorFunction function, CorValue[] arguments)
        {
            CallParameterizedFunction(function, null, arguments);
        }

        public void CallParameterizedFunction(CorFunction function, CorType[] typeArguments, CorValue[] arguments)
        {
            var values = (arguments ?? new CorValue[0]).Select(x => x?.Object).ToArray();
            Queue(() =>
            {
                var method = MethodBinder.Bind(function.Candidates, typeArguments?.Select(x => x.RuntimeType).ToArray(), values, out var target, out var parameters);
                resultType = (method as MethodInfo)?.ReturnType;
                return method.Invoke(target, parameters);
            });
        }

        public void NewString(string value)
        {
            Queue(() =>
            {
                resultType = typeof(string);
                return new string(value.ToCharArray());
            });
        }

        public void NewParameterizedObject(CorFunction constructor, CorType[] typeArguments, CorValue[] arguments)
        {
            var values = (arguments ?? new CorValue[0]).Select(x => x?.Object).ToArray();
            Queue(() =>
            {
                var type = constructor.Method.DeclaringType;
                if (type.IsGenericTypeDefinition)
                {
                    type = type.MakeGenericType(typeArguments.Select(x => x.RuntimeType).ToArray());
                }

                var method = (ConstructorInfo)MethodBinder.Bind(
                    type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .Where(x => x.MetadataToken == constructor.Method.MetadataToken).ToArray<MethodBase>(),
                    null,
                    values,
                    out _,
                    out var parameters);
                resultType = type;
                return method.Invoke(parameters);
            });
        }

        /// <summary>
        /// Creates a value of a type: zero for a primitive, null for a reference.
        /// </summary>
        public CorValue CreateValue(CorElementType type, CorClass managedClass)
        {
            var runtimeType = managedClass?.Type ?? GetType(type);
            return CorValue.Create(runtimeType.IsValueType ? Activator.CreateInstance(runtimeType) : null, runtimeType);
        }

        /// <summary>
        /// Aborts the evaluation: a queued one does not run, a running one gets a thread abort.
        /// </summary>
        public void Abort()
        {
            Thread.AbortEvaluation(this);
        }

        /// <summary>
        /// In this stub, RudeAbort does the same as Abort, whereas in the CLR debugging API a rude
        /// abort is a separate, harsher abort of the evaluation.
        /// </summary>
        public void RudeAbort()
        {
            Thread.AbortEvaluation(this);
        }

        internal void Run()
        {
            try
            {
                Result = CorValue.Create(evaluation(), resultType);
                ThrewException = false;
            }
            catch (TargetInvocationException ex)
            {
                SetException(ex.InnerException);
            }
            catch (Exception ex)
            {
                SetException(ex);
            }
        }

        internal void SetException(Exception exception)
        {
            Result = CorValue.Create(exception, typeof(Exception));
            ThrewException = true;
        }

        private static Type GetType(CorElementType type)
        {
            switch (type)
            {
                case CorElementType.ELEMENT_TYPE_BOOLEAN: return typeof(bool);
                case CorElementType.ELEMENT_TYPE_CHAR: return typeof(char);
                case CorElementType.ELEMENT_TYPE_I1: return typeof(sbyte);
                case CorElementType.ELEMENT_TYPE_U1: return typeof(byte);
                case CorElementType.ELEMENT_TYPE_I2: return typeof(short);
                case CorElementType.ELEMENT_TYPE_U2: return typeof(ushort);
                case CorElementType.ELEMENT_TYPE_I4: return typeof(int);
                case CorElementType.ELEMENT_TYPE_U4: return typeof(uint);
                case CorElementType.ELEMENT_TYPE_I8: return typeof(long);
                case CorElementType.ELEMENT_TYPE_U8: return typeof(ulong);
                case CorElementType.ELEMENT_TYPE_R4: return typeof(float);
                case CorElementType.ELEMENT_TYPE_R8: return typeof(double);
                case CorElementType.ELEMENT_TYPE_I: return typeof(IntPtr);
                case CorElementType.ELEMENT_TYPE_U: return typeof(UIntPtr);
                case CorElementType.ELEMENT_TYPE_STRING: return typeof(string);
                default: return typeof(object);
            }
        }

        private void Queue(Func<object> evaluation)
        {
            this.evaluation = evaluation;
            Result = null;
            Thread.QueueEvaluation(this);
        }
    }
}
