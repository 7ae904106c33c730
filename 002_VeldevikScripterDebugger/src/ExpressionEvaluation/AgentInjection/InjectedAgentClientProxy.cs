/*
 * Drives the agent from the debugger side: each public method runs one agent function on the
 * active thread through a func-eval and converts what it returns. On first use, the assembly
 * holding EvaluationInjectionService is loaded into the target with Assembly.LoadFrom, unless a
 * module with that file name is already there. Each agent function is resolved once, in the class
 * AgentClassName names, and cached in a field. Listing calls expect a string that is deserialized
 * into InjectedAgentDto.ResultData, while the Try methods hand back a CorValue, or null when the
 * agent reports nothing found. Static-method arguments are first packed into an ArrayList built in
 * the target.
 */
using EasyPipes;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal abstract class InjectedAgentClientProxy
    {
        private readonly MDbgProcess process;

        /// <summary>
        /// Each is resolved lazily by the method of the same name and kept for the life of this
        /// proxy.
        /// </summary>
        private MDbgFunction evaluateMembersFunction;
        private MDbgFunction tryEvaluateTypeMemberFunction;
        private MDbgFunction tryEvaluateTypeFunction;
        private MDbgFunction tryInvokeTypeMethodFunction;
        private MDbgFunction evaluateArrayElementsFunction;

        /// <summary>
        /// ArrayList type data from the target, filled in together on the first MakeArrayList call.
        /// </summary>
        private CorType arrayListType;
        private MDbgFunction arrayListAddFunction;
        private Type arrayListMetadataType;

        /// <summary>
        /// A null reference made once and reused for every null argument added to an ArrayList.
        /// </summary>
        private MDbgValue nullValue;

        protected InjectedAgentClientProxy(MDbgProcess process)
        {
            this.process = process;
        }

        protected abstract string AgentClassName { get; }

        public InjectedAgentDto.ResultData EvaluateMembers(MDbgValue parentValue, EvaluatedMemberAttributes allowedAttributes, CancellationToken cancellationToken)
        {
            if (evaluateMembersFunction == null)
            {
                // The agent function has the same name as this method and lives in the class
                // AgentClassName names.
                evaluateMembersFunction = GetAgentFunction(InjectAgent(process), nameof(EvaluateMembers));
            }

            var corEval = process.Threads.Active.CorThread.CreateEval();

            // The attribute flags travel as a 4-byte integer, so their enum value has to fit in an
            // int.
            var intValue = corEval.CreateValue(CorElementType.ELEMENT_TYPE_I4, null).CastToGenericValue();
            intValue.SetValue((int)allowedAttributes);

            // 'box' the parent value to allow evaluation of members of value type instance members
            var parentValueToPass = parentValue.CorValue.Type == CorElementType.ELEMENT_TYPE_VALUETYPE
                ? parentValue.Box()
                : parentValue;

            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, corEval, evaluateMembersFunction.CorFunction, new CorValue[] { parentValueToPass.CorValue, intValue }, cancellationToken);

            // A string is expected back; a class-typed result is taken as the exception the agent
            // call raised.
            if (corEval.Result.Type == CorElementType.ELEMENT_TYPE_CLASS)
            {
                throw GetEvaluationException(corEval.Result);
            }

            // The returned reference is dereferenced to the string's text, which is then
            // deserialized locally.
            var resultString = corEval.Result.CastToReferenceValue().Dereference().CastToStringValue().String;
            var result = InjectedAgentDto.Deserialize<InjectedAgentDto.ResultData>(resultString);

            return result;
        }

        public CorValue TryEvaluateTypeMember(CorValue type, CorValue memberName)
        {
            if (tryEvaluateTypeMemberFunction == null)
            {
                tryEvaluateTypeMemberFunction = GetAgentFunction(InjectAgent(process), nameof(TryEvaluateTypeMember));
            }

            var corEval = process.Threads.Active.CorThread.CreateEval();
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, corEval, tryEvaluateTypeMemberFunction.CorFunction, new[] { type, memberName }, default);

            var returnedValue = new MDbgValue(process, corEval.Result);
            // Compared by full type name because the sentinel object lives in the target; this
            // keeps a null member value distinct from not-found.
            if (returnedValue.TypeName == typeof(InjectedAgent.MemberNotFound).FullName)
            {
                return null;
            }

            return returnedValue.CorValue;
        }

        public CorValue TryInvokeTypeMethod(CorValue type, CorValue methodName, CorValue[] arguments)
        {
            if (tryInvokeTypeMethodFunction == null)
            {
                tryInvokeTypeMethodFunction = GetAgentFunction(InjectAgent(process), nameof(TryInvokeTypeMethod));
            }

            // The argument array is copied into a target-side ArrayList, which the agent receives
            // as an ICollection.
            var argumentsValue = MakeArrayList(arguments);

            var corEval = process.Threads.Active.CorThread.CreateEval();

            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, corEval, tryInvokeTypeMethodFunction.CorFunction, new[] { type, methodName, argumentsValue.CorValue }, default);

            var returnedValue = new MDbgValue(process, corEval.Result);
            if (returnedValue.TypeName == typeof(InjectedAgent.MemberNotFound).FullName)
            {
                return null;
            }

            return corEval.Result;
        }

        public CorValue TryEvaluateType(CorValue expression, CorValue prefixes)
        {
            if (tryEvaluateTypeFunction == null)
            {
                tryEvaluateTypeFunction = GetAgentFunction(InjectAgent(process), nameof(TryEvaluateType));
            }

            var corEval = process.Threads.Active.CorThread.CreateEval();

            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, corEval, tryEvaluateTypeFunction.CorFunction, new[] { expression, prefixes }, default);

            var returnedValue = new MDbgValue(process, corEval.Result);
            // A null reference means no candidate name resolved to a type in the target.
            if (returnedValue.IsNull)
            {
                return null;
            }

            return corEval.Result;
        }

        public InjectedAgentDto.ResultData EvaluateArrayElements(MDbgValue parentValue, CancellationToken cancellationToken)
        {
            if (evaluateArrayElementsFunction == null)
            {
                evaluateArrayElementsFunction = GetAgentFunction(InjectAgent(process), nameof(EvaluateArrayElements));
            }

            var corEval = process.Threads.Active.CorThread.CreateEval();

            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, corEval, evaluateArrayElementsFunction.CorFunction, new[] { parentValue.CorValue }, cancellationToken);

            if (corEval.Result.Type == CorElementType.ELEMENT_TYPE_CLASS)
            {
                throw GetEvaluationException(corEval.Result);
            }

            var resultString = corEval.Result.CastToReferenceValue().Dereference().CastToStringValue().String;
            var result = InjectedAgentDto.Deserialize<InjectedAgentDto.ResultData>(resultString);

            return result;
        }

        private static MDbgModule InjectAgent(MDbgProcess process)
        {
            // The file that holds EvaluationInjectionService is the one loaded, and the target
            // opens it by the same full path.
            var assemblyFile = new FileInfo(typeof(EvaluationInjectionService).Assembly.Location);
            var injectedModule = LoadAssemblyToTargetProcess(assemblyFile, process);
            if (injectedModule == null)
            {
                throw new Exception();
            }

            return injectedModule;
        }

        private static MDbgModule LoadAssemblyToTargetProcess(FileInfo assemblyFile, MDbgProcess process)
        {
            // Matched by file name only, so a later call, or a copy already loaded, reuses the
            // existing module.
            var injectedModule = process.Modules.Lookup(assemblyFile.Name);
            if (injectedModule != null)
            {
                return injectedModule;
            }

            // LoadFrom is looked up in the target module whose file name matches the debugger's
            // own copy of the assembly that defines Assembly.
            var systemAssemblyModule = process.Modules.Lookup(Path.GetFileName(typeof(Assembly).Assembly.Location));
            var loadFromMethod = process.ResolveFunctionName(systemAssemblyModule, $"{typeof(Assembly).FullName}", nameof(Assembly.LoadFrom));

            var corEval = process.Threads.Active.CorThread.CreateEval();
            // NewString only sets up the allocation; resuming the process and waiting lets it
            // finish, so Result then holds the path string.
            corEval.NewString(assemblyFile.FullName);
            process.Go().WaitOne();
            var filenameValue = corEval.Result;

            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, corEval, loadFromMethod.CorFunction, new[] { filenameValue }, default);

            // Looked up again after the load; if no module matches, this is treated as a failure.
            injectedModule = process.Modules.Lookup(assemblyFile.Name);
            if (injectedModule == null)
            {
                throw new Exception();
            }

            return injectedModule;
        }

        private MDbgValue MakeArrayList(CorValue[] values)
        {
            MDbgValue CreateArrayList()
            {
                if (arrayListType == null)
                {
                    // The type, the Add function and the metadata type are resolved once together,
                    // because all three depend on the module that holds ArrayList.
                    arrayListType = process.ResolveType(typeof(System.Collections.ArrayList).FullName);
                    var arrayListContainingModule = process.Modules.Lookup(arrayListType.Class.Module);
                    arrayListAddFunction = process.ResolveFunctionName(arrayListContainingModule, typeof(System.Collections.ArrayList).FullName, nameof(System.Collections.ArrayList.Add));
                    arrayListMetadataType = arrayListContainingModule.Importer.GetType(arrayListType.Class.Token);
                }

                var arrayListObj = ExpressionEvaluatorUtilities.CreateNewObject(process, arrayListType, arrayListMetadataType);
                return arrayListObj;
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

            // One eval object is reused for every Add call in the loop.
            var corEval = process.Threads.Active.CorThread.CreateEval();
            var arrayList = CreateArrayList();

            for (var i = 0; i < values.Length; i++)
            {
                var val = new MDbgValue(process, values[i]);
                var candidate = val;
                if (val.IsNull)
                {
                    candidate = GetNullValue();
                }
                else
                {
                    var corValType = val.CorValue.Type;
                    // Primitives and structs are boxed so that Add receives an object reference,
                    // while strings and other reference types go in unchanged. For an int 5 and a
                    // string "x", Add receives a boxed Int32 and the string itself.
                    var shouldBeBoxed = (!val.IsComplexType || corValType == CorElementType.ELEMENT_TYPE_VALUETYPE) && corValType != CorElementType.ELEMENT_TYPE_STRING;
                    if (shouldBeBoxed)
                    {
                        candidate = val.Box();
                    }
                }

                ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                    process, corEval, arrayListAddFunction.CorFunction, new[] { arrayList.CorValue, candidate.CorValue }, default);
            }

            return arrayList;
        }

        private MDbgFunction GetAgentFunction(MDbgModule injectedModule, string functionName)
        {
            // A missing agent function throws rather than returning null, so callers can cache the
            // result without checking it.
            var result = injectedModule.Process.ResolveFunctionName(injectedModule, AgentClassName, functionName);
            if (result == null)
            {
                throw new Exception();
            }

            return result;
        }

        private Exception GetEvaluationException(CorValue value)
        {
            var exceptionValue = new MDbgValue(process, value);
            // The exception value's string form, from GetStringValue(true), becomes the message.
            return new Exception("Evaluation agent threw an exception: " + exceptionValue.GetStringValue(true));
        }
    }
}
