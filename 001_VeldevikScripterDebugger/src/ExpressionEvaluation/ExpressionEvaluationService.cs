/*
 * Evaluates debugger expressions against a paused managed process, using the MDbg/ICorDebug
 * wrappers, and turns the values into EvaluationResult objects for display. The public entry
 * points go through an EvaluationProviderFactory, which calls back into this class through its
 * IEvaluationProviderSite members. Names are resolved against the current frame in a fixed order:
 * captured-variable backing fields, locals, arguments, then static or instance fields, getters and
 * methods, searched up the base-type chain. Any code that must run inside the debuggee, such as
 * getters, ToString, constructors or string creation, goes through CorEval. Calls made with
 * MakeEvalFunctionCall pass through a cross-thread checker first. The in-progress flag, the stored
 * cancellation token and a one-shot unescape hook are shared state that every helper reads during
 * a top-level call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Veldevik.Common;
using Veldevik.Scripter;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.CorMetadata;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// Subclasses provide the language-specific parts: the null display text, the language,
    /// member-access parsing, array-element syntax and the injection service used for child
    /// evaluation.
    /// </summary>
    internal abstract class ExpressionEvaluationService : IEvaluationProviderSite, IMemberAccessExpressionBuilder
    {
        /// <summary>
        /// Built once per process in the constructor and consulted by MakeEvalFunctionCall before
        /// every function evaluation.
        /// </summary>
        private CrossThreadEvaluationChecker crossThreadEvaluationChecker;
        /// <summary>
        /// Supplies the frame that all name lookups use; its result is read again on each
        /// evaluation rather than cached.
        /// </summary>
        private Func<MDbgFrame> getCurrentManagedFrameFunc;
        /// <summary>
        /// A hook that is set just before a recursive EvaluateExpression on an escaped path.
        /// EvaluateExpressionInCurrentFrameContext applies it once and clears it.
        /// EvaluateMemberAccess applies it to identifiers for as long as it is non-null.
        /// </summary>
        private Func<string, string> unescapeNextExpressionFunc;
        private Action<string> logFunc;
        private MDbgProcess process;
        private EvaluationProviderFactory evaluationProviderFactory;
        /// <summary>
        /// Guards EvaluateExpression and EvaluateChildren against overlapping calls. Each of them
        /// sets it on entry and clears it in a finally block.
        /// </summary>
        private volatile bool evaluationInProgress;
        /// <summary>
        /// Holds the caller's token for the duration of a top-level call so that deep helpers can
        /// pass it to every eval without an extra parameter. It is reset to the default token
        /// afterwards.
        /// </summary>
        private CancellationToken cancellationToken;
        /// <summary>
        /// Created lazily, on the first request to expand members or array elements, through the
        /// subclass factory method.
        /// </summary>
        private EvaluationInjectionService evaluationInjectionService;

        /// <summary>
        /// Only stores its dependencies and builds the cross-thread checker; nothing runs in the
        /// debuggee here. logFunc may be null, because Log checks for it.
        /// </summary>
        public ExpressionEvaluationService(MDbgProcess process, Func<MDbgFrame> getCurrentManagedFrameFunc, Action<string> logFunc)
        {
            this.process = process;
            this.getCurrentManagedFrameFunc = getCurrentManagedFrameFunc;
            this.logFunc = logFunc;
            this.crossThreadEvaluationChecker = new CrossThreadEvaluationChecker(process);
        }

        /// <summary>
        /// Creates the factory on first access and passes this instance as the site, so providers
        /// call back into the members below.
        /// </summary>
        public EvaluationProviderFactory EvaluationProviderFactory
        {
            get
            {
                if (this.evaluationProviderFactory == null)
                {
                    this.evaluationProviderFactory = new EvaluationProviderFactory(this);
                }

                return this.evaluationProviderFactory;
            }
        }

        /// <summary>
        /// Text shown for null values and for null objects passed to ObjectToString, written in the
        /// syntax of the subclass language.
        /// </summary>
        protected abstract string NullStringValue
        {
            get;
        }

        protected abstract Language Language
        {
            get;
        }

        /// <summary>
        /// Read only by EvaluateMemberAccess when it compares field names; returning false makes
        /// that comparison ignore case.
        /// </summary>
        protected virtual bool CaseSensitive
        {
            get
            {
                return true;
            }
        }

        protected Func<MDbgFrame> GetCurrentManagedFrameFunc
        {
            get
            {
                return this.getCurrentManagedFrameFunc;
            }
        }

        protected MDbgProcess Process
        {
            get
            {
                return this.process;
            }
        }

        /// <summary>
        /// Must split an assignment target such as a.b into the evaluated parent value and the
        /// final identifier, and return false when the text is not a member access.
        /// </summary>
        protected abstract bool TryParseMemberAccessExpression(string expression, out MDbgValue value, out string identifier);

        protected abstract EvaluationInjectionService CreateEvaluationInjectionService();

        /// <summary>
        /// Used to build the expression text of each child row, so that a child can later be
        /// evaluated on its own.
        /// </summary>
        protected abstract string MakeArrayElementAccessExpression(string arrayExpression, int index);

        /// <summary>
        /// Top-level single evaluation. A second call while one is running throws at once. Failures
        /// other than cancellation are wrapped in a new Exception, so the original failure is
        /// available as its InnerException.
        /// </summary>
        public EvaluationResult EvaluateExpression(string expression, CancellationToken cancellationToken)
        {
            if (this.evaluationInProgress)
            {
                throw new Exception("Evaluation is already in progress");
            }

            this.evaluationInProgress = true;
            this.cancellationToken = cancellationToken;

            try
            {
                return this.EvaluationProviderFactory.CreateProvider(expression, EvaluationOptions.None).Evaluate(expression);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unwrapped so callers can tell a cancel apart from an
                // evaluation failure.
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot evaluate expression.", ex);
            }
            finally
            {
                this.evaluationInProgress = false;
                // Runs even after a failure, so that the next call does not see a stale token or a
                // stuck in-progress flag.
                this.cancellationToken = new CancellationToken();
            }
        }

        /// <summary>
        /// Assigns the value of one expression to another in three steps. It evaluates the right
        /// side, tries a property setter on the left side, and otherwise overwrites the left-side
        /// CorValue directly. It then re-evaluates the left side so the caller gets the updated
        /// display. The token is stored here, but the in-progress flag is not set.
        /// </summary>
        public EvaluationResult SetExpressionValue(string leftSideExpression, string rightSideExpression, CancellationToken cancellationToken)
        {
            var site = (IEvaluationProviderSite)this;
            this.cancellationToken = cancellationToken;
            // The right side goes through the site interface, so a null value comes back as a
            // failure Result that carries a message, not as an exception.
            var result = site.EvaluateExpression(rightSideExpression);
            if (result.IsFailure)
            {
                return site.GetExpressionEvaluationResult(rightSideExpression, result);
            }

            try
            {
                // When the left side is a member with a setter, the setter runs in the debuggee.
                // Only when that path returns false is the raw value written.
                if (!this.TrySetValueByPropertyAccess(leftSideExpression, result.Value))
                {
                    var errorResult = this.SetValue(leftSideExpression, result.Value);
                    if (errorResult != null)
                    {
                        return errorResult;
                    }
                }
            }
            catch (Exception ex)
            {
                return this.GetErrorResult(leftSideExpression, "Error while setting value: " + ex.Message);
            }

            // The final evaluation also clears the stored token in its own finally block.
            return this.EvaluateExpression(leftSideExpression, cancellationToken);
        }

        /// <summary>
        /// Same guard and reset pattern as EvaluateExpression, but exceptions from the provider
        /// propagate without being wrapped.
        /// </summary>
        public IEnumerable<EvaluationResult> EvaluateChildren(string expression, EvaluationOptions options, CancellationToken cancellationToken)
        {
            if (this.evaluationInProgress)
            {
                throw new Exception("Evaluation is already in progress");
            }

            this.evaluationInProgress = true;
            this.cancellationToken = cancellationToken;

            try
            {
                return this.EvaluationProviderFactory.CreateProvider(expression, options).EvaluateChildren(expression);
            }
            finally
            {
                this.evaluationInProgress = false;
                this.cancellationToken = new CancellationToken();
            }
        }

        /// <summary>
        /// Collects the names of the arguments and active locals in the current frame. When there
        /// is no frame or no function, it returns a result with no names set. Names containing '$'
        /// are left out.
        /// </summary>
        public VariablesRetrievalResult GetVariablesInScope()
        {
            var list = new List<string>();

            var frame = this.getCurrentManagedFrameFunc();
            if (frame == null)
            {
                return new VariablesRetrievalResult();
            }

            var currentFunction = frame.Function;
            if (frame.Function == null)
            {
                return new VariablesRetrievalResult();
            }

            MDbgValue[] values = currentFunction.GetArguments(frame);
            foreach (var argument in values)
            {
                // 'this' is not listed as a name. When its object has a field named '$VB$Me' or
                // '<>4__this', that field's own fields are listed instead, so their names appear
                // as plain variables.
                if (argument.Name == "this")
                {
                    string fieldName;
                    if (CheckScriptHasGeneratedThisField(argument, out fieldName))
                    {
                        list.AddRange(argument.GetField(fieldName).GetFields(BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic, null, false)
                            .Select(x => x.Name));
                    }
                }
                else if (!argument.Name.Contains("$"))
                {
                    list.Add(argument.Name);
                }
            }

            // Locals come after arguments in the list, and no duplicate check is made between the
            // two.
            MDbgValue[] localVariables = currentFunction.GetActiveLocalVars(frame);
            foreach (var var in localVariables)
            {
                if (!var.Name.Contains("$"))
                {
                    list.Add(var.Name);
                }
            }

            return new VariablesRetrievalResult() { VariableNames = list.ToArray() };
        }

        /// <summary>
        /// Arrays report false here because their elements are expanded through a separate path.
        /// For other values, the result is true as soon as any visible field or parameterless
        /// getter matches the member attributes.
        /// </summary>
        bool IEvaluationProviderSite.HasMembers(MDbgValue value, EvaluatedMemberAttributes allowedAttributes)
        {
            if (value.IsArrayType)
            {
                return false;
            }

            BindingFlags bindingFlags = MemberEvaluationService.GetBindingFlagsForMemberAttributes(allowedAttributes);

            if (value.GetFieldTypes(bindingFlags, false).Any(MemberEvaluationService.GetFieldPredicateForMemberAttributes(allowedAttributes)))
            {
                return true;
            }

            // GetPropertyTypes is a lazy iterator, so Any stops walking the type hierarchy at the
            // first matching getter.
            if (this.GetPropertyTypes(value, bindingFlags).Any(MemberEvaluationService.GetMethodPredicateForMemberAttributes(allowedAttributes)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends arrays to element expansion and other values to member expansion through the
        /// injection service, passing the token stored for the current call.
        /// </summary>
        IEnumerable<EvaluationResult> IEvaluationProviderSite.EvaluateMembersOrArrayElements(string expression, MDbgValue value, EvaluatedMemberAttributes allowedAttributes, Func<FieldInfo, bool> fieldPredicate, Func<MethodInfo, bool> methodPredicate)
        {
            if (this.evaluationInjectionService == null)
            {
                this.evaluationInjectionService = this.CreateEvaluationInjectionService();
            }

            if (value.IsArrayType)
            {
                return this.evaluationInjectionService.EvaluateArrayElements(expression, value, cancellationToken);
            }

            return this.evaluationInjectionService.EvaluateMembers(expression, value, allowedAttributes, cancellationToken);
        }

        /// <summary>
        /// Maps the runtime exact type of the dereferenced value to a metadata Type. It reads the
        /// type from the importer of the module that defines the class.
        /// </summary>
        Type IEvaluationProviderSite.GetValueType(MDbgValue value)
        {
            var corType = value.DereferencedCorValue.ExactType;
            var cv = this.process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, corType).Module);
            return cv.Importer.GetType(ExpressionEvaluatorUtilities.GetTypeClass(this.process, corType).Token);
        }

        /// <summary>
        /// Makes sure an assembly is loaded in the debuggee. If it is missing, it calls
        /// Assembly.LoadWithPartialName inside the debuggee with the full assembly name, then
        /// checks again. It throws a message-less Exception if the module still cannot be found.
        /// </summary>
        void IEvaluationProviderSite.EnsureAssemblyLoadedToProcess(AssemblyName assemblyName)
        {
            // Modules are looked up by the simple assembly name, so any loaded version counts as
            // present.
            if (this.process.Modules.Lookup(assemblyName.Name) != null)
            {
                return; // nothing to do, as assembly is already loaded
            }

            // The target module is found by the file name of the debugger's own core library,
            // which must match the module name in the debuggee.
            var baseassembly = this.process.Modules.Lookup(Path.GetFileName(typeof(Assembly).Assembly.Location));
            var loadMethod = this.process.ResolveFunctionName(baseassembly, typeof(Assembly).FullName, "LoadWithPartialName");
            var eval = this.process.Threads.Active.CorThread.CreateEval();
            // NewString only queues the evaluation. The process must be resumed and waited on
            // before eval.Result holds the new string.
            eval.NewString(assemblyName.FullName);

            // wait until new string arrives
            this.process.Go().WaitOne();
            CorValue assemblyNameResult = eval.Result;

            // The same eval object is reused for the load call, and the string created above is
            // passed as its only argument.
            this.MakeEvalFunctionCall(eval, loadMethod.CorFunction, new[] { assemblyNameResult }, this.cancellationToken);

            if (this.process.Modules.Lookup(assemblyName.Name) == null)
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Adapts the protected evaluation to a Result. A null value becomes a failure, and a
        /// default message is used when none was given.
        /// </summary>
        Result<MDbgValue> IEvaluationProviderSite.EvaluateExpression(string expression)
        {
            string errorMessage;
            var value = this.EvaluateExpression(expression, out errorMessage);
            if (value == null)
            {
                if (string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = "Unable to evaluate expression.";
                }

                return Result.Fail<MDbgValue>(errorMessage);
            }

            return Result.Ok(value);
        }

        /// <summary>
        /// A failed Result becomes an ErrorEvaluationResult. A successful one is formatted through
        /// the private overload with default metadata.
        /// </summary>
        EvaluationResult IEvaluationProviderSite.GetExpressionEvaluationResult(string expression, Result<MDbgValue> mv)
        {
            if (mv.IsFailure)
            {
                return this.GetErrorResult(expression, mv.ErrorMessage);
            }

            return this.GetExpressionEvaluationResult(expression, mv.Value);
        }

        /// <summary>
        /// The interface members forward to protected overridable methods, so a subclass controls
        /// the syntax that is produced.
        /// </summary>
        string IMemberAccessExpressionBuilder.MakeArrayElementAccessExpression(string arrayExpression, int index)
        {
            return this.MakeArrayElementAccessExpression(arrayExpression, index);
        }

        string IMemberAccessExpressionBuilder.MakeMemberAccessExpression(string left, string right)
        {
            return this.MakeMemberAccessExpression(left, right);
        }

        /// <summary>
        /// For example, the CLR name Outer+Inner becomes Outer.Inner.
        /// </summary>
        protected virtual string ClrTypeNameToTypeNameExpression(string clrTypeName)
        {
            // By default, keep using dots for nested classes (this is what C#/VB.NET use)
            return clrTypeName.Replace("+", ".");
        }

        /// <summary>
        /// Creates an object in the debuggee. It picks a constructor from the runtime types of the
        /// arguments, passes no generic type arguments, and resumes the process until the eval
        /// completes.
        /// </summary>
        protected MDbgValue CreateNewObject(CorType corType, Type type, MDbgValue[] arguments)
        {
            // Argument types come from GetCorValueType: primitives and strings map to
            // debugger-side CLR types, and other values map to metadata types.
            CorFunction ctor = this.FindConstructor(corType, type, arguments.Select(x => this.GetCorValueType(x.CorValue)).ToArray());
            var thread = this.Process.Threads.Active.CorThread;
            CorEval eval = thread.CreateEval();
            eval.NewParameterizedObject(ctor, new CorType[0], arguments.Select(x => x.CorValue).ToArray());

            // wait until new object is created
            this.Process.Go().WaitOne();

            return new MDbgValue(this.Process, eval.Result);
        }

        /// <summary>
        /// Indexes only into arrays and returns null for any other instance. Each argument must
        /// unbox to an int, so a[1,2] becomes the index array {1,2}.
        /// </summary>
        protected MDbgValue EvaluateElementAccess(MDbgValue instance, MDbgValue[] arguments)
        {
            if (instance != null && instance.IsArrayType)
            {
                IList<int> indices = new List<int>();
                foreach (var argument in arguments)
                {
                    try
                    {
                        // Unboxing with an (int) cast succeeds only when the boxed value is
                        // exactly an Int32. A long or short index throws here, and the catch turns
                        // that into a null result.
                        int index = (int)argument.CorValue.CastToGenericValue().GetValue();
                        indices.Add(index);
                    }
                    catch
                    {
                        return null;
                    }
                }

                int[] indicesArray = indices.ToArray(); //use this to produce the proper version of the index variables
                return instance.GetArrayItem(indicesArray);
            }

            return null;
        }

        /// <summary>
        /// The base version never sets an error message, so callers fall back to their generic
        /// text. Overrides may supply a specific message.
        /// </summary>
        protected virtual MDbgValue EvaluateExpression(string expression, out string errorMessage)
        {
            errorMessage = null;

            return this.GetValueFromExpression(expression);
        }

        /// <summary>
        /// Calls a method or getter in the debuggee. Primitive instances are handled in the
        /// debugger through reflection instead. Without a target type, the call binds to the given
        /// instance, to an implicit 'this', or to the declaring type of the current static method.
        /// With a target type, the call is static and an instance is rejected.
        /// </summary>
        protected MDbgValue EvaluateInvocation(MDbgValue instance, CorType targetType, string methodName, MDbgValue[] arguments, PropertyAccessDirection propertyAccessDirection = PropertyAccessDirection.Get)
        {
            var dereferencedValue = instance?.DereferencedCorValue;
            if (instance != null && this.IsPrimitiveValueType(dereferencedValue.ExactType))
            {
                // Handle invocation on primitive value types 
                return this.EvaluateInvocationForPrimitiveValueType(instance, methodName, arguments);
            }
            else
            {
                var thread = this.Process.Threads.Active;

                MDbgFrame frame = this.GetCurrentManagedFrameFunc();
                MDbgFunction frameFunction = frame.Function;

                MDbgModule classModule;
                CorType type;

                if (targetType == null)
                {
                    // For a static frame with no instance, instance stays null and the method is
                    // searched on the declaring type of the current method.
                    if (instance == null && !frameFunction.MethodInfo.IsStatic)
                    {
                        // Use 'this' implicity for non-static methods if a this instance has not been provided
                        instance = frameFunction.GetArguments(frame)[0];
                        dereferencedValue = instance.DereferencedCorValue;
                    }

                    classModule = instance != null ? this.Process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, dereferencedValue.ExactType).Module) : frameFunction.Module;

                    // GetParameterizedType with an empty type-argument array gives a non-generic
                    // instantiation of the frame's declaring class.
                    type = instance != null ? dereferencedValue.ExactType : frameFunction.Module.CorModule.GetClassFromToken(frameFunction.MethodInfo.DeclaringType.MetadataToken).GetParameterizedType(CorElementType.Class, new CorType[0]);
                }
                else
                {
                    // A target type means a static call, so any instance expression that came with
                    // it throws.
                    if (instance != null)
                    {
                        throw new Exception("Instance expressions are not supported for static members");
                    }

                    classModule = this.Process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, targetType).Module);
                    type = targetType;
                }

                // Overwritten by FindMethod with the name actually matched: the accessor name,
                // such as get_Count, or the name with its trailing parentheses removed.
                string methodNameToSearch = string.Empty;

                CorType declaringType;
                var argumentTypes = new List<Type>();
                // This list is used only for type matching. The instance type goes first because
                // ResolvePossibleOverload prepends the declaring type for instance methods. The
                // values actually passed are built later by ProcessMethodInfo.
                var newArgumentList = arguments.ToList();
                if (instance != null)
                {
                    // instance is first argument
                    newArgumentList.Insert(0, instance);
                }

                foreach (var argument in newArgumentList)
                {
                    argumentTypes.Add(this.GetCorValueType(argument.CorValue));
                }

                // Passing argumentTypes lets overloads be chosen by count and type. For Get
                // direction, a get_ accessor with the same name is preferred first.
                var iMethod = this.FindMethod(classModule, type, argumentTypes.ToArray(), methodName, propertyAccessDirection, out methodNameToSearch, out declaringType);

                if (iMethod != null)
                {
                    var thr = this.Process.Threads.Active.CorThread;
                    var eval = thr.CreateEval();
                    // The module is taken from declaringType, because the method may be found on a
                    // base class defined in another module. Its token is only meaningful there.
                    var module = this.Process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, declaringType).Module);
                    var method = module.GetFunction(iMethod.MetadataToken);

                    var processedMethodName = methodName;
                    // direction of calling methods (static, non static, how many arguments,...)
                    var meth = this.ProcessMethodInfo(arguments, ref processedMethodName, iMethod.IsStatic, IsProperty(iMethod), instance?.DereferencedCorValue);
                    // The type arguments come from the instance or target type, not from the base
                    // type where the method was found.
                    this.MakeEvalFunctionCall(eval, method.CorFunction, meth, this.cancellationToken, type.TypeParameters.Cast<CorType>().ToArray());

                    // The result is named with the processed name, so a call to Add with arguments
                    // a and b shows as Add(a,b).
                    return new MDbgValue(this.process, processedMethodName, eval.Result);
                }

                return null;
            }
        }

        /// <summary>
        /// A property accessor here is a special-name method whose name starts with get_ or set_.
        /// Only such accessors keep their plain name in ProcessMethodInfo.
        /// </summary>
        private static bool IsProperty(MethodInfo method)
        {
            return method.IsSpecialName && (method.Name.StartsWith("get_") || method.Name.StartsWith("set_"));
        }

        /// <summary>
        /// Resolves a.b in order. Field names of complex values come first, compared with the
        /// CaseSensitive setting. Arrays support only Length. Anything else becomes a parameterless
        /// getter or method call through EvaluateInvocation.
        /// </summary>
        protected MDbgValue EvaluateMemberAccess(MDbgValue instance, string identifier)
        {
            if (instance == null)
            {
                return null;
            }

            if (instance.IsComplexType)
            {
                var mvChildren = instance.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, true);
                // The hook is applied to the identifier without being cleared, so it affects every
                // member access until EvaluateExpressionInCurrentFrameContext clears it.
                if (this.unescapeNextExpressionFunc != null)
                {
                    identifier = this.unescapeNextExpressionFunc(identifier);
                }

                foreach (var m in mvChildren)
                {
                    if (string.Compare(m.Name, identifier, !this.CaseSensitive) == 0)
                    {
                        return m;
                    }
                }
            }

            if (instance.IsArrayType)
            {
                return this.EvaluateArrayPropertyAccess(instance, identifier);
            }
            else
            {
                return this.EvaluateInvocation(instance, null, identifier, new MDbgValue[0]);
            }
        }

        /// <summary>
        /// Uses Set direction, so FindMethod looks for set_identifier first. The result is true
        /// whenever a method was found and called. When no set_ accessor exists, a method named
        /// identifier is still tried with the value as its argument.
        /// </summary>
        protected bool SetMemberValue(MDbgValue instance, string identifier, MDbgValue value)
        {
            return this.EvaluateInvocation(instance, null, identifier, new[] { value }, PropertyAccessDirection.Set) != null;
        }

        /// <summary>
        /// Primitives and strings give the type of the boxed debugger-side value; for example, an
        /// int 5 gives System.Int32. Other values give the metadata type from the importer of the
        /// class's module. IsParameterTypeCompatible compares the two kinds differently.
        /// </summary>
        protected Type GetCorValueType(CorValue value)
        {
            value = MDbgValue.DereferenceIfNeeded(value);

            // if the CLR value is a primitive (string is not a primitive in .Net), associated CLR type can be directly retreived from value.
            // (we try to unbox generic value)
            object unboxedValue;
            if (this.TryGetPrimitiveObjectValue(value, out unboxedValue))
            {
                return unboxedValue.GetType();
            }

            // ExactType keeps the runtime type of the object, which may be more derived than the
            // declared type of the variable.
            var valueType = value.ExactType;

            var eclass = valueType.Class;

            var typeModule = this.process.Modules.Lookup(eclass.Module);

            return typeModule.Importer.GetType(eclass.Token);
        }

        /// <summary>
        /// Calls Object.ToString in the debuggee on the dereferenced value and reads back the
        /// returned string. The Object module is found by the file name of the debugger's own core
        /// library.
        /// </summary>
        protected virtual object InvokeToString(MDbgValue mv)
        {
            var mscorlib = this.process.Modules.Lookup(Path.GetFileName(typeof(object).Assembly.Location));
            MDbgFunction toString = this.process.ResolveFunctionName(mscorlib, typeof(object).FullName, "ToString");
            CorEval eval = this.process.Threads.Active.CorThread.CreateEval();
            this.MakeEvalFunctionCall(eval, toString.CorFunction, new[] { mv.DereferencedCorValue }, this.cancellationToken);

            // The result is expected to be a reference to a string, so it is dereferenced before
            // its text is read.
            return eval.Result.CastToReferenceValue().Dereference().CastToStringValue().String;
        }

        /// <summary>
        /// Replaces every '$' with '__0', so $exception becomes __0exception. That lets a parser
        /// that rejects '$' still carry the name through.
        /// </summary>
        protected string PrepareExceptionEvaluationExpressionForParsing(string input)
        {
            return input.Replace("$", "__0");
        }

        /// <summary>
        /// $exception, in either spelling, reads the current exception of the active thread. Any
        /// other text is resolved against the current frame.
        /// </summary>
        protected MDbgValue GetValueFromExpression(string expression)
        {
            if (expression == "$exception" || expression == this.PrepareExceptionEvaluationExpressionForParsing("$exception"))
            {
                var mv = this.process.Threads.Active.CurrentException;
                // A TargetInvocationException is unwrapped one level by reading its
                // _innerException field.
                if (mv.TypeName.Contains("TargetInvocationException"))
                {
                    mv = mv.GetField("_innerException");
                }

                return mv;
            }
            else
            {
                var mv = this.EvaluateExpressionInCurrentFrameContext(expression);
                return mv;
            }
        }

        /// <summary>
        /// For example, left a and right b produce a.b. Subclasses may override this with their own
        /// syntax.
        /// </summary>
        protected virtual string MakeMemberAccessExpression(string left, string right)
        {
            return left + "." + right;
        }

        /// <summary>
        /// Modifies the left part of assignment expression in case when left part is property and right part is an invocation with no result
        /// in that case if we try to set it's value, error occurs, so we need to distinguish property invocation from right part
        /// and call property setter if possible
        /// </summary>
        /// <param name="leftSideExpression">assignment left part</param>
        /// <param name="rightSideValue">value that is going to be set to left part</param>
        private bool TrySetValueByPropertyAccess(string leftSideExpression, MDbgValue rightSideValue)
        {
            string identifier;
            MDbgValue parentValue;
            // Returns false when the left side is not a member access, and also when no setter or
            // matching method is found. In both cases the caller writes the value directly
            // instead.
            if (this.TryParseMemberAccessExpression(leftSideExpression, out parentValue, out identifier))
            {
                return this.SetMemberValue(parentValue, identifier, rightSideValue);
            }

            return false;
        }

        /// <summary>
        /// Returns null on success, or an error result when the left side cannot be evaluated. The
        /// failure path always comes from GetErrorResult, which builds an ErrorEvaluationResult, so
        /// the cast holds.
        /// </summary>
        private ErrorEvaluationResult SetValue(string leftSideExpression, MDbgValue rightSideValue)
        {
            var site = (IEvaluationProviderSite)this;
            var leftResult = site.EvaluateExpression(leftSideExpression);
            if (leftResult.IsFailure)
            {
                return (ErrorEvaluationResult)site.GetExpressionEvaluationResult(leftSideExpression, leftResult);
            }

            // Writes the right-side CorValue into the storage of the left-side value without
            // calling any setter.
            leftResult.Value.Value = rightSideValue.CorValue;
            return null;
        }

        private EvaluationResult GetErrorResult(string expression, string errorMessage)
        {
            return new ErrorEvaluationResult(expression, expression, errorMessage);
        }

        /// <summary>
        /// Builds child rows inside the debugger itself. Getter results come first, sorted by name,
        /// then fields sorted by name. Each row is marked as Public and tagged with its member
        /// kind.
        /// </summary>
        private IEnumerable<EvaluationResult> LegacyEvaluateMembersOrArrayElements(string expression, MDbgValue value, EvaluatedMemberAttributes allowedAttributes, Func<FieldInfo, bool> fieldPredicate, Func<MethodInfo, bool> methodPredicate)
        {
            if (value.IsArrayType)
            {
                return this.EvaluateArrayElements(expression, value);
            }

            var evaluationResults = new List<EvaluationResult>();
            BindingFlags bindingFlags = MemberEvaluationService.GetBindingFlagsForMemberAttributes(allowedAttributes);
            Func<FieldInfo, bool> fieldVisibilityPredicate = MemberEvaluationService.GetFieldPredicateForMemberAttributes(allowedAttributes);
            // A null caller predicate accepts every member, so the visibility predicate alone
            // decides.
            Func<FieldInfo, bool> comibedFieldPredicate = (field) => (fieldPredicate == null || fieldPredicate(field)) && fieldVisibilityPredicate(field);
            Func<MethodInfo, bool> methodVisibilityPredicate = MemberEvaluationService.GetMethodPredicateForMemberAttributes(allowedAttributes);
            Func<MethodInfo, bool> combinedMethodPredicate = (method) => (methodPredicate == null || methodPredicate(method)) && methodVisibilityPredicate(method);

            var memberValuesWithKinds = new List<Tuple<EvaluatedMemberKind, MDbgValue>>();
            memberValuesWithKinds.AddRange(this.GetPropertyValues(value, bindingFlags, combinedMethodPredicate).Select(x => Tuple.Create(EvaluatedMemberKind.Property, x)).OrderBy(x => x.Item2.Name));
            memberValuesWithKinds.AddRange(value.GetFields(bindingFlags, comibedFieldPredicate, false).Select(x => Tuple.Create(EvaluatedMemberKind.Field, x)).OrderBy(x => x.Item2.Name));

            foreach (var item in memberValuesWithKinds)
            {
                string elementExpression = this.MakeMemberAccessExpression(expression, item.Item2.Name);
                var metadata = new EvaluatedMemberMetadata(item.Item2.TypeName, item.Item1, EvaluatedMemberVisibility.Public, false);
                var evaluationResult = this.GetExpressionEvaluationResult(elementExpression, item.Item2, metadata);
                evaluationResults.Add(evaluationResult);
            }

            return evaluationResults;
        }

        /// <summary>
        /// Follows a chain of references until it reaches a non-reference value. A null reference
        /// gives null. Dereference failures with one specific COM error code end the walk and
        /// return the last reference reached; any other COM error is rethrown.
        /// </summary>
        private CorValue Dereference(CorValue value)
        {
            while (true)
            {
                var reference = value.CastToReferenceValue();
                if (reference == null)
                {
                    break;
                }

                if (reference.IsNull)
                {
                    return null;
                }

                CorValue dereferenced = null;

                try
                {
                    dereferenced = reference.Dereference();
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode != -2146231222)
                    {
                        throw;
                    }
                }

                if (dereferenced == null)
                {
                    break;
                }

                value = dereferenced;
            }

            return value;
        }

        /// <summary>
        /// Child rows take their index from enumeration order, so the third item gets the
        /// expression built from index 2.
        /// </summary>
        private IEnumerable<EvaluationResult> EvaluateArrayElements(string expression, MDbgValue value)
        {
            var evaluationResults = new List<EvaluationResult>();

            var items = value.GetArrayItems();
            int i = 0;

            foreach (var item in items)
            {
                string arrayExpression = this.MakeArrayElementAccessExpression(expression, i++);
                var evaluationResult = this.GetExpressionEvaluationResult(arrayExpression, item);
                evaluationResults.Add(evaluationResult);
            }

            return evaluationResults;
        }

        /// <summary>
        /// Length is the only array member supported; any other name throws.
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
        /// Resolves a root name in the current frame. It tries 'this', captured-variable backing
        /// fields, locals, then arguments. After that it tries static fields of the declaring type
        /// in a static frame, or fields, getters and methods of 'this' in an instance frame, with a
        /// last fallback through a generated this-field.
        /// </summary>
        private MDbgValue EvaluateExpressionInCurrentFrameContext(string expression)
        {
            if (this.unescapeNextExpressionFunc != null)
            {
                // The hook is applied once and then cleared, so it affects only the expression of
                // the recursive call that set it.
                expression = this.unescapeNextExpressionFunc(expression);
                this.unescapeNextExpressionFunc = null;
            }

            var thread = this.process.Threads.Active;

            MDbgFrame frame = this.getCurrentManagedFrameFunc();
            MDbgFunction frameFunction = frame.Function;

            // variable
            MDbgValue result = null;
            if (expression == "this")
            {
                if (frameFunction.MethodInfo.IsStatic)
                {
                    throw new Exception("Cannot reference 'this' in static context.");
                }

                // In an instance method, argument 0 of the frame is 'this'.
                return frameFunction.GetArguments(frame)[0];
            }
            else if (expression == "base")
            {
                throw new NotImplementedException();
            }

            var locals = frameFunction.GetActiveLocalVars(frame);
            string capturedVarExpression;
            // When the name belongs to a captured variable, this returns a path to its backing
            // field. That path is evaluated through the virtual EvaluateExpression with the
            // unescape hook set, so the subclass parser receives it escaped.
            capturedVarExpression = CapturedVariablesEvaluator.TryFindCapturedVariableBackingField(expression, locals);
            if (capturedVarExpression != null)
            {
                this.unescapeNextExpressionFunc = CapturedVariablesEvaluator.UnescapeSpecialCharacters;
                string errorMessage;
                return this.EvaluateExpression(capturedVarExpression, out errorMessage);
            }

            // Matching is exact and case-sensitive, and locals are tried before arguments.
            result = locals.FirstOrDefault(x => x.Name == expression);
            if (result != null)
            {
                return result;
            }

            result = frameFunction.GetArguments(frame).FirstOrDefault(x => x.Name == expression);
            if (result != null)
            {
                return result;
            }

            // A static frame has no instance, so only static fields of the declaring type and its
            // bases are searched, and methods are not tried.
            if (frameFunction.MethodInfo.IsStatic)
            {
                CorType declaringType;
                var myField = this.FindField(frameFunction.Module, frameFunction.MethodInfo.DeclaringType, expression, out declaringType, true);
                if (myField != null)
                {
                    return new MDbgValue(this.process, expression, declaringType.GetStaticFieldValue(myField.MetadataToken, frame.CorFrame));
                }
            }
            else
            {
                // Fields and getters of 'this' are tried, searching up the base chain.
                var instance = frameFunction.GetArguments(frame)[0];

                var evaluationResult = this.EvaluateFieldOrMethod(instance, expression, frame);
                string fieldName;
                if (evaluationResult == null)
                {
                    // When the name is not found on 'this' but 'this' has a generated this-field,
                    // the escaped field name plus '.' plus the name is evaluated recursively. For
                    // example, x becomes a lookup of x through that field.
                    if (this.CheckScriptHasGeneratedThisField(instance, out fieldName))
                    {
                        this.unescapeNextExpressionFunc = CapturedVariablesEvaluator.UnescapeSpecialCharacters;
                        string error;
                        return this.EvaluateExpression(CapturedVariablesEvaluator.EscapeSpecialCharacters(fieldName + ".") + expression, out error);
                    }
                }

                return evaluationResult;
            }

            return null;
        }

        /// <summary>
        /// Returns the first of the two known field names present on the value, checking '$VB$Me'
        /// before '&lt;&gt;4__this'.
        /// </summary>
        private bool CheckScriptHasGeneratedThisField(MDbgValue value, out string fieldName)
        {
            string[] fieldNamesFromAllDialects = new[] { "$VB$Me", "<>4__this" };
            var hs = new HashSet<string>(value.GetFieldTypes(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, true).Select(x => x.Name));
            foreach (var item in fieldNamesFromAllDialects)
            {
                if (hs.Contains(item))
                {
                    fieldName = item;
                    return true;
                }
            }

            fieldName = null;
            return false;
        }

        /// <summary>
        /// Looks a name up on an instance in order: static field, instance field, then a getter or
        /// method called with no arguments besides the instance. Static values are read in the
        /// context of the given frame.
        /// </summary>
        private MDbgValue EvaluateFieldOrMethod(MDbgValue instance, string expression, MDbgFrame frame)
        {
            var dereferencedValue = instance.DereferencedCorValue;
            var classModule = this.process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, dereferencedValue.ExactType).Module);
            var type = dereferencedValue.ExactType;

            // Is it a static field?

            CorType declaringType;

            var myField = this.FindField(classModule, type, expression, out declaringType, true);
            if (myField != null)
            {
                return new MDbgValue(this.process, expression, declaringType.GetStaticFieldValue(myField.MetadataToken, frame.CorFrame));
            }

            // Finding the instance field only confirms it exists; its value is read by name from
            // the MDbgValue, not through the token.
            myField = this.FindField(classModule, type, expression, out declaringType, false);
            if (myField != null)
            {
                return instance.GetField(expression);
            }

            string methodNameX;
            // With null argument types, ResolvePossibleOverload returns the first method with the
            // name, so get_Name wins, and otherwise the first method called Name.
            var iMethodX = this.FindMethod(classModule, type, null, expression, PropertyAccessDirection.Get, out methodNameX, out declaringType);
            if (iMethodX != null)
            {
                var thrX = this.process.Threads.Active.CorThread;
                var evalX = thrX.CreateEval();
                var moduleX = this.process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, declaringType).Module);
                var functionX = moduleX.GetFunction(iMethodX.MetadataToken);
                this.MakeEvalFunctionCall(evalX, functionX.CorFunction, iMethodX.IsStatic ? null : new[] { dereferencedValue }, this.cancellationToken);

                return new MDbgValue(this.process, expression, evalX.Result);
            }

            return null;
        }

        /// <summary>
        /// Runs the member in the debugger on a local boxed copy of the value, using reflection, so
        /// nothing changes in the debuggee. The result is then sent back to the debuggee as a
        /// string.
        /// </summary>
        private MDbgValue EvaluateInvocationForPrimitiveValueType(MDbgValue instance, string methodName, MDbgValue[] arguments)
        {
            // String is not a primitive type in .Net, so a different logic for handling primitive types is needed for them
            var value = instance.DereferencedCorValue;
            object methodInvokeTarget = value.CastToGenericValue().GetValue();
            var invokeTargetType = methodInvokeTarget.GetType();

            //Support for intrinsic/simple members
            var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            object result = null;
            bool resultIsSet = false;
            // A property is looked up only when there are no arguments. A property and a method
            // with the same name are therefore told apart by argument count.
            if (arguments == null || !arguments.Any())
            {
                var property = invokeTargetType.GetProperty(methodName, bindingFlags);
                if (property != null)
                {
                    resultIsSet = true;
                    result = property.GetValue(methodInvokeTarget);
                }
            }

            if (!resultIsSet)
            {
                var argumentObjValues = new List<object>();
                // The target type goes first to match ResolvePossibleOverload, which prepends the
                // declaring type of instance methods. Methods inherited from Object therefore do
                // not match by type and fall back to the first overload with the same count.
                var argumentTypes = new List<Type> { invokeTargetType };
                foreach (var argument in arguments)
                {
                    object argumentValue;
                    // Each argument must itself be a primitive or a string, because it is passed
                    // as a debugger-side object to the reflected call.
                    if (!this.TryGetPrimitiveObjectValue(argument.CorValue, out argumentValue))
                    {
                        throw new Exception("Non-primitive method arguments for primitive types methods are not supported");
                    }

                    argumentObjValues.Add(argumentValue);
                    argumentTypes.Add(argumentValue.GetType());
                }

                var foundMethod = this.ResolvePossibleOverload(methodName, argumentTypes.ToArray(), invokeTargetType.GetMethods(bindingFlags));
                if (foundMethod != null)
                {
                    result = foundMethod.Invoke(methodInvokeTarget, argumentObjValues.ToArray());
                }
                else
                {
                    //This should never happen, since C# compiler should find invoked member while parsing to LINQ Expression
                    throw new Exception("Unable to resolve method or property: " + methodName);
                }
            }

            // A string result is passed as it is. Other results are formatted as value plus type;
            // for example, true becomes True (System.Boolean).
            var thr = this.Process.Threads.Active.CorThread;
            var eval = thr.CreateEval();
            string res = null;
            if (result != null)
            {
                res = result as String;
                if (res == null)
                {
                    res = string.Format("{0} ({1})", result.ToString(), result.GetType().ToString());
                }
            }

            // The string is created in the debuggee and the process is resumed until the eval
            // completes, so the caller gets a debuggee value like any other.
            eval.NewString(res);

            // wait until new object is created
            this.Process.Go().WaitOne();
            return new MDbgValue(this.Process, eval.Result);
        }

        /// <summary>
        /// Returns the first public constructor whose parameter full names match the argument types
        /// exactly. Failing that, it returns the first with the same number of parameters, and
        /// otherwise null.
        /// </summary>
        private CorFunction FindConstructor(CorType corType, Type type, Type[] argumentTypes)
        {
            var mi = type.GetConstructors().FirstOrDefault(x => x.GetParameters().Select(p => p.ParameterType.FullName).SequenceEqual(argumentTypes.Select(a => a.FullName)))
                ?? type.GetConstructors().FirstOrDefault(x => x.GetParameters().Length == argumentTypes.Length);

            if (mi == null)
            {
                return null; // not found
            }

            // The token from the debugger-side Type is resolved in the module that defines
            // corType.
            var typeModule = this.Process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(process, corType).Module);

            return typeModule.GetFunction(mi.MetadataToken).CorFunction;
        }

        /// <summary>
        /// Builds a non-generic CorType from the token of the Type in classModule, then does the
        /// walk below.
        /// </summary>
        private FieldInfo FindField(MDbgModule classModule, Type type, string name, out CorType declaringType, bool isStatic)
        {
            CorType ct = classModule.CorModule.GetClassFromToken(type.MetadataToken).GetParameterizedType(CorElementType.Class, new CorType[0]);
            return this.FindField(classModule, ct, name, out declaringType, isStatic);
        }

        /// <summary>
        /// Searches a field by exact, case-sensitive name from corType up through its base types,
        /// looking at static or instance fields only. The first match wins, so a derived field
        /// hides a base one. declaringType is set to the level where it was found, which is what
        /// static field reads need.
        /// </summary>
        private FieldInfo FindField(MDbgModule classModule, CorType corType, string name, out CorType declaringType, bool isStatic)
        {
            BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic;
            bindingFlags |= isStatic ? BindingFlags.Static : BindingFlags.Instance;

            do
            {
                Type type = classModule.Importer.GetType(ExpressionEvaluatorUtilities.GetTypeClass(this.process, corType).Token);
                var fields = type.GetFields(bindingFlags);
                FieldInfo field = fields.FirstOrDefault(x => x.Name == name);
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

                // Each base type may live in another module, so the module, and with it the
                // importer, is looked up again for every level.
                classModule = this.Process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, corType).Module);
            }
            while (true);

            declaringType = null;
            return null;
        }

        /// <summary>
        /// Builds a non-generic CorType from the token of the Type, then does the hierarchy walk
        /// below.
        /// </summary>
        private MethodInfo FindMethod(MDbgModule classModule, Type type, Type[] argumentTypes, string name, PropertyAccessDirection propertyAccessDirection, out string methodName, out CorType declaringType)
        {
            CorType ct = classModule.CorModule.GetClassFromToken(type.MetadataToken).GetParameterizedType(CorElementType.Class, new CorType[0]);
            return this.FindMethod(classModule, ct, argumentTypes, name, propertyAccessDirection, out methodName, out declaringType);
        }

        /// <summary>
        /// At each level it tries the accessor first, prefix plus name, and then an overload under
        /// the name with trailing parentheses removed. It walks up through the base types until
        /// something matches. On failure it returns null, with methodName set to the input name and
        /// declaringType set to null.
        /// </summary>
        private MethodInfo FindMethod(MDbgModule classModule, CorType corType, Type[] argumentTypes, string name, PropertyAccessDirection propertyAccessDirection, out string methodName, out CorType declaringType)
        {
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            do
            {
                Type type = classModule.Importer.GetType(ExpressionEvaluatorUtilities.GetTypeClass(this.process, corType).Token);

                MethodInfo[] methodInfos = type.GetMethods(bindingFlags);
                var methodNamePrefix = (propertyAccessDirection == PropertyAccessDirection.Get ? "get_" : "set_");
                string methodName2 = methodNamePrefix + name;

                //trying to find an accessor method (e.g. get_Item)
                var methodInfo = methodInfos.FirstOrDefault(x => x.Name == methodName2);
                if (methodInfo == null)
                {
                    //trying to find an overload
                    // move param part from name
                    methodName2 = name.TrimEnd(')').TrimEnd().TrimEnd('(').TrimEnd();

                    methodInfo = this.ResolvePossibleOverload(methodName2, argumentTypes, methodInfos);
                }

                if (methodInfo != null)
                {
                    // methodName reports the name actually matched, either the accessor name or
                    // the trimmed name. It is not used by EvaluateInvocation, which keeps its own
                    // methodName.
                    methodName = methodName2;
                    declaringType = corType;
                    return methodInfo;
                }

                corType = corType.Base;
                if (corType == null)
                {
                    break;
                }

                classModule = this.process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, corType).Module);
            }
            while (true);

            methodName = name;
            declaringType = null;
            return null;
        }

        /// <summary>
        /// Formats one value as a row. Null values show NullStringValue and cannot be expanded.
        /// Primitive values, reached through a ByRef if needed, are formatted directly. Other
        /// values show the result of ToString run in the debuggee and may be expanded.
        /// </summary>
        private EvaluationResult GetExpressionEvaluationResult(string expression, MDbgValue mv, EvaluatedMemberMetadata metadata = null)
        {
            // Default metadata uses the type name in the subclass language, kind Other and Public
            // visibility.
            if (metadata == null)
            {
                metadata = new EvaluatedMemberMetadata(mv.GetTypeName(this.Language), EvaluatedMemberKind.Other, EvaluatedMemberVisibility.Public, false);
            }

            if (mv.IsNull)
            {
                return new ValueEvaluationResult(expression, mv.Name, metadata, this.NullStringValue, false);
            }

            var genericValue = mv.CorValue.CastToGenericValue();

            if (genericValue == null && mv.CorValue.Type == CorElementType.ByRef)
            {
                // let's dereference automatically for otherwise this wouldn't be displayed nicely (this is important e.g. for Nullable<> evaluation due to use of byref arguments "this")
                var reference = mv.CorValue.CastToReferenceValue();
                if (reference != null)
                {
                    genericValue = reference.Dereference().CastToGenericValue();
                }
            }

            // A primitive value is shown only when the value is neither complex nor an array;
            // otherwise the ToString path is taken.
            if (genericValue != null && !mv.IsComplexType && !mv.IsArrayType)
            {
                return new ValueEvaluationResult(expression, mv.Name, metadata, this.ObjectToString(genericValue.GetValue(), mv), false);
            }
            else
            {
                // protect issue in vs debug engine (if value is byref CastToGenericValue cast predicate doesn't work correctly -> do it manually)
                if (mv.CorValue.Type == CorElementType.ByRef)
                {
                    var refVal = mv.CorValue.CastToReferenceValue();
                    if (refVal != null)
                    {
                        genericValue = refVal.Dereference().CastToGenericValue();
                        if (genericValue != null && !mv.IsComplexType && !mv.IsArrayType)
                        {
                            return new ValueEvaluationResult(expression, mv.Name, metadata, this.ObjectToString(genericValue.GetValue(), mv), false);
                        }
                    }
                }

                // When ToString fails, its exception text becomes the display value so the row is
                // still shown, but cancellation still propagates.
                object toStringValue = null;
                try
                {
                    toStringValue = this.InvokeToString(mv);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    toStringValue = "Exception occured: " + ex.GetType().Name + ", " + ex.Message;
                }

                // The && binds tighter than ||, so arrays are always expandable and complex values
                // are expandable only when HasMembers finds a visible member.
                return new ValueEvaluationResult(expression, mv.Name, metadata, this.ObjectToString(toStringValue, mv), mv.IsArrayType || mv.IsComplexType && ((IEvaluationProviderSite)this).HasMembers(mv, EvaluatedMemberAttributes.All));
            }
        }

        /// <summary>
        /// Calls every parameterless getter that passes the predicate in the debuggee and names
        /// each result after its property. It walks from the exact runtime type up through the base
        /// types. Getters that throw are skipped, except on cancellation.
        /// </summary>
        private MDbgValue[] GetPropertyValues(MDbgValue value, BindingFlags bindingFlags, Func<MethodInfo, bool> predicate = null)
        {
            var memberValues = new List<MDbgValue>();

            // The walk starts at the most derived type, so recording the names keeps the most
            // derived getter when a base class has one with the same name.
            var propertyNames = new HashSet<string>();

            var currentType = value.DereferencedCorValue.ExactType;
            var classModule = this.process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, currentType).Module);

            do
            {
                var type = classModule.Importer.GetType(ExpressionEvaluatorUtilities.GetTypeClass(this.process, currentType).Token);

                MethodInfo[] methods = type.GetMethods(bindingFlags);

                // One eval object per hierarchy level is reused for every getter call on that
                // level.
                var eval = this.process.Threads.Active.CorThread.CreateEval();
                foreach (var method in methods)
                {
                    // property getter convention "get_[PROP_NAME]"
                    if ((method.Attributes & MethodAttributes.SpecialName) != 0 && method.Name.StartsWith("get_"))
                    {
                        try
                        {
                            if (method.GetParameters().Any())
                            {
                                continue;
                            }

                            if (predicate != null && !predicate(method))
                            {
                                continue;
                            }

                            var propertyName = method.Name.Remove(0, "get_".Length);
                            if (propertyNames.Contains(propertyName))
                            {
                                // method may be hidden - skip such ocurrences
                                continue;
                            }

                            propertyNames.Add(propertyName);

                            var mdmethod = classModule.GetFunction(method.MetadataToken);
                            // Static getters are called with no arguments and instance getters
                            // with the dereferenced value. The type arguments of the current level
                            // are passed along.
                            this.MakeEvalFunctionCall(eval, mdmethod.CorFunction, method.IsStatic ? null : new[] { value.DereferencedCorValue }, this.cancellationToken, currentType.TypeParameters.Cast<CorType>().ToArray());
                            memberValues.Add(new MDbgValue(this.process, propertyName, eval.Result));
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

                currentType = currentType.Base;

                if (currentType == null)
                {
                    break;
                }

                classModule = this.process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, currentType).Module);
            }
            while (true);

            return memberValues.ToArray();
        }

        /// <summary>
        /// A lazy iterator over parameterless special-name get_ methods up the hierarchy. Unlike
        /// GetPropertyValues it invokes nothing and does not remove hidden names.
        /// </summary>
        private IEnumerable<MethodInfo> GetPropertyTypes(MDbgValue value, BindingFlags bindingFlags)
        {
            var currentType = value.DereferencedCorValue.ExactType;
            var classModule = this.process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, currentType).Module);
            do
            {
                var type = classModule.Importer.GetType(ExpressionEvaluatorUtilities.GetTypeClass(this.process, currentType).Token);

                MethodInfo[] methods = type.GetMethods(bindingFlags);

                foreach (var method in methods)
                {
                    // property getter convention "get_[PROP_NAME]"
                    if ((method.Attributes & MethodAttributes.SpecialName) != 0 && method.Name.StartsWith("get_"))
                    {
                        if (method.GetParameters().Any())
                        {
                            continue;
                        }

                        yield return method;
                    }
                }

                currentType = currentType.Base;

                if (currentType == null)
                {
                    break;
                }

                classModule = this.process.Modules.Lookup(ExpressionEvaluatorUtilities.GetTypeClass(this.process, currentType).Module);
            }
            while (true);
        }

        /// <summary>
        /// Null gives NullStringValue, complex values are wrapped in braces, and strings are
        /// quoted. For example, abc becomes "abc" with quotes, and 42 becomes 42.
        /// </summary>
        private string ObjectToString(object obj, MDbgValue value)
        {
            if (obj == null)
            {
                return this.NullStringValue;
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
        /// Two metadata types match by metadata token. Otherwise the types match when their
        /// ToString forms are equal, which is how debugger-side CLR types such as System.Int32 are
        /// compared.
        /// </summary>
        private bool IsParameterTypeCompatible(Type t1, Type t2)
        {
            var ct1 = t1 as MetadataType;
            var ct2 = t2 as MetadataType;

            if (ct1 == null || ct2 == null)
            {
                return t1.ToString() == t2.ToString();
            }

            return ct1.MetadataToken == ct2.MetadataToken;
        }

        private bool IsPrimitiveValueType(CorType type)
        {
            var elementType = type.Type;
            if ((elementType >= CorElementType.Boolean && elementType <= CorElementType.R8) || (elementType >= CorElementType.I && elementType <= CorElementType.U))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing when no log callback was given.
        /// </summary>
        private void Log(string message)
        {
            if (this.logFunc != null)
            {
                this.logFunc(message);
            }
        }

        /// <summary>
        /// Every function call goes through the cross-thread check first. The check receives the
        /// token, and an exception from it stops the call.
        /// </summary>
        private void MakeEvalFunctionCall(CorEval eval, CorFunction function, CorValue[] arguments, CancellationToken cancellationToken, CorType[] genericTypeParameters = null, CorType[] genericMethodParameters = null)
        {
            this.crossThreadEvaluationChecker.CheckCrossThreadAccess(eval, function, arguments, cancellationToken);
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(this.process, eval, function, arguments, cancellationToken, genericTypeParameters, genericMethodParameters);
        }

        /// <summary>
        /// Lists of different lengths never match; otherwise every pair must pass
        /// IsParameterTypeCompatible. Two empty lists match.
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
        /// Creates the CorValue items for passing as function parameters and proccess method info in a way that is appropriate for given method
        /// </summary>
        private CorValue[] ProcessMethodInfo(MDbgValue[] arguments, ref string fullMethodName, bool isStatic, bool isProperty, CorValue instanceVal)
        {
            // Instance methods get the instance at index 0 and the arguments shifted by one;
            // static methods get the arguments alone. For non-property calls, the display name
            // becomes the method name followed by the argument names in parentheses, such as
            // Add(a,b).
            CorValue[] toReturn = isStatic ? new CorValue[arguments.Length] : new CorValue[arguments.Length + 1];

            string paramters = string.Empty;
            int shift = isStatic ? 0 : 1;

            if (!isStatic)
            {
                toReturn[0] = instanceVal;
            }

            for (int index = 0; index < arguments.Length; index++)
            {
                var arg = arguments[index];
                toReturn[index + shift] = arg.CorValue;
                paramters = index == arguments.Length - 1 ? paramters + arg.Name : paramters + arg.Name + ",";
            }

            if (!isProperty)
            {
                fullMethodName = string.Format("{0}({1})", fullMethodName, paramters);
            }

            return toReturn;
        }

        /// <summary>
        /// Chooses among same-named methods in three tiers. A full type match returns at once.
        /// Otherwise it keeps the first method with the same parameter count, counting the
        /// declaring type for instance methods, and falls back to the first method with the name.
        /// Null parameterTypes skips straight to that last tier.
        /// </summary>
        private MethodInfo ResolvePossibleOverload(string methodName, Type[] parameterTypes, MethodInfo[] methods)
        {
            MethodInfo foundMethodName = null;
            MethodInfo calledMethod = null;

            foreach (var method in methods)
            {
                if (method.Name == methodName)
                {
                    if (foundMethodName == null)
                    {
                        foundMethodName = method;
                    }

                    if (parameterTypes != null)
                    {
                        var argTypes = method.GetParameters().Select(x => x.ParameterType).ToList();

                        if (!method.IsStatic)
                        {
                            //even though it's not shown in debugger, the first type is the object type where the method is declared
                            argTypes.Insert(0, method.DeclaringType);
                        }

                        // Example: with instance overloads Foo(int) then Foo(string) and argument
                        // types [T, Int64], neither matches exactly, so Foo(int), the first with a
                        // count of two, is returned.
                        if (calledMethod == null && parameterTypes.Length == argTypes.Count)
                        {
                            calledMethod = method;
                        }

                        if (this.MethodParametersCompabible(argTypes.ToArray(), parameterTypes))
                        {
                            //return the found method immediatelly if the types match, otherwise method with same number of parameters is returned
                            return method;
                        }
                    }
                }
            }

            return calledMethod ?? foundMethodName;
        }

        /// <summary>
        /// Succeeds for generic values, giving the boxed value, and for strings after following
        /// references, giving their text. A null reference or any other object returns false with a
        /// null result.
        /// </summary>
        private bool TryGetPrimitiveObjectValue(CorValue value, out object result)
        {
            result = null;

            var val = value.CastToGenericValue();
            if (val != null)
            {
                result = val.GetValue();
                return true;
            }

            var sval = this.Dereference(value);
            if (sval != null && sval.Type == CorElementType.String)
            {
                var strValue = sval.CastToStringValue();
                if (strValue != null)
                {
                    result = strValue.String;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Selects the accessor prefix FindMethod tries: get_ for Get and set_ for Set.
        /// </summary>
        protected enum PropertyAccessDirection
        {
            Get,
            Set
        }
    }
}
