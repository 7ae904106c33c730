/*
 * Calls helper methods inside the debuggee by func-eval. On first use of each operation it loads
 * this debugger's own assembly into the target process with Assembly.LoadFrom, resolves the named
 * static method on the class a subclass names through AgentClassName, and caches the resolved
 * function. Each public method then creates an eval on the active thread, passes debuggee values
 * as arguments and interprets the result: XML strings become InjectedAgentDto.ResultData, sentinel
 * or null results become null, and a class-typed result is rethrown locally. Method-call arguments
 * are first gathered into an ArrayList built in the debuggee.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal abstract class InjectedAgentClientProxy
    {
        /// <summary>
        /// Debuggee whose active thread runs every eval made here; also used to look up modules and
        /// resolve types and functions.
        /// </summary>
        private readonly MDbgProcess process;

        // Functions of injected agent are cached to speedup injected agent invoking
        private MDbgFunction evaluateMembersFunction;
        private MDbgFunction tryEvaluateTypeMemberFunction;
        private MDbgFunction tryEvaluateTypeFunction;
        private MDbgFunction tryInvokeTypeMethodFunction;
        private MDbgFunction evaluateArrayElementsFunction;

        // Following functions are used to create collection type used for passing argument to TryInvokeTypeMethod method
        private CorType arrayListType;
        /// <summary>
        /// Resolved together with arrayListType on the first MakeArrayList call and reused
        /// afterwards; arrayListType being non-null is what marks all three as resolved.
        /// </summary>
        private MDbgFunction arrayListAddFunction;
        private Type arrayListMetadataType;
        /// <summary>
        /// A null reference value in the debuggee, created once and added for every null argument.
        /// </summary>
        private MDbgValue nullValue;

        protected InjectedAgentClientProxy(MDbgProcess process)
        {
            this.process = process;
        }

        /// <summary>
        /// Full name of the type in the injected assembly whose static methods are resolved by
        /// name; each subclass supplies its own.
        /// </summary>
        protected abstract string AgentClassName { get; }

        // NOTE: This function is called by the debugger client
        public InjectedAgentDto.ResultData EvaluateMembers(MDbgValue parentValue,
            EvaluatedMemberAttributes allowedAttributes, CancellationToken cancellationToken)
        {
            // Resolving also injects the agent assembly if it is not loaded yet; once the function
            // is cached, later calls skip both steps.
            if (evaluateMembersFunction == null)
            {
                evaluateMembersFunction = GetAgentFunction(InjectAgent(process), nameof(InjectedAgent.EvaluateMembers));
            }

            CorEval eval = process.Threads.Active.CorThread.CreateEval();
            // The attribute flags travel as a 32-bit integer value created through the same eval
            // that makes the call.
            CorGenericValue attributesValue =
                eval.CreateValue(CorElementType.ELEMENT_TYPE_I4, null).CastToGenericValue();
            attributesValue.SetValue((int)allowedAttributes);

            // Value types are boxed so they fit the agent parameter typed as object; references
            // are passed unchanged.
            MDbgValue boxedParentValue =
                parentValue.CorValue.Type == CorElementType.ELEMENT_TYPE_VALUETYPE ? parentValue.Box() : parentValue;

            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(process, eval, evaluateMembersFunction.CorFunction,
                new[] { boxedParentValue.CorValue, attributesValue }, cancellationToken);
            // A successful call yields a string; a class-typed result is treated as an exception
            // object and turned into a local Exception carrying its string form.
            if (eval.Result.Type == CorElementType.ELEMENT_TYPE_CLASS)
            {
                throw GetEvaluationException(eval.Result);
            }

            // The string is XML written by the agent with DataContractSerializer, holding either
            // result items or an error message.
            return InjectedAgentDto
                .Deserialize<InjectedAgentDto.ResultData>(eval.Result.CastToReferenceValue().Dereference()
                    .CastToStringValue().String);
        }

        // NOTE: This function is called by the debugger client
        public CorValue TryEvaluateTypeMember(CorValue type, CorValue memberName)
        {
            if (tryEvaluateTypeMemberFunction == null)
            {
                tryEvaluateTypeMemberFunction =
                    GetAgentFunction(InjectAgent(process), nameof(InjectedAgent.TryEvaluateTypeMember));
            }

            CorEval eval = process.Threads.Active.CorThread.CreateEval();
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(process, eval, tryEvaluateTypeMemberFunction.CorFunction,
                new[] { type, memberName });
            MDbgValue result = new MDbgValue(process, eval.Result);

            // The agent returns a MemberNotFound instance as a sentinel, recognised by its type
            // name and mapped to null; any other result is returned as is.
            if (result.TypeName == typeof(InjectedAgent.MemberNotFound).FullName)
            {
                return null;
            }

            return result.CorValue;
        }

        // NOTE: This function is called by the debugger client
        public CorValue TryInvokeTypeMethod(CorValue type, CorValue methodName, CorValue[] arguments)
        {
            if (tryInvokeTypeMethodFunction == null)
            {
                tryInvokeTypeMethodFunction =
                    GetAgentFunction(InjectAgent(process), nameof(InjectedAgent.TryInvokeTypeMethod));
            }

            // Arguments are wrapped in an ArrayList in the debuggee because the agent method takes
            // them as one collection.
            MDbgValue argumentsArrayList = MakeArrayList(arguments);

            CorEval eval = process.Threads.Active.CorThread.CreateEval();
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(process, eval, tryInvokeTypeMethodFunction.CorFunction,
                new[] { type, methodName, argumentsArrayList.CorValue });
            MDbgValue result = new MDbgValue(process, eval.Result);

            if (result.TypeName == typeof(InjectedAgent.MemberNotFound).FullName)
            {
                return null;
            }

            return eval.Result;
        }

        // NOTE: This function is called by the debugger client
        public CorValue TryEvaluateType(CorValue expression, CorValue prefixes)
        {
            if (tryEvaluateTypeFunction == null)
            {
                tryEvaluateTypeFunction = GetAgentFunction(InjectAgent(process), nameof(InjectedAgent.TryEvaluateType));
            }

            CorEval eval = process.Threads.Active.CorThread.CreateEval();
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(process, eval, tryEvaluateTypeFunction.CorFunction,
                new[] { expression, prefixes });
            MDbgValue result = new MDbgValue(process, eval.Result);
            // A null result means the agent found no type for the expression.
            if (result.IsNull)
            {
                return null;
            }

            return eval.Result;
        }

        // NOTE: This function is called by the debugger client
        public InjectedAgentDto.ResultData EvaluateArrayElements(
            MDbgValue parentValue,
            CancellationToken cancellationToken)
        {
            if (evaluateArrayElementsFunction == null)
            {
                evaluateArrayElementsFunction =
                    GetAgentFunction(InjectAgent(process), nameof(InjectedAgent.EvaluateArrayElements));
            }

            CorEval eval = process.Threads.Active.CorThread.CreateEval();
            // Unlike EvaluateMembers, the parent value is passed without boxing.
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(process, eval,
                evaluateArrayElementsFunction.CorFunction, new[] { parentValue.CorValue }, cancellationToken);

            if (eval.Result.Type == CorElementType.ELEMENT_TYPE_CLASS)
            {
                throw GetEvaluationException(eval.Result);
            }

            return InjectedAgentDto
                .Deserialize<InjectedAgentDto.ResultData>(eval.Result.CastToReferenceValue().Dereference()
                    .CastToStringValue().String);
        }

        private static MDbgModule InjectAgent(MDbgProcess process)
        {
            // The agent code lives in the same assembly as EvaluationInjectionService, so that
            // assembly's file path is what gets loaded into the debuggee.
            FileInfo agentFile = new FileInfo(typeof(EvaluationInjectionService).Assembly.Location);
            MDbgModule injectedModule = LoadAssemblyToTargetProcess(agentFile, process);
            if (injectedModule == null)
            {
                throw new Exception();
            }

            return injectedModule;
        }

        /// <summary>
        /// Invokes 'System.Reflection.Assembly.LoadFrom' in the target process to load assembly specified by <paramref name="assemblyFile"/>.
        /// </summary>
        private static MDbgModule LoadAssemblyToTargetProcess(FileInfo assemblyFile,
            MDbgProcess process)
        {
            // Lookup is by file name, so a second injection returns the module already loaded
            // instead of loading it again.
            MDbgModule loadedModule = process.Modules.Lookup(assemblyFile.Name);
            if (loadedModule != null)
            {
                // Module is already loaded in the target process
                return loadedModule;
            }

            // Finds the debuggee module whose file name matches the library defining Assembly on
            // the debugger side, then resolves its LoadFrom method there.
            MDbgModule assemblyModule = process.Modules.Lookup(Path.GetFileName(typeof(System.Reflection.Assembly).Assembly.Location));
            MDbgFunction loadFileFunction =
                process.ResolveFunctionName(assemblyModule, typeof(System.Reflection.Assembly).FullName, "LoadFrom");

            // Create eval here and use it for both creation of serverFile string and loading the assembly
            CorEval eval = process.Threads.Active.CorThread.CreateEval();

            // Load the agent. Create a serverFile string and pass it as an argument to the LoadFrom method invocation
            // Note the agent must be loaded as a file, not as a byte array, to be able to get stack frames from the agent assembly.
            eval.NewString(assemblyFile.FullName);
            // Running the process lets the NewString eval complete; its Result holds the new
            // string only after this wait.
            process.Go().WaitOne();
            CorValue fileNameCorValue = eval.Result;
            // LoadFrom runs with the file path; its return value is not used, and success is
            // checked by looking the module up again.
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(process, eval,
                loadFileFunction.CorFunction, new[] {fileNameCorValue});

            MDbgModule loadedAssembly = process.Modules.Lookup(assemblyFile.Name);
            if (loadedAssembly == null)
            {
                throw new Exception();
            }

            return loadedAssembly;
        }

        private MDbgValue MakeArrayList(CorValue[] values)
        {
            // Resolves ArrayList, its Add method and its metadata type on the first call only,
            // then creates an empty ArrayList through its parameterless constructor.
            MDbgValue CreateArrayList()
            {
                if (arrayListType == null)
                {
                    arrayListType = process.ResolveType("System.Collections.ArrayList");
                    MDbgModule module = process.Modules.Lookup(arrayListType.Class.Module);

                    arrayListAddFunction = process.ResolveFunctionName(module, "System.Collections.ArrayList", "Add");
                    arrayListMetadataType = module.Importer.GetType(arrayListType.Class.Token);
                }

                MDbgValue arrayList = ExpressionEvaluatorUtilities.CreateNewObject(
                    process,
                    arrayListType,
                    arrayListMetadataType,
                    new CorValue[0]);

                return arrayList;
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

            // One eval is reused for every Add call in the loop.
            CorEval eval = process.Threads.Active.CorThread.CreateEval();

            MDbgValue argumentsArrayList = CreateArrayList();

            for (int i = 0; i < values.Length; i++)
            {
                MDbgValue original = new MDbgValue(process, values[i]);
                MDbgValue added = original;
                if (original.IsNull)
                {
                    added = GetNullValue();
                }
                else
                {
                    CorElementType type = original.CorValue.Type;
                    // Primitives and value types are boxed so Add receives an object reference;
                    // strings and other reference types pass as they are. Example: an int argument
                    // is boxed, while a string or a class instance is not.
                    bool needsBoxing =
                        (!original.IsComplexType || type == CorElementType.ELEMENT_TYPE_VALUETYPE)
                        &&
                        type != CorElementType.ELEMENT_TYPE_STRING;

                    if (needsBoxing)
                    {
                        added = original.Box();
                    }
                }

                // Add is an instance method, so the list itself goes first in the argument array,
                // followed by the element.
                ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                    process,
                    eval,
                    arrayListAddFunction.CorFunction,
                    new[] { argumentsArrayList.CorValue, added.CorValue });
            }

            return argumentsArrayList;
        }

        private MDbgFunction GetAgentFunction(MDbgModule injectedModule, string functionName)
        {
            // Functions are looked up by name only within the injected module; an unresolved name
            // raises a plain Exception with no message.
            MDbgFunction function = injectedModule.Process.ResolveFunctionName(injectedModule, AgentClassName,
                functionName);
            if (function == null)
            {
                throw new Exception();
            }

            return function;
        }

        private Exception GetEvaluationException(CorValue value)
        {
            MDbgValue exceptionDetails = new MDbgValue(process, value);
            // GetStringValue(true) renders the debuggee exception object's details into the
            // message text.
            return new Exception(string.Format("Evaluation agent threw an exception: {0}",
                exceptionDetails.GetStringValue(true)));
        }
    }
}
