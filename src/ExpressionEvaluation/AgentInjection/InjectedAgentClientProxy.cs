/*
 * Drives the evaluation agent from the debugger side through the CLR debugging API. Each agent
 * function is resolved and cached on first use, and resolving loads the agent's assembly into the
 * debuggee with Assembly.LoadFrom unless a module with that file name is already loaded. Every
 * call creates a function evaluation on the active thread and passes debuggee values as arguments.
 * Member and array requests expect a serialized string back, while lookups map the MemberNotFound
 * sentinel or a null type to null. The agent class name comes from the subclass, and the ArrayList
 * helpers are resolved once and reused.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    /// <summary>
    /// The class proxies the communication with arbitrary injected evaluation agent on the CLR Debugging API level.
    /// </summary>
    internal abstract class InjectedAgentClientProxy
    {
        private readonly MDbgProcess process;
        /// <summary>
        /// Agent functions are resolved on first use and kept for the life of the proxy. After the
        /// first load, each InjectAgent call finds the module already present.
        /// </summary>
        private MDbgFunction? evaluateMembersFunction;
        private MDbgFunction? tryEvaluateTypeMemberFunction;
        private MDbgFunction? tryEvaluateTypeFunction;
        private MDbgFunction? tryInvokeTypeMethodFunction;
        private MDbgFunction? evaluateArrayElementsFunction;
        /// <summary>
        /// Resolved together on the first MakeArrayList call and reused afterwards.
        /// </summary>
        private CorType arrayListType;
        private MDbgFunction arrayListAddFunction;
        private Type arrayListMetadataType;
        /// <summary>
        /// Shared debuggee null reference used for null arguments; it is created once.
        /// </summary>
        private MDbgValue nullValue;

        protected abstract string AgentClassName { get; }

        protected InjectedAgentClientProxy(MDbgProcess process)
        {
            this.process = process;
        }

        public InjectedAgentDto.ResultData EvaluateMembers(
            MDbgValue parentValue, CorValue culture, EvaluatedMemberAttributes allowedAttributes,
            CancellationToken cancellationToken)
        {
            evaluateMembersFunction ??= GetAgentFunction(InjectAgent(process), nameof(InjectedAgent.EvaluateMembers));

            var corEval = process.Threads.Active.CorThread.CreateEval();
            // The member-attribute flags travel as a debuggee Int32 created by the eval. The
            // culture is already a debuggee value supplied by the caller.
            var attribute = corEval.CreateValue(CorElementType.ELEMENT_TYPE_I4, null).CastToGenericValue();
            attribute.SetValue((int)allowedAttributes);
            // The agent parameter is object, so value types are boxed before the call.
            var managedParentValue = parentValue.CorValue.Type == CorElementType.ELEMENT_TYPE_VALUETYPE
                ? parentValue.Box()
                : parentValue;

            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, corEval, evaluateMembersFunction.CorFunction,
                new[] { managedParentValue.CorValue, attribute, culture }, cancellationToken);

            // A class-typed result instead of the expected string is treated as an exception
            // thrown by the agent. Its string form is raised as a local exception.
            if (corEval.Result.Type == CorElementType.ELEMENT_TYPE_CLASS)
            {
                throw GetEvaluationException(corEval.Result);
            }

            return InjectedAgentDto.Deserialize<InjectedAgentDto.ResultData>(
                corEval.Result.CastToReferenceValue().Dereference().CastToStringValue().String);
        }

        public CorValue? TryEvaluateTypeMember(CorValue type, CorValue memberName)
        {
            tryEvaluateTypeMemberFunction ??= GetAgentFunction(
                InjectAgent(process), nameof(InjectedAgent.TryEvaluateTypeMember));

            var corEval = process.Threads.Active.CorThread.CreateEval();
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, corEval, tryEvaluateTypeMemberFunction.CorFunction, new[] { type, memberName }, default, null);
            var result = new MDbgValue(process, corEval.Result);

            // The sentinel is compared by type name because the agent's object lives in the
            // debuggee. Any other result, including a null reference, is returned as the member's
            // value.
            if (result.TypeName == typeof(InjectedAgent.MemberNotFound).FullName)
                return null;

            return result.CorValue;
        }

        public CorValue? TryInvokeTypeMethod(CorValue type, CorValue methodName, CorValue[] arguments)
        {
            tryInvokeTypeMethodFunction ??= GetAgentFunction(
                InjectAgent(process), nameof(InjectedAgent.TryInvokeTypeMethod));

            // Arguments are packed into one debuggee ArrayList that matches the agent's single
            // collection parameter, so any number of arguments fits in one call.
            var arrayList = MakeArrayList(arguments);

            var corEval = process.Threads.Active.CorThread.CreateEval();
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, corEval, tryInvokeTypeMethodFunction.CorFunction,
                new[] { type, methodName, arrayList.CorValue }, default, null);
            var result = new MDbgValue(process, corEval.Result);

            if (result.TypeName == typeof(InjectedAgent.MemberNotFound).FullName)
                return null;

            return corEval.Result;
        }

        public CorValue? TryEvaluateType(CorValue expression, CorValue prefixes)
        {
            tryEvaluateTypeFunction ??= GetAgentFunction(InjectAgent(process), nameof(InjectedAgent.TryEvaluateType));

            var corEval = process.Threads.Active.CorThread.CreateEval();
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, corEval, tryEvaluateTypeFunction.CorFunction, new[] { expression, prefixes }, default, null);
            var result = new MDbgValue(process, corEval.Result);

            // The agent returns null when no candidate name resolves.
            if (result.IsNull)
                return null;

            return corEval.Result;
        }

        public InjectedAgentDto.ResultData EvaluateArrayElements(
            MDbgValue parentValue, CorValue culture, CancellationToken cancellationToken)
        {
            evaluateArrayElementsFunction ??= GetAgentFunction(
                InjectAgent(process), nameof(InjectedAgent.EvaluateArrayElements));

            var corEval = process.Threads.Active.CorThread.CreateEval();
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, corEval, evaluateArrayElementsFunction.CorFunction,
                new[] { parentValue.CorValue, culture }, cancellationToken);

            if (corEval.Result.Type == CorElementType.ELEMENT_TYPE_CLASS)
            {
                throw GetEvaluationException(corEval.Result);
            }

            return InjectedAgentDto.Deserialize<InjectedAgentDto.ResultData>(
                corEval.Result.CastToReferenceValue().Dereference().CastToStringValue().String);
        }

        /// <summary>
        /// Loads the assembly that contains the evaluation agent into the debugged process.
        /// </summary>
        private static MDbgModule InjectAgent(MDbgProcess process)
        {
            // The agent is the assembly containing EvaluationInjectionService, and the debuggee
            // loads it from that file path.
            var assemblyLocation = new FileInfo(typeof(EvaluationInjectionService).Assembly.Location);

            var injectedModule = LoadAssemblyToTargetProcess(assemblyLocation, process);
            if (injectedModule == null)
                throw new Exception();

            return injectedModule;
        }

        private static MDbgModule? LoadAssemblyToTargetProcess(FileInfo assemblyFile, MDbgProcess process)
        {
            var fileName = assemblyFile.Name;
            // A module with the same file name already in the debuggee counts as loaded, so
            // repeated calls do not load it again.
            var module = process.Modules.Lookup(fileName);
            if (module != null)
                return module;

            // Note: MDbg probably does not support injecting assemblies, LoadFrom will be used as a workaround.
            var assemblyType = process.ResolveType("System.Reflection.Assembly");
            if (assemblyType == null)
                return null;

            var mdbgModule = process.Modules.Lookup(assemblyType.Class.Module);
            if (mdbgModule == null)
                return null;

            var loadAssemblyFunction = process.ResolveFunctionName(mdbgModule, "System.Reflection.Assembly",
                "LoadFrom");
            var eval = process.Threads.Active.CorThread.CreateEval();
            // NewString only sets up the evaluation. Running the process until it stops completes
            // it, so that eval.Result holds the debuggee string.
            eval.NewString(assemblyFile.FullName);
            process.Go().WaitOne();

            var argument = eval.Result;
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, eval, loadAssemblyFunction!.CorFunction, new[] { argument }, default, null);
            var injectedModule = process.Modules.Lookup(fileName);
            if (injectedModule == null)
                throw new Exception();

            return injectedModule;
        }

        private MDbgValue MakeArrayList(CorValue[] values)
        {
            // Creates an ArrayList containing arguments (CorValue instances), so they can be all passed in a single call
            MDbgValue CreateArrayList()
            {
                if (arrayListType == null)
                {
                    arrayListType = process.ResolveType("System.Collections.ArrayList");
                    var mdbgModule = process.Modules.Lookup(arrayListType.Class.Module);
                    arrayListAddFunction =
                        process.ResolveFunctionName(mdbgModule, "System.Collections.ArrayList", "Add");
                    arrayListMetadataType = mdbgModule.Importer.GetType(arrayListType.Class.Token);
                }

                return ExpressionEvaluatorUtilities.CreateNewObject(
                    process, arrayListType, arrayListMetadataType, Array.Empty<CorValue>());
            }

            MDbgValue GetNullValue()
            {
                if (nullValue == null)
                {
                    nullValue = new MDbgValue(process, process.Threads.Active.CorThread.CreateEval()
                        .CreateValue(CorElementType.ELEMENT_TYPE_CLASS, null));
                }

                return nullValue;
            }

            var corEval = process.Threads.Active.CorThread.CreateEval();
            var arrayList = CreateArrayList();

            for (var i = 0; i < values.Length; i++)
            {
                var mdbgValue = new MDbgValue(process, values[i]);
                var processed = mdbgValue;

                // A null argument is replaced by the shared null reference.
                if (mdbgValue.IsNull)
                {
                    processed = GetNullValue();
                }
                else
                {
                    var corType = mdbgValue.CorValue.Type;

                    // ArrayList.Add takes object, so primitives and value types are boxed, while
                    // strings and other reference types are added as they are. For example, an int
                    // 5 is boxed and a string is added unchanged.
                    var mustBeBoxed =
                        (!mdbgValue.IsComplexType || corType == CorElementType.ELEMENT_TYPE_VALUETYPE) &&
                        corType != CorElementType.ELEMENT_TYPE_STRING;
                    if (mustBeBoxed)
                    {
                        processed = mdbgValue.Box();
                    }
                }

                // Every Add reuses the same eval and is made one after another, so the list keeps
                // the argument order. The agent relies on that order to pick the overload.
                ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                    process, corEval, arrayListAddFunction.CorFunction, (new[] { arrayList.CorValue, processed.CorValue }), default);
            }

            return arrayList;
        }

        private MDbgFunction GetAgentFunction(MDbgModule injectedModule, string functionName)
        {
            // The class name comes from the subclass, so this implementation serves any agent
            // class that has these method names.
            var func = injectedModule.Process.ResolveFunctionName(injectedModule, AgentClassName, functionName);
            if (func == null)
                throw new Exception();

            return func;
        }

        private Exception GetEvaluationException(CorValue value)
        {
            var result = new MDbgValue(process, value);
            // The message embeds the debuggee exception's string form, read through MDbg.
            return new Exception("Evaluation agent threw an exception: " + result.GetStringValue(true));
        }
    }
}
