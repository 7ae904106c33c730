/*
 * Debugger-side half of the agent call. It makes sure the agent assembly is loaded into the
 * debuggee, resolves the agent entry methods on the class named by AgentClassName, and calls them
 * by function evaluation on the active thread. Each entry method is loaded and resolved on its
 * first use and then cached in a field. The agent returns XML text, which is read out of the
 * debuggee string and deserialized into ResultData; a class-typed evaluation result is turned into
 * an Exception instead.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection;
using Veldevik.Scripter.Debugger.ExpressionEvaluation;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal abstract class InjectedAgentClientProxy
    {
        private readonly MDbgProcess process;
        private MDbgFunction evaluateMembersFunction;
        private MDbgFunction evaluateArrayElementsFunction;

        protected InjectedAgentClientProxy(MDbgProcess process)
        {
            this.process = process;
        }

        public InjectedAgentDto.ResultData EvaluateMembers(MDbgValue parentValue,
            EvaluatedMemberAttributes allowedAttributes, CancellationToken cancellationToken)
        {
            if (evaluateMembersFunction == null)
            {
                evaluateMembersFunction = GetAgentEvaluateMembersFunction(InjectAgent(process));
            }

            var thread = process.Threads.Active.CorThread;
            var eval = thread.CreateEval();
            // The attribute flags travel as a 32-bit integer that is created in the debuggee and
            // set from the enum's integer value.
            var paramAllowedAttributes = eval.CreateValue(CorElementType.ELEMENT_TYPE_I4, null).CastToGenericValue();
            paramAllowedAttributes.SetValue((int) allowedAttributes);

            // The agent parameter is object, so a value-type value is boxed first; reference
            // values are passed as they are.
            var valueForPassingToInjectedMethod = parentValue.CorValue.Type == CorElementType.ELEMENT_TYPE_VALUETYPE
                ? parentValue.Box()
                : parentValue;
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(process, eval, evaluateMembersFunction.CorFunction,
                new[]
                {
                    valueForPassingToInjectedMethod.CorValue,
                    paramAllowedAttributes
                },
                cancellationToken);
            // The agent method returns a string, which has its own element type, so a class-typed
            // result is taken to be the exception object the evaluation threw.
            if (eval.Result.Type == CorElementType.ELEMENT_TYPE_CLASS)
            {
                throw GetEvaluationException(eval.Result);
            }

            // The result is a reference to the XML string the server proxy produced; dereferencing
            // it gives that string's text.
            return InjectedAgentDto.Deserialize<InjectedAgentDto.ResultData>(
                eval.Result.CastToReferenceValue().Dereference().CastToStringValue().String);
        }

        public InjectedAgentDto.ResultData EvaluateArrayElements(MDbgValue parentValue,
            CancellationToken cancellationToken)
        {
            if (evaluateArrayElementsFunction == null)
            {
                evaluateArrayElementsFunction = GetAgentEvaluateArrayElementsFunction(InjectAgent(process));
            }

            var thread = process.Threads.Active.CorThread;
            var eval = thread.CreateEval();

            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(process, eval,
                evaluateArrayElementsFunction.CorFunction,
                new[]
                {
                    parentValue.CorValue,
                },
                cancellationToken);
            if (eval.Result.Type == CorElementType.ELEMENT_TYPE_CLASS)
            {
                throw GetEvaluationException(eval.Result);
            }

            return InjectedAgentDto.Deserialize<InjectedAgentDto.ResultData>(
                eval.Result.CastToReferenceValue().Dereference().CastToStringValue().String);
        }

        protected abstract string AgentClassName { get; }

        private static MDbgModule InjectAgent(MDbgProcess process)
        {
            // The agent classes live in this same assembly, so its on-disk location is what gets
            // loaded into the debuggee.
            FileInfo agentAssemblyFileInfo = new FileInfo(typeof(EvaluationInjectionService).Assembly.Location);
            var result = LoadAssemblyToTargetProcess(agentAssemblyFileInfo, process);
            if (result == null)
            {
                throw new Exception();
            }

            return result;
        }

        private static MDbgModule LoadAssemblyToTargetProcess(FileInfo assemblyFile, MDbgProcess process)
        {
            // Looking up by file name first stops a later call from loading the assembly a second
            // time.
            var existingAgentModule = process.Modules.Lookup(assemblyFile.Name);
            if (existingAgentModule != null)
            {
                return existingAgentModule;
            }

            // mscorlib is found by the file name of the assembly that defines
            // System.Reflection.Assembly in the debugger's own runtime.
            var mscorlibModule =
                process.Modules.Lookup(Path.GetFileName(typeof(System.Reflection.Assembly).Assembly.Location));
            var loadMethod = process.ResolveFunctionName(mscorlibModule, "System.Reflection.Assembly", "LoadFrom");

            var pathString = assemblyFile.FullName;
            var eval = process.Threads.Active.CorThread.CreateEval();
            // Creating the path string needs its own evaluation. NewString only sets it up, Go
            // lets the debuggee run it, and WaitOne blocks until the debuggee stops, after which
            // Result holds the string passed to LoadFrom.
            eval.NewString(pathString);
            process.Go().WaitOne();
            var pathCorValue = eval.Result;
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(process, eval, loadMethod.CorFunction, new[] {pathCorValue},
                default(CancellationToken));

            // Looking the module up again confirms that LoadFrom actually loaded it into the
            // debuggee.
            var result = process.Modules.Lookup(assemblyFile.Name);
            if (result == null)
            {
                throw new Exception();
            }

            return result;
        }

        /// <summary>
        /// Resolves the static entry method on the agent class inside the injected module, and
        /// throws if it cannot be found.
        /// </summary>
        private MDbgFunction GetAgentEvaluateMembersFunction(MDbgModule injectedModule)
        {
            var f = injectedModule.Process.ResolveFunctionName(injectedModule, AgentClassName, "EvaluateMembers");
            if (f == null)
            {
                throw new Exception();
            }
            return f;
        }

        private MDbgFunction GetAgentEvaluateArrayElementsFunction(MDbgModule injectedModule)
        {
            var f = injectedModule.Process.ResolveFunctionName(injectedModule, AgentClassName, "EvaluateArrayElements");
            if (f == null)
            {
                throw new Exception();
            }
            return f;
        }

        private Exception GetEvaluationException(CorValue value)
        {
            MDbgValue exObj = new MDbgValue(process, value);
            return new Exception("Evaluation agent threw an exception: " + exObj.GetStringValue(true));
        }
    }
}
