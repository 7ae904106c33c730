/*
 * Evaluates, assigns and lists debugger expressions against a paused managed process through the
 * MDbg and CorDebug APIs. The public entry points hand each expression to a provider from the
 * lazily created EvaluationProviderFactory, which is built with this instance as its
 * IEvaluationProviderSite. Names are resolved here in a fixed order: locals, arguments, fields,
 * properties, parameterless methods, using-static types and finally types. Every call into the
 * debuggee goes through MakeEvalFunctionCall, which runs the cross-thread check and passes the
 * cancellation token stored for the current public call. Subclasses supply the language-specific
 * parts: member-access parsing, alias keywords, null text, array syntax and the injection service.
 */
using Veldevik.Common;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.CorMetadata;
using Microsoft.Samples.Debugging.MdbgEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// Abstract base for a language-specific evaluator. State shared across calls is the debuggee
    /// string cache, the re-entry flag, the current cancellation token and a one-shot unescape
    /// function used while recursing into rewritten expressions.
    /// </summary>
    internal abstract class ExpressionEvaluationService : IEvaluationProviderSite, IMemberAccessExpressionBuilder
    {
        #region Fields

        /// <summary>
        /// Cache of debuggee string values keyed by their text, filled by GetString. Each distinct
        /// text is created in the debuggee once per service instance, and entries are never
        /// removed.
        /// </summary>
        private readonly Dictionary<string, CorValue> strings = new();

        /// <summary>
        /// Consulted before each function eval, so a call that could touch another thread can be
        /// rejected first.
        /// </summary>
        private CrossThreadEvaluationChecker crossThreadEvaluationChecker;
        /// <summary>
        /// Supplies the frame that names are resolved against; it is read anew on each lookup, so
        /// evaluation follows the caller's current frame.
        /// </summary>
        private Func<MDbgFrame> getCurrentManagedFrameFunc;
        private Action<string> logFunc;
        private MDbgProcess process;

        /// <summary>
        /// Set by EvaluateExpression and EvaluateChildren for the length of one call. A second call
        /// that starts while it is set throws instead of interleaving evals.
        /// </summary>
        private volatile bool evaluationInProgress;

        /// <summary>
        /// Token of the public call in progress. It is handed to every eval and reset to default
        /// when EvaluateExpression or EvaluateChildren finishes.
        /// </summary>
        private CancellationToken cancellationToken;

        /// <summary>
        /// One-shot transform applied to the next expression reaching
        /// EvaluateExpressionInCurrentFrameContext, which then clears it. It is set just before
        /// recursing into a captured-variable or generated-field expression so the escaped text is
        /// restored. EvaluateMemberAccess also applies it to identifiers but does not clear it.
        /// </summary>
        private Func<string, string> unescapeNextExpressionFunc;

        private EvaluationProviderFactory evaluationProviderFactory;

        private EvaluationInjectionService evaluationInjectionService;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Only stores its collaborators and creates the cross-thread checker. The provider factory
        /// and the injection service are built later, on first use.
        /// </summary>
        public ExpressionEvaluationService(MDbgProcess process, Func<MDbgFrame>
            getCurrentManagedFrameFunc, Action<string> logFunc,
            IScopeResolutionService scopeResolutionService)
        {
            this.process = process;
            this.getCurrentManagedFrameFunc = getCurrentManagedFrameFunc;
            this.logFunc = logFunc;
            ScopeResolutionService = scopeResolutionService;

            crossThreadEvaluationChecker = new CrossThreadEvaluationChecker(process);
        }

        #endregion Constructors

        #region Properties

        public EvaluationProviderFactory EvaluationProviderFactory
        {
            get
            {
                // Created on first access and reused afterwards, so every provider shares this
                // instance as its site.
                evaluationProviderFactory ??= new EvaluationProviderFactory(this);

                return evaluationProviderFactory;
            }
        }

        public MDbgProcess Process { get { return process; } }

        /// <summary>
        /// Read only by EvaluateMemberAccess when it matches a field name. Other lookups in this
        /// class compare names exactly.
        /// </summary>
        protected virtual bool CaseSensitive { get { return true; } }

        /// <summary>
        /// Text shown for a null value, both in results and in ObjectToString.
        /// </summary>
        protected abstract string NullStringValue { get; }

        protected Func<MDbgFrame> GetCurrentManagedFrameFunc { get { return getCurrentManagedFrameFunc; } }

        protected EvaluationInjectionService EvaluationInjectionService
        {
            get
            {
                // Built through the abstract factory method on first use, so the subclass decides
                // the concrete injection strategy.
                evaluationInjectionService ??= CreateEvaluationInjectionService();

                return evaluationInjectionService;
            }
        }

        protected IScopeResolutionService ScopeResolutionService { get; }

        protected abstract Language Language { get; }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Evaluates one expression through a provider chosen for it. Cancellation propagates
        /// unchanged. Any other failure is wrapped in an exception with a fixed message that
        /// carries the original as its inner exception.
        /// </summary>
        public EvaluationResult EvaluateExpression(string expression, CancellationToken cancellationToken)
        {
            // Guards against re-entry, for example when a provider calls back into this method
            // while an evaluation is still running.
            if (evaluationInProgress)
            {
                throw new Exception();
            }

            evaluationInProgress = true;
            this.cancellationToken = cancellationToken;

            try
            {
                return EvaluationProviderFactory.CreateProvider(expression, EvaluationOptions.None)
                    .Evaluate(expression);
            }
            catch (OperationCanceledException)
            {
                // Rethrown as is, so callers can tell a cancelled evaluation apart from a failed
                // one.
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot evaluate expression.", ex);
            }
            finally
            {
                // Cleared in finally, so a failed or cancelled evaluation does not block the next
                // one.
                evaluationInProgress = false;
                this.cancellationToken = default;
            }
        }

        /// <summary>
        /// Assigns a value in three steps: evaluate the right side, then try a property setter,
        /// then fall back to writing the storage location directly. It returns the left side
        /// re-evaluated, so the caller sees the value actually stored.
        /// </summary>
        public EvaluationResult SetExpressionValue(string leftSideExpression,
            string rightSideExpression, CancellationToken cancellationToken)
        {
            var thisT = this as IEvaluationProviderSite;
            // Stored so that evals made while evaluating the right side can be cancelled. This
            // method does not set the re-entry flag.
            this.cancellationToken = cancellationToken;
            // Goes through the site method, which reports failure as a Result instead of throwing,
            // so an invalid right side becomes an error result.
            var rightSideValueResult = thisT.EvaluateExpression(rightSideExpression);
            if (rightSideValueResult.IsFailure)
            {
                return thisT.GetExpressionEvaluationResult(
                    rightSideExpression, rightSideValueResult);
            }

            try
            {
                var rightSideValue = ((CorDebugValue)rightSideValueResult.Value).Value;

                // A left side such as "obj.Prop" is set through its set_ accessor first. If no
                // set_ accessor exists, FindMethod falls back to a method with the bare name that
                // matches the argument types.
                if (!TrySetValueByPropertyAccess(leftSideExpression, rightSideValue))
                {
                    // Reached when the left side is not a member access or no setter was found.
                    // SetValue returns null on success.
                    var error = SetValue(leftSideExpression, rightSideValue);
                    if (error != null)
                    {
                        return error;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from either assignment path are turned into an error result for the
                // left side, not thrown.
                return GetErrorResult(leftSideExpression, "Error while setting value: " + ex.Message);
            }

            // Reading the value back goes through the guarded public path, so it uses the same
            // token and the same re-entry rules.
            return EvaluateExpression(leftSideExpression, cancellationToken);
        }

        /// <summary>
        /// Lists the children of an expression through a provider. The flag and token are reset as
        /// soon as the provider returns its sequence, so any work deferred until the caller
        /// enumerates it runs with the default token.
        /// </summary>
        public IEnumerable<EvaluationResult> EvaluateChildren(string expression, EvaluationOptions options, CancellationToken cancellationToken)
        {
            // Same re-entry guard as EvaluateExpression.
            if (evaluationInProgress)
            {
                throw new Exception();
            }

            evaluationInProgress = true;
            this.cancellationToken = cancellationToken;

            try
            {
                return EvaluationProviderFactory.CreateProvider(expression, options)
                    .EvaluateChildren(expression);
            }
            finally
            {
                evaluationInProgress = false;
                this.cancellationToken = default;
            }
        }

        /// <summary>
        /// Collects the argument and active local names of the current frame. The result is empty
        /// when there is no frame or no function. Names containing '$' are skipped.
        /// </summary>
        public VariablesRetrievalResult GetVariablesInScope()
        {
            List<string> list = new List<string>();
            MDbgFrame managedFrame = getCurrentManagedFrameFunc();

            if (managedFrame == null)
            {
                return new VariablesRetrievalResult();
            }

            var function = managedFrame.Function;

            if (managedFrame.Function == null)
            {
                return new VariablesRetrievalResult();
            }


            // The "this" argument is never listed itself. When its type holds one of the generated
            // outer fields, the fields of that field's value are listed in its place.
            foreach (var val in function.GetArguments(managedFrame))
            {
                if (val.Name == "this")
                {
                    if (CheckScriptHasGeneratedThisField(val, out string fieldName))
                    {

                        // All instance and static fields, public and non-public, of the outer
                        // object are added by name.
                        list.AddRange(val.GetField(fieldName).GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, false).Select(x => x.Name).ToList());
                    }
                }
                else if (!val.Name.Contains("$"))
                {
                    list.Add(val.Name);
                }
            }

            foreach (var local in function.GetActiveLocalVars(managedFrame))
            {
                if (!local.Name.Contains("$"))
                {
                    list.Add(local.Name);
                }
            }

            return new VariablesRetrievalResult { VariableNames = list.ToArray() };
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Reports whether an object value can be expanded. Arrays return false here;
        /// GetExpressionEvaluationResult treats arrays as expandable on its own.
        /// </summary>
        bool IEvaluationProviderSite.HasMembers(DebuggerValue valueBase, EvaluatedMemberAttributes allowedAttributes)
        {
            var value = ((CorDebugValue)valueBase).Value;

            if (value.IsArrayType)
            {
                return false;
            }

            BindingFlags bindingFlags = MemberEvaluationService.GetBindingFlagsForMemberAttributes(
                allowedAttributes);

            // A matching field short-circuits the check. GetPropertyTypes is a lazy iterator, so
            // Any stops walking the base chain at the first matching getter.
            var result =
                value.GetFieldTypes(bindingFlags, false)
                .Any(MemberEvaluationService.GetFieldPredicateForMemberAttributes(allowedAttributes))
                ||
                GetPropertyTypes(value, bindingFlags)
                .Any( MemberEvaluationService.GetMethodPredicateForMemberAttributes(allowedAttributes));

            return result;
        }

        private void Log(string message)
        {
            logFunc?.Invoke(message);
        }

        /// <summary>
        /// Expands a value in the debuggee through the injection service: element by element for
        /// arrays, member by member for everything else, under the current cancellation token.
        /// </summary>
        IEnumerable<EvaluationResult> IEvaluationProviderSite.EvaluateMembersOrArrayElements(string expression, DebuggerValue valueBase,
            EvaluatedMemberAttributes allowedAttributes, Func<FieldInfo, bool> fieldPredicate,
            Func<MethodInfo, bool> methodPredicate)
        {
            var value = ((CorDebugValue)valueBase).Value;

            if (value.IsArrayType)
            {
                return EvaluationInjectionService.EvaluateArrayElements(
                    expression,
                    value,
                    cancellationToken);
            }
            else
            {
                return EvaluationInjectionService.EvaluateMembers(
                    expression,
                    value,
                    allowedAttributes,
                    cancellationToken);
            }
        }

        /// <summary>
        /// Maps the dereferenced runtime type to a metadata Type by looking up its class token in
        /// the importer of the module that defines it.
        /// </summary>
        Type IEvaluationProviderSite.GetValueType(DebuggerValue valueBase)
        {
            var value = ((CorDebugValue)valueBase).Value;

            var valueType = value.DereferencedCorValue.ExactType;

            var module = this.process.Modules.Lookup(MDbgValue.GetTypeClass(process, valueType).Module);

            return module.Importer.GetType(MDbgValue.GetTypeClass(process, valueType).Token);
        }

        /// <summary>
        /// Makes sure an assembly is loaded in the debuggee. When no module with its simple name is
        /// present, it calls Assembly.LoadWithPartialName there with the full name. It throws if
        /// the module is still missing afterwards.
        /// </summary>
        void IEvaluationProviderSite.EnsureAssemblyLoadedToProcess(AssemblyName assemblyName)
        {
            if (process.Modules.Lookup(assemblyName.Name) != null)
            {
                return;
            }

            // The module is found by the file name of the assembly that defines
            // System.Reflection.Assembly in this process; the debuggee must have a module with
            // that file name.
            var scriptingAssemblyModule = process.Modules.Lookup(Path.GetFileName(
                typeof(Assembly).Assembly.Location));
            var scriptingAssemblyLoadFunc = process.ResolveFunctionName(
                scriptingAssemblyModule, "System.Reflection.Assembly", "LoadWithPartialName", null);

            var evaluation = process.Threads.Active.CorThread.CreateEval();
            evaluation.NewString(assemblyName.FullName);
            // NewString only queues the eval. The process has to run until the eval completes
            // before its result can be read.
            process.Go().WaitOne();

            var assemblyString = evaluation.Result;
            MakeEvalFunctionCall(evaluation, scriptingAssemblyLoadFunc.CorFunction, new[] { assemblyString });

            if (process.Modules.Lookup(assemblyName.Name) == null)
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Adapts the protected evaluation to a Result. A null value counts as failure, with a
        /// default message when no error text was produced.
        /// </summary>
        Result<DebuggerValue> IEvaluationProviderSite.EvaluateExpression(string expression)
        {
            string errorMessage;
            var eval = EvaluateExpression(expression, out errorMessage);
            if (eval == null)
            {
                if (string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = "Unable to evaluate expression.";
                }
                return Result.Fail<DebuggerValue>(errorMessage);
            }

            return Result.Ok<DebuggerValue>(new CorDebugValue(eval));
        }

        /// <summary>
        /// Single gateway for function evals. The cross-thread check runs first, so a rejected call
        /// never reaches the debuggee. Callers read the return value from eval.Result afterwards.
        /// </summary>
        public void MakeEvalFunctionCall(
            CorEval eval, CorFunction function,
            CorValue[] arguments, CorType[] genericTypeParameters = null, CorType[] genericMethodParameters = null)
        {
            crossThreadEvaluationChecker.CheckCrossThreadAccess(eval, function, arguments, cancellationToken);

            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(
                process, eval, function, arguments, cancellationToken, genericTypeParameters, genericMethodParameters);
        }

        public MDbgFrame GetCurrentManagedFrame()
        {
            return getCurrentManagedFrameFunc();
        }

        /// <summary>
        /// A failed Result becomes an error result with its message; a successful one is formatted
        /// by the private overload.
        /// </summary>
        EvaluationResult IEvaluationProviderSite.GetExpressionEvaluationResult(string expression,
            Result<DebuggerValue> mv)
        {
            if (mv.IsFailure)
            {
                return GetErrorResult(expression, mv.ErrorMessage);
            }

            var value = ((CorDebugValue) mv.Value).Value;
            return GetExpressionEvaluationResult(expression, value);
        }

        string IMemberAccessExpressionBuilder.MakeArrayElementAccessExpression(string arrayExpression, int[] indices)
        {
            return MakeArrayElementAccessExpression(arrayExpression, indices);
        }

        string IMemberAccessExpressionBuilder.MakeMemberAccessExpression(string left, string right)
        {
            return MakeMemberAccessExpression(left, right);
        }

        /// <summary>
        /// For example, className "Foo" and parameterList "1, 2" give "new Foo(1, 2)".
        /// </summary>
        string IEvaluationProviderSite.GetObjectCreationExpression(string className, string parameterList)
        {
            return "new " + className + "(" + parameterList + ")";
        }

        /// <summary>
        /// Returns null when the text is not an alias keyword. TryEvaluateType then uses the text
        /// unchanged as the type name.
        /// </summary>
        protected abstract string TryGetTypeNameFromAliasKeyword(string alias);

        protected string GetTypeNameFromAliasKeyword(string alias)
        {
            var name = TryGetTypeNameFromAliasKeyword(alias);

            if (name == null)
            {
                throw new InvalidOperationException();
            }

            return name;
        }

        /// <summary>
        /// Nested types use '+' in CLR names; for example "Outer+Inner" becomes "Outer.Inner".
        /// </summary>
        protected virtual string ClrTypeNameToTypeNameExpression(string clrTypeName)
        {
            return clrTypeName.Replace("+", ".");
        }

        protected abstract bool TryParseMemberAccessExpression(string expression, out MDbgValue value, out string identifier);

        /// <summary>
        /// Reads array items only. Each index argument is read as a primitive and unboxed to int;
        /// any index that fails to read, including a boxed long, makes the result null. For
        /// example, indices 1 and 2 fetch item [1,2].
        /// </summary>
        protected MDbgValue EvaluateElementAccess(MDbgValue instance, MDbgValue[] arguments)
        {
            if (instance != null && instance.IsArrayType)
            {
                IList<int> indices = new List<int>();
                foreach (var arg in arguments)
                {
                    try
                    {
                        int val = (int)arg.CorValue.CastToGenericValue().GetValue();
                        indices.Add(val);
                    }
                    catch
                    {
                        return null;
                    }
                }
                var indicesArr = indices.ToArray();
                return instance.GetArrayItem(indicesArr);
            }

            return null;
        }

        protected abstract EvaluationInjectionService CreateEvaluationInjectionService();

        /// <summary>
        /// Default evaluation reports no error text, so failures surface as the generic message
        /// from the site. Subclasses can override this to supply a message.
        /// </summary>
        protected virtual MDbgValue EvaluateExpression(string expression, out string errorMessage)
        {
            errorMessage = null;
            return GetValueFromExpression(expression);
        }

        /// <summary>
        /// Calls a method or property accessor and wraps the result. A null or TypeValue instance
        /// is handled statically through the injection service. Primitive instances are handled
        /// locally by reflection. Other instances have the method looked up on their exact type and
        /// its base types and called in the debuggee.
        /// </summary>
        protected MDbgValue EvaluateInvocation(MDbgValue instance, CorType targetType, string methodName,
            MDbgValue[] arguments, PropertyAccessDirection propertyAccessDirection = PropertyAccessDirection.Get)
        {
            string fullMemberName;
            CorValue returnedValue;

            if (instance is TypeValue || instance == null)
            {
                if (instance == null)
                {
                    // With no instance, the type enclosing the current source line is used as the
                    // static target.
                    instance = TryEvaluateCurrentType();

                    if (instance == null)
                    {
                        return null;
                    }
                }

                // The injection service receives the method name as a cached debuggee string. If
                // no method is invoked, the name is tried as a field or property of the type
                // instead.
                returnedValue = EvaluationInjectionService.TryInvokeTypeMethod(((TypeValue)instance).Type,
                    GetString(methodName), arguments.Select(x => x.CorValue).ToArray());

                if (returnedValue == null)
                {
                    returnedValue = EvaluationInjectionService.TryEvaluateTypeMember(((TypeValue)instance).Type,
                        GetString(methodName));
                }

                if (returnedValue == null)
                {
                    return null;
                }
                else
                {
                    return new MDbgValue(Process, returnedValue);
                }
            }

            var instanceVal = instance.DereferencedCorValue;
            // Primitive values are not called in the debuggee; their methods run on a local copy
            // of the value.
            if (instance != null && IsPrimitiveValueType(instanceVal.ExactType))
            {
                return EvaluateInvocationForPrimitiveValueType(instance, methodName, arguments);
            }


            var thread = Process.Threads.Active;
            var frame = GetCurrentManagedFrameFunc();
            var function = frame.Function;

            MDbgModule targetModule;
            CorType targetCorType;

            // Without an explicit target type, the module and the type come from the instance's
            // exact runtime type.
            if (targetType == null)
            {
                if (instance == null && !function.MethodInfo.IsStatic)
                {
                    instance = function.GetArguments(frame)[0];
                }

                targetModule = instance != null ? Process.Modules.Lookup(
                    Microsoft.Samples.Debugging.MdbgEngine.MDbgValue.GetTypeClass(process, instanceVal.ExactType).Module) : function.Module;
                targetCorType = instance != null ? instanceVal.ExactType :
                    function.Module.CorModule.GetClassFromToken(
                    function.MethodInfo.DeclaringType.MetadataToken).GetParameterizedType(CorElementType.ELEMENT_TYPE_CLASS, new CorType[0]);
            }
            else
            {
                // An explicit target type is only accepted for static calls; a target type given
                // together with an instance throws.
                if (instance != null)
                {
                    throw new Exception();
                }
                targetModule = Process.Modules.Lookup(MDbgValue.GetTypeClass(process, targetType).Module);
                targetCorType = targetType;
            }

            fullMemberName = string.Empty;

            var argumentTypes = new List<Type>();
            var argumentList = arguments.ToList();
            // The instance is placed first in the argument type list because
            // ResolvePossibleOverload prepends the declaring type to the parameters of instance
            // methods.
            if (instance != null)
            {
                argumentList.Insert(0, instance);
            }

            foreach (var arg in argumentList)
            {
                argumentTypes.Add(ExpressionEvaluatorUtilities.GetCorValueType(process, arg.CorValue));
            }

            var method = FindMethod(targetModule, targetCorType, argumentTypes.ToArray(),
                methodName, propertyAccessDirection, out fullMemberName, out var declaringType);

            if (method != null)
            {
                var eval = Process.Threads.Active.CorThread.CreateEval();
                // The function is taken from the module of the type that declared the method,
                // which can be a base type in another module.
                var module = Process.Modules.Lookup(MDbgValue.GetTypeClass(process, declaringType).Module);
                var func = module.GetFunction(method.MetadataToken);

                var functionMethodName = methodName;

                // Builds the eval arguments, with the instance first for instance methods. For
                // methods, the display name becomes, for example, "Add(x,y)" for arguments named x
                // and y; property names stay unchanged.
                var values = ProcessMethodInfo(arguments, ref functionMethodName, method.IsStatic, IsProperty(method), instance?.DereferencedCorValue);

                // The target type's generic arguments are passed as type parameters; no
                // method-level generic arguments are supplied.
                var genericTypes = targetCorType.TypeParameters.Cast<CorType>().ToArray();

                MakeEvalFunctionCall(eval, func.CorFunction, values, genericTypes);

                return new MDbgValue(process, functionMethodName, eval.Result);
            }

            return null;
        }

        /// <summary>
        /// Resolves "instance.identifier" in this order: a static member when the instance is a
        /// type, then a field of an object value, then Length for arrays, then a getter or
        /// parameterless method via EvaluateInvocation. A null instance yields null.
        /// </summary>
        protected MDbgValue EvaluateMemberAccess(MDbgValue instance, string identifier)
        {
            if (instance == null)
            {
                return null;
            }

            if (instance is TypeValue)
            {
                var variable = EvaluationInjectionService.TryEvaluateTypeMember(((TypeValue)instance).Type,
                    GetString(identifier));

                if (variable == null)
                {
                    return null;
                }
                else
                {
                    return new MDbgValue(Process, variable);
                }
            }

            if (instance.IsComplexType)
            {
                var fields = instance.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, true);

                // The pending unescape is applied so escaped generated field names match, and it
                // is left set.
                if (unescapeNextExpressionFunc != null)
                {
                    identifier = unescapeNextExpressionFunc(identifier);
                }

                foreach (var field in fields)
                {
                    // Field names are compared case-insensitively only when the subclass turns
                    // CaseSensitive off.
                    if (string.Compare(field.Name, identifier, !CaseSensitive) == 0)
                    {
                        return field;
                    }
                }
            }

            if (instance.IsArrayType)
            {
                return EvaluateArrayPropertyAccess(instance, identifier);
            }

            return EvaluateInvocation(instance, null, identifier,
                new MDbgValue[0], PropertyAccessDirection.Get);
        }

        /// <summary>
        /// Returns true whenever EvaluateInvocation finds and calls a set_ accessor or a matching
        /// method. For a type target, the call goes to the injection service with the value as the
        /// argument.
        /// </summary>
        protected bool SetMemberValue(MDbgValue instance, string identifier, MDbgValue value)
        {
            return EvaluateInvocation(instance, null, identifier,
                new MDbgValue[] { value }, PropertyAccessDirection.Set) != null;
        }

        /// <summary>
        /// Calls System.Object.ToString in the debuggee on the dereferenced value and reads the
        /// returned string. The method is resolved in the module whose file name matches this
        /// process's core library.
        /// </summary>
        protected virtual object InvokeToString(MDbgValue mv)
        {
            var scriptingAssemblyModule = process.Modules.Lookup(Path.GetFileName(
                typeof(Object).Assembly.Location));
            var scriptingAssemblyLoadFunc = process.ResolveFunctionName(
                scriptingAssemblyModule, "System.Object", "ToString", null);

            var eval =
                process.Threads.Active.CorThread.CreateEval();

            MakeEvalFunctionCall(eval, scriptingAssemblyLoadFunc.CorFunction, new[] { mv.DereferencedCorValue });

            var result = eval.Result;

            return result.CastToReferenceValue().Dereference().CastToStringValue().String;
        }

        /// <summary>
        /// Makes the special name parseable, for example "$exception" becomes "__0exception".
        /// </summary>
        protected string PrepareExceptionEvaluationExpressionForParsing(string input)
        {
            return input.Replace("$", "__0");
        }

        /// <summary>
        /// Entry point for frame-based lookups. "$exception" and its escaped form bypass name
        /// resolution.
        /// </summary>
        protected MDbgValue GetValueFromExpression(string expression)
        {
            // Special case for exceptions
            if (expression == "$exception" || expression == PrepareExceptionEvaluationExpressionForParsing("$exception"))
            {
                // The exception currently reported on the active thread is returned.
                var exceptionVal = process.Threads.Active.CurrentException;

                // A TargetInvocationException is unwrapped one level through its _innerException
                // field, so the exception thrown inside the invoked code is shown.
                if (exceptionVal.TypeName.Contains("TargetInvocationException"))
                {
                    exceptionVal = exceptionVal.GetField("_innerException");
                }

                return exceptionVal;
            }

            var mdbgValue = EvaluateExpressionInCurrentFrameContext(expression);

            return mdbgValue;
        }

        protected abstract string MakeArrayElementAccessExpression(string arrayExpression, int[] indices);

        /// <summary>
        /// For example, "a" and "b" give "a.b".
        /// </summary>
        protected virtual string MakeMemberAccessExpression(string left, string right)
        {
            return left + "." + right;
        }

        /// <summary>
        /// Resolves text as a type in the debuggee. Alias keywords are mapped first. The prefixes
        /// available at the current source line are joined with ';' and passed along. The result is
        /// null when nothing resolves.
        /// </summary>
        protected MDbgValue TryEvaluateType(string expression)
        {
            string typeName = TryGetTypeNameFromAliasKeyword(expression) ?? expression;
            var predefinedNamespaces = new List<string>();
            var frame = getCurrentManagedFrameFunc();
            var position = frame?.SourcePosition;
            if (position != null)
            {
                // The line of the current source position is passed with column 0.
                predefinedNamespaces.AddRange(ScopeResolutionService.GetDirectlyAvailableTypePrefixes(position.Path, new Point(0, position.Line)));
            }
            var targetVal = EvaluationInjectionService.TryEvaluateType(
                GetString(typeName), GetString(string.Join(";", predefinedNamespaces)));

            if (targetVal == null)
            {
                return null;
            }
            return new TypeValue(targetVal, process);
        }

        /// <summary>
        /// Resolves the type enclosing the current source line. It returns null when there is no
        /// source position, no enclosing type name, or the type cannot be found. No namespace
        /// prefixes are passed.
        /// </summary>
        protected TypeValue TryEvaluateCurrentType()
        {
            var frame = getCurrentManagedFrameFunc();
            var position = frame?.SourcePosition;

            if (position == null)
            {
                return null;
            }

            var targetName = ScopeResolutionService.GetEnclosingTypeName(
                position.Path, new Point(0, position.Line));

            if (targetName == null)
            {
                return null;
            }

            var targetVal = EvaluationInjectionService.TryEvaluateType(
                GetString(targetName), GetString(string.Empty));

            if (targetVal == null)
            {
                return null;
            }

            return new TypeValue(targetVal, process);
        }

        /// <summary>
        /// Returns a debuggee string for the text, creating it at most once per text. The value
        /// must not be null, because Dictionary rejects null keys.
        /// </summary>
        protected CorValue GetString(string value)
        {
            CorValue targetVal;

            if (!strings.TryGetValue(value, out targetVal))
            {
                var eval = process.Threads.Active.CorThread.CreateEval();
                eval.NewString(value);
                // The process runs until the string eval completes; the cached value is read only
                // after that.
                process.Go().WaitOne();

                targetVal = eval.Result;

                strings[value] = targetVal;
            }

            return targetVal;
        }

        /// <summary>
        /// Accessor methods are special-name methods whose names start with get_ or set_.
        /// ProcessMethodInfo uses this to keep their display names without an argument list.
        /// </summary>
        private static bool IsProperty(MethodInfo method)
        {
            return method.IsSpecialName
                && (method.Name.StartsWith("get_") || method.Name.StartsWith("set_"));
        }

        /// <summary>
        /// Returns false when the left side does not parse as a member access, leaving the caller
        /// to use the direct assignment path.
        /// </summary>
        private bool TrySetValueByPropertyAccess(string leftSideExpression, MDbgValue rightSideValue)
        {
            MDbgValue instance;
            string identifier;

            if (!TryParseMemberAccessExpression(leftSideExpression, out instance, out identifier))
            {
                return false;
            }

            return SetMemberValue(instance, identifier, rightSideValue);
        }

        /// <summary>
        /// Returns null on success. On failure it returns the error result from
        /// GetExpressionEvaluationResult, which is built by GetErrorResult as an
        /// ErrorEvaluationResult, so the cast holds.
        /// </summary>
        private ErrorEvaluationResult SetValue(string leftSideExpression,
            MDbgValue rightSideValue)
        {
            var thisT = this as IEvaluationProviderSite;
            var leftSideValueResult = thisT.EvaluateExpression(leftSideExpression);
            if (leftSideValueResult.IsFailure)
            {
                return (ErrorEvaluationResult)thisT.GetExpressionEvaluationResult(
                    leftSideExpression, leftSideValueResult);
            }
            var evaluationResult = ((CorDebugValue)leftSideValueResult.Value).Value;
            // Setting Value writes the right-side value into the storage the left side refers to
            // in the debuggee.
            evaluationResult.Value = rightSideValue.CorValue;
            return null;
        }

        private EvaluationResult GetErrorResult(string expression, string errorMessage)
        {
            return new ErrorEvaluationResult(expression, expression, errorMessage);
        }

        /// <summary>
        /// Length is the only array property supported; any other name throws with that name in the
        /// message.
        /// </summary>
        private MDbgValue EvaluateArrayPropertyAccess(MDbgValue instance, string identifier)
        {
            if (identifier == "Length")
            {
                return instance.GetArrayLength();
            }

            throw new Exception("Unable to evaluate Array property: " + identifier);
        }

        /// <summary>
        /// Resolves a bare name against the current frame in this order: this, base, captured
        /// variables, locals, arguments, fields or members of this or of the declaring type,
        /// using-static types, and finally a type name.
        /// </summary>
        private MDbgValue EvaluateExpressionInCurrentFrameContext(string expression)
        {
            if (unescapeNextExpressionFunc != null)
            {
                // Cleared right after use, so only the expression produced by the previous rewrite
                // is unescaped.
                expression = unescapeNextExpressionFunc(expression);
                unescapeNextExpressionFunc = null;
            }

            var thread = process.Threads.Active;
            var frame = getCurrentManagedFrameFunc();
            var function = frame?.Function;

            if (function == null)
            {
                throw new Exception("Cannot retrieve managed stack frame.");
            }

            MDbgValue instance = null;

            if (expression == "this")
            {
                if (function.MethodInfo.IsStatic)
                {
                    throw new Exception("Cannot reference 'this' in static context.");
                }

                // In instance methods, argument 0 is the object.
                return function.GetArguments(frame)[0];
            }

            if (expression == "base")
            {
                throw new NotSupportedException();
            }

            var localVars = function.GetActiveLocalVars(frame);

            // A captured variable yields a rewritten expression that reaches its backing field.
            // That expression is evaluated recursively with unescaping armed, so the escaped text
            // is restored when it comes back through here.
            var capturedVariableField = CapturedVariablesEvaluator.TryFindCapturedVariableBackingField(expression, localVars);
            if (capturedVariableField != null)
            {
                unescapeNextExpressionFunc = CapturedVariablesEvaluator.UnescapeSpecialCharacters;

                string errorMessage;
                return EvaluateExpression(capturedVariableField, out errorMessage);
            }

            // Locals are matched by exact name before arguments, so a local shadows an argument
            // with the same name.
            instance = localVars.FirstOrDefault(x => x.Name == expression);

            if (instance != null)
            {
                return instance;
            }

            var args = function.GetArguments(frame);
            instance = args.FirstOrDefault(x => x.Name == expression);

            if (instance != null)
            {
                return instance;
            }

            // In static methods only static fields are searched, starting at the declaring type
            // and walking its base types.
            if (function.MethodInfo.IsStatic)
            {
                CorType staticInstType;
                // The CorType returned is the type that declared the field, needed to read its
                // static value in this frame.
                var field = FindField(function.Module, function.MethodInfo.DeclaringType, expression, out staticInstType, true);
                if (field != null)
                {
                    return new MDbgValue(process, expression, staticInstType.GetStaticFieldValue(field.MetadataToken, frame.CorFrame));
                }
            }
            else
            {
                var thisValue = function.GetArguments(frame)[0];

                // Static fields, instance fields, getters and parameterless methods of this are
                // tried in that order.
                var mdbgValue = EvaluateFieldOrMethod(thisValue, expression, frame);
                if (mdbgValue == null)
                {
                    string fieldName;
                    // When nothing matches on this, the name is retried on a generated outer
                    // field. For example, "x" with field "<>4__this" becomes the escaped
                    // "<>4__this." followed by "x", unescaped on re-entry.
                    if (CheckScriptHasGeneratedThisField(thisValue, out fieldName))
                    {
                        unescapeNextExpressionFunc = CapturedVariablesEvaluator.UnescapeSpecialCharacters;

                        string errorMessage;
                        return EvaluateExpression(CapturedVariablesEvaluator.EscapeSpecialCharacters(fieldName + ".") + expression, out errorMessage);
                    }
                }
                else
                {
                    return mdbgValue;
                }
            }

            var position = frame?.SourcePosition;

            if (position != null)
            {
                // Each type imported with using static in the source file is tried in order, and
                // the first member found wins.
                string[] libraryNames = ScopeResolutionService.GetUsingStaticTypeNames(position.Path);

                foreach (var lib in libraryNames)
                {
                    var targetLibraryVal = EvaluationInjectionService.TryEvaluateType(
                        GetString(lib), GetString(string.Empty));

                    if (targetLibraryVal != null)
                    {
                        var mdbgValue = EvaluateInvocation(new TypeValue(targetLibraryVal,
                            process), null, expression, new MDbgValue[0], PropertyAccessDirection.Get);

                        if (mdbgValue != null)
                        {
                            return mdbgValue;
                        }
                    }
                }
            }

            // Try type
            return TryEvaluateType(expression);
        }

        /// <summary>
        /// Looks for the fields "$VB$Me" and then "&lt;&gt;4__this" on the value's type, and
        /// returns the first name present.
        /// </summary>
        private bool CheckScriptHasGeneratedThisField(MDbgValue value, out string fieldName)
        {
            var ScriptContainerTypeTargetNames = new string[] { "$VB$Me", "<>4__this" };
            var availableThisFieldTypes = new HashSet<string>(value.GetFieldTypes(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, true).Select(x=>x.Name));

            foreach (var targetName in ScriptContainerTypeTargetNames)
            {
                if (availableThisFieldTypes.Contains(targetName))
                {
                    fieldName = targetName;
                    return true;
                }
            }

            fieldName = null;
            return false;
        }

        /// <summary>
        /// Resolves a name on an object value: a static field along the base chain, then an
        /// instance field, then a get_ accessor or a method with that name called with no
        /// arguments.
        /// </summary>
        private MDbgValue EvaluateFieldOrMethod(MDbgValue instance, string expression, MDbgFrame frame)
        {
            var instanceVal = instance.DereferencedCorValue;
            var module =
                    process.Modules.Lookup(MDbgValue.GetTypeClass(process, instanceVal.ExactType).Module);

            var targetCorType = instanceVal.ExactType;
            CorType fieldDeclaringType;
            var field = FindField(module, targetCorType, expression, out fieldDeclaringType, true);

            if (field != null)
            {
                // The static value is read from the type that actually declared the field, found
                // while walking the bases.
                return new MDbgValue(process, expression, fieldDeclaringType.GetStaticFieldValue(field.MetadataToken, frame.CorFrame));
            }

            field = FindField(module, targetCorType, expression, out fieldDeclaringType, false);
            if (field != null)
            {
                return instance.GetField(expression);
            }

            string fullMemberName;
            // Null argument types make ResolvePossibleOverload return the first method with that
            // name, whatever its parameters.
            var method = FindMethod(module, targetCorType, null,
                expression, PropertyAccessDirection.Get, out fullMemberName, out fieldDeclaringType);

            if (method != null)
            {
                var eval = process.Threads.Active.CorThread.CreateEval();
                var methodModule = process.Modules.Lookup(MDbgValue.GetTypeClass(process, fieldDeclaringType).Module);
                var methodFunction = methodModule.GetFunction(method.MetadataToken);

                // Instance methods receive the dereferenced object as their only argument; static
                // methods receive none.
                MakeEvalFunctionCall(eval, methodFunction.CorFunction, method.IsStatic ? null : new[] { instanceVal }, null);

                return new MDbgValue(process, expression, eval.Result);
            }

            return null;
        }

        /// <summary>
        /// Runs a member of a primitive value locally by reflection on a copy of it, then creates
        /// the result in the debuggee as a string. For example, 42 with CompareTo(5) returns 1,
        /// which becomes "1 (System.Int32)"; a string result is used as is.
        /// </summary>
        private MDbgValue EvaluateInvocationForPrimitiveValueType(MDbgValue instance, string methodName, MDbgValue[] arguments)
        {
            var instanceVal = instance.DereferencedCorValue;
            var val = instanceVal.CastToGenericValue().GetValue();

            var valType = val.GetType();

            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

            object retVal = null;
            var retrievedProperty = false;

            // With no arguments, a property with the given name is tried before any method.
            if (arguments == null || !arguments.Any())
            {
                var prop = valType.GetProperty(methodName, bindingFlags);
                if (prop != null)
                {
                    retrievedProperty = true;
                    retVal = prop.GetValue(val);
                }
            }

            if (!retrievedProperty)
            {
                var argumentsList = new List<object>();
                // The value's own type comes first, matching the declaring type that
                // ResolvePossibleOverload prepends for instance methods.
                var typeList = new List<Type> { valType };

                foreach (var argMdbgVal in arguments)
                {
                    object data;
                    // Only arguments that can be read as primitive objects are accepted; any other
                    // argument aborts the call with an exception.
                    if (!ExpressionEvaluatorUtilities.TryGetPrimitiveObjectValue(
                        argMdbgVal.CorValue, out data))
                    {
                        throw new Exception("Non-primitive method arguments for primitive types methods are not supported");
                    }

                    argumentsList.Add(data);
                    typeList.Add(data.GetType());
                }

                var method = ResolvePossibleOverload(methodName, typeList.ToArray(), valType.GetMethods(bindingFlags));
                if (method != null)
                {
                    retVal = method.Invoke(val, argumentsList.ToArray());
                }
                else
                {
                    throw new Exception("Unable to resolve method or property: " + methodName);
                }
            }

            var eval = Process.Threads.Active.CorThread.CreateEval();

            string strVal = null;

            if (retVal != null)
            {
                strVal = retVal as string;

                if (strVal == null)
                {
                    strVal = string.Format("{0} ({1})", retVal.ToString(), retVal.GetType().ToString());
                }
            }

            // The result is returned as a new debuggee string, so the caller gets the display text
            // rather than the typed value. A null return leaves strVal null.
            eval.NewString(strVal);
            process.Go().WaitOne();

            return new MDbgValue(process, eval.Result);
        }

        /// <summary>
        /// Turns the metadata type into a CorType without type arguments and delegates to the
        /// CorType overload.
        /// </summary>
        private FieldInfo FindField(MDbgModule classModule,
            Type type, string name, out CorType declaringType, bool isStatic)
        {
            var targetCorType = classModule.CorModule.GetClassFromToken(
                type.MetadataToken).GetParameterizedType(CorElementType.ELEMENT_TYPE_CLASS, new CorType[0]);

            return FindField(classModule, targetCorType, name, out declaringType, isStatic);
        }

        /// <summary>
        /// Walks from the given type up its base types and returns the first field with exactly
        /// this name and the requested static or instance binding. declaringType is the CorType
        /// where the field was found, or null when none matched.
        /// </summary>
        private FieldInfo FindField(MDbgModule classModule,
            CorType corType, string name, out CorType declaringType, bool isStatic)
        {
            BindingFlags bindings = BindingFlags.Public | BindingFlags.NonPublic;
            bindings |= (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            FieldInfo field;

            while (true)
            {
                var type = classModule.Importer.GetType(MDbgValue.GetTypeClass(process, corType).Token);

                var allFields = type.GetFields(bindings);
                field = allFields.FirstOrDefault(x => x.Name == name);
                if (field != null)
                {
                    declaringType = corType;
                    return field;
                }

                corType = corType.Base;

                if (corType == null)
                {
                    break;
                }

                // Base types can live in other modules, so the module is looked up again for each
                // level before its importer is used.
                classModule = process.Modules.Lookup(MDbgValue.GetTypeClass(process, corType).Module);
            }

            declaringType = null;
            return null;
        }

        /// <summary>
        /// Turns the metadata type into a CorType without type arguments and delegates to the
        /// CorType overload.
        /// </summary>
        private MethodInfo FindMethod(
            MDbgModule classModule,
            Type type, Type[] argumentTypes, string name,
            PropertyAccessDirection propertyAccessDirection,
            out string methodName, out CorType declaringType)
        {
            var targetCorType = classModule.CorModule.GetClassFromToken(
                type.MetadataToken).GetParameterizedType(CorElementType.ELEMENT_TYPE_CLASS, new CorType[0]);

            return FindMethod(classModule, targetCorType, argumentTypes, name,
                propertyAccessDirection, out methodName, out declaringType);
        }

        /// <summary>
        /// Walks up the base types. At each level it tries the get_ or set_ accessor for the name
        /// first, then a method with the name and its trailing parentheses trimmed. It reports the
        /// matched name and the CorType that declared the method.
        /// </summary>
        private MethodInfo FindMethod(
            MDbgModule classModule,
            CorType corType, Type[] argumentTypes, string name,
            PropertyAccessDirection propertyAccessDirection,
            out string methodName, out CorType declaringType)
        {
            const BindingFlags bindings = BindingFlags.Public
                | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

            while (true)
            {
                var type = classModule.Importer.GetType(MDbgValue.GetTypeClass(process, corType).Token);

                var allMethods = type.GetMethods(bindings);

                var prefix = propertyAccessDirection == PropertyAccessDirection.Get ? "get_" : "set_";
                var mName = prefix + name;
                var method = allMethods.FirstOrDefault(x => x.Name == mName);

                if (method == null)
                {
                    // For example, "ToString()" and "ToString ( )" both become "ToString"; text
                    // inside the parentheses is not removed.
                    mName = name.TrimEnd(')').TrimEnd().TrimEnd('(').TrimEnd();
                    method = ResolvePossibleOverload(mName, argumentTypes, allMethods);
                }

                if (method != null)
                {
                    methodName = mName;
                    declaringType = corType;
                    return method;
                }

                corType = corType.Base;

                if (corType == null)
                {
                    break;
                }

                classModule = process.Modules.Lookup(MDbgValue.GetTypeClass(process, corType).Module);
            }

            // When nothing matches, the original name is reported with a null declaring type.
            methodName = name;
            declaringType = null;
            return null;
        }

        /// <summary>
        /// Formats a value for display. Types become errors and nulls show NullStringValue.
        /// Primitives, including ones behind a by-ref, are shown directly. Other values use
        /// ToString run in the debuggee and are marked expandable when they are arrays or objects
        /// with members.
        /// </summary>
        private EvaluationResult GetExpressionEvaluationResult(string expression,
            MDbgValue mv, EvaluatedMemberMetadata metadata = null)
        {
            if (metadata == null)
            {
                metadata = new EvaluatedMemberMetadata(mv.GetTypeName(Language), EvaluatedMemberKind.Unknown,
                    EvaluatedMemberVisibility.Unknown, false);
            }

            if (mv is TypeValue)
            {
                return new ErrorEvaluationResult(expression, expression,
                    "'" + expression + "' is a type, which is not valid in the given context");
            }

            if (mv.IsNull)
            {
                return new ValueEvaluationResult(expression, mv.Name, metadata, NullStringValue, false);
            }

            var genericVal = mv.CorValue.CastToGenericValue();
            // A by-ref to a primitive is dereferenced so the underlying value is shown.
            if (genericVal == null && mv.CorValue.Type == CorElementType.ELEMENT_TYPE_BYREF)
            {
                var referenceVal = mv.CorValue.CastToReferenceValue();
                if (referenceVal != null)
                {
                    genericVal = referenceVal.Dereference().CastToGenericValue();
                }
            }

            if (genericVal != null && !mv.IsComplexType && !mv.IsArrayType)
            {
                return new ValueEvaluationResult(expression, mv.Name, metadata,
                    ObjectToString(genericVal.GetValue(), mv), false);
            }
            else if (mv.CorValue.Type == CorElementType.ELEMENT_TYPE_BYREF)
            {
                // handle boxed primitive types
                var referenceVal = mv.CorValue.CastToReferenceValue();
                if (referenceVal != null)
                {
                    genericVal = referenceVal.Dereference().CastToGenericValue();

                    if (genericVal != null && !mv.IsComplexType && !mv.IsArrayType)
                    {
                        return new ValueEvaluationResult(expression, mv.Name, metadata,
                            ObjectToString(genericVal.GetValue(), mv), false);
                    }
                }
            }

            object strVal = null;

            try
            {
                // ToString runs in the debuggee and can fail there; any failure other than
                // cancellation becomes the displayed text.
                strVal = InvokeToString(mv);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                strVal = "Exception occured: " + ex.GetType().Name + ", " + ex.Message;
            }

            // Arrays are always expandable. Objects are expandable only when HasMembers finds a
            // field or getter.
            return new ValueEvaluationResult(expression, mv.Name, metadata,
                ObjectToString(strVal, mv), mv.IsArrayType || (mv.IsComplexType &&
                ((IEvaluationProviderSite)this).HasMembers((DebuggerValue)new CorDebugValue(mv),
                EvaluatedMemberAttributes.All)));
        }

        /// <summary>
        /// Calls every parameterless getter of the value's type and its base types and collects the
        /// results as named values. Property names are deduplicated with the most derived getter
        /// first. Failing getters are skipped, except on cancellation.
        /// </summary>
        private Microsoft.Samples.Debugging.MdbgEngine.MDbgValue[] GetPropertyValues(MDbgValue value, BindingFlags bindingFlags,
            Func<MethodInfo, bool> predicate = null)
        {
            var list = new List<Microsoft.Samples.Debugging.MdbgEngine.MDbgValue>();
            var processedPropertyNames = new HashSet<String>();

            CorType exactType = value.DereferencedCorValue.ExactType;
            var module =
                process.Modules.Lookup(
                    Microsoft.Samples.Debugging.MdbgEngine.MDbgValue.GetTypeClass(process, exactType).Module);


            while (true)
            {
                var type = module.Importer.GetType(
                    MDbgValue.GetTypeClass(process, exactType).Token);

                var allMethods = type.GetMethods(bindingFlags);

                var eval = process.Threads.Active.CorThread.CreateEval();

                foreach (var method in allMethods)
                {
                    if ((method.Attributes & MethodAttributes.SpecialName) != 0)
                    {
                        if (method.Name.StartsWith("get_"))
                        {
                            try
                            {
                                if (method.GetParameters().Any())
                                {
                                    continue;
                                }

                                // The predicate filters getters before any eval is made.
                                if (predicate != null && !predicate(method))
                                {
                                    continue;
                                }

                                var propertyName = method.Name.Remove(0, "get_".Length);

                                if (processedPropertyNames.Contains(propertyName))
                                {
                                    continue;
                                }

                                processedPropertyNames.Add(propertyName);
                                var function = module.GetFunction(method.MetadataToken);
                                MakeEvalFunctionCall(eval, function.CorFunction,
                                    method.IsStatic ? null : new[] { value.DereferencedCorValue },
                                    genericTypeParameters: exactType.TypeParameters.Cast<CorType>().ToArray());
                                list.Add(new Microsoft.Samples.Debugging.MdbgEngine.MDbgValue(process, propertyName, eval.Result));
                            }
                            catch (Exception ex)
                            {
                                if (ex is OperationCanceledException)
                                {
                                    throw;
                                }
                            }
                        }
                    }
                }

                exactType = exactType.Base;

                if (exactType == null)
                {
                    break;
                }

                module = process.Modules.Lookup(MDbgValue.GetTypeClass(process, exactType).Module);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Lazily yields the parameterless get_ methods of the value's type and then its base
        /// types. Names are not deduplicated, and callers that stop early avoid walking further
        /// bases.
        /// </summary>
        private IEnumerable<MethodInfo> GetPropertyTypes(MDbgValue value, BindingFlags bindingFlags)
        {
            CorType exactType = value.DereferencedCorValue.ExactType;
            var module =
                process.Modules.Lookup(
                    Microsoft.Samples.Debugging.MdbgEngine.MDbgValue.GetTypeClass(process, exactType).Module);


            while (true)
            {
                var type = module.Importer.GetType(
                    MDbgValue.GetTypeClass(process, exactType).Token);

                var allMethods = type.GetMethods(bindingFlags);

                var eval = process.Threads.Active.CorThread.CreateEval();

                foreach (var method in allMethods)
                {
                    if ((method.Attributes & MethodAttributes.SpecialName) != 0)
                    {
                        if (method.Name.StartsWith("get_"))
                        {
                            if (method.GetParameters().Any())
                            {
                                continue;
                            }

                            yield return method;
                        }
                    }
                }

                exactType = exactType.Base;

                if (exactType == null)
                {
                    break;
                }

                module = process.Modules.Lookup(MDbgValue.GetTypeClass(process, exactType).Module);
            }
        }
        /// <summary>
        /// For example, null gives NullStringValue, an object gives "{text}", a System.String hi
        /// gives "\"hi\"" and 42 gives "42".
        /// </summary>
        private string ObjectToString(object obj, MDbgValue value)
        {
            if (obj == null)
            {
                return NullStringValue;
            }

            if (value.IsComplexType)
            {
                return "{" + obj?.ToString() + "}";
            }

            if (value.TypeName == "System.String")
            {
                return "\"" + (string)obj + "\"";
            }

            return obj.ToString();
        }

        /// <summary>
        /// Two metadata types match by metadata token. Any other pair matches when their type names
        /// print the same.
        /// </summary>
        private bool IsParameterTypeCompatible(Type t1, Type t2)
        {
            var strongTypeT1 = t1 as MetadataType;
            var strongTypeT2 = t2 as MetadataType;

            if (strongTypeT1 == null || strongTypeT2 == null)
            {
                return t1.ToString() == t2.ToString();
            }

            return strongTypeT1.MetadataToken == strongTypeT2.MetadataToken;
        }

        /// <summary>
        /// True only for the listed numeric, boolean, char and native-integer element types;
        /// strings and other types return false.
        /// </summary>
        private bool IsPrimitiveValueType(CorType type)
        {
            switch (type.Type)
            {
                case CorElementType.ELEMENT_TYPE_BOOLEAN:
                case CorElementType.ELEMENT_TYPE_CHAR:
                case CorElementType.ELEMENT_TYPE_I1:
                case CorElementType.ELEMENT_TYPE_U1:
                case CorElementType.ELEMENT_TYPE_I2:
                case CorElementType.ELEMENT_TYPE_U2:
                case CorElementType.ELEMENT_TYPE_I4:
                case CorElementType.ELEMENT_TYPE_U4:
                case CorElementType.ELEMENT_TYPE_I8:
                case CorElementType.ELEMENT_TYPE_U8:
                case CorElementType.ELEMENT_TYPE_R4:
                case CorElementType.ELEMENT_TYPE_R8:
                case CorElementType.ELEMENT_TYPE_I:
                case CorElementType.ELEMENT_TYPE_U:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The lists must have the same length, and then each pair must be compatible.
        /// </summary>
        private bool MethodParametersCompabible(Type[] parameterTypesA, Type[] parameterTypesB)
        {
            if (parameterTypesB.Length != parameterTypesA.Length)
            {
                return false;
            }

            return parameterTypesA.Zip(parameterTypesB, this.IsParameterTypeCompatible).All(x => x);
        }

        /// <summary>
        /// Builds the eval argument array and the display name. For example, an instance call with
        /// arguments a and b gives [instance, a, b] and turns "M" into "M(a,b)"; property names are
        /// left unchanged.
        /// </summary>
        private CorValue[] ProcessMethodInfo(MDbgValue[] arguments, ref string fullMethodName,
            bool isStatic, bool isProperty, CorValue instanceVal)
        {
            var values = isStatic ? new CorValue[arguments.Length] : new CorValue[arguments.Length + 1];
            string args = string.Empty;

            var valueOffset = isStatic ? 0 : 1;
            if (!isStatic)
            {
                values[0] = instanceVal;
            }

            for (int i = 0; i < arguments.Length; ++i)
            {
                var arg = arguments[i];
                values[i + valueOffset] = arg.CorValue;

                if (i == arguments.Length - 1)
                {
                    args = args + arg.Name;
                }
                else
                {
                    args = args + arg.Name + ",";
                }
            }

            if (!isProperty)
            {
                fullMethodName = string.Format("{0}({1})", fullMethodName, args);
            }

            return values;
        }

        /// <summary>
        /// Picks a method by name. The first method whose parameters are compatible wins. Otherwise
        /// the first with the same parameter count is used, then the first with the name, and null
        /// if none. For instance methods, the declaring type counts as an extra leading parameter.
        /// </summary>
        private MethodInfo ResolvePossibleOverload(string methodName,
            Type[] parameterTypes, MethodInfo[] methods)
        {
            MethodInfo nameMatch = null;
            MethodInfo nameAndArgumentsCountMatch = null;

            foreach (var method in methods)
            {
                if (method.Name == methodName)
                {
                    if (nameMatch == null)
                    {
                        nameMatch = method;
                    }

                    if (parameterTypes != null)
                    {
                        var parameters = method.GetParameters().Select(x => x.ParameterType).ToList();

                        if (!method.IsStatic)
                        {
                            parameters.Insert(0, method.DeclaringType);
                        }

                        if (nameAndArgumentsCountMatch == null && parameterTypes.Length == parameters.Count)
                        {
                            nameAndArgumentsCountMatch = method;
                        }

                        if (MethodParametersCompabible(parameters.ToArray(), parameterTypes))
                        {
                            return method;
                        }
                    }
                }
            }

            if (nameAndArgumentsCountMatch != null)
            {
                return nameAndArgumentsCountMatch;
            }

            return nameMatch;
        }

        #endregion Private Methods

        /// <summary>
        /// Marks an expression that resolved to a type rather than a value. It carries the debuggee
        /// value returned by the type lookup, which is used for static calls and member access; the
        /// base value is null.
        /// </summary>
        protected class TypeValue : MDbgValue
        {
            #region Constructors

            public TypeValue(CorValue type, MDbgProcess process)
                : base(process, null)
            {
                Type = type;
            }

            #endregion Constructors

            #region Properties

            public CorValue Type { get; }

            #endregion Properties
        }

        /// <summary>
        /// Selects whether FindMethod looks for the get_ or the set_ accessor.
        /// </summary>
        protected enum PropertyAccessDirection
        {
            Get,
            Set
        }
    }
}
