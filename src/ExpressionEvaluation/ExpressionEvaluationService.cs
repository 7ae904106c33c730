/*
 * Evaluates expressions typed by a user against a paused managed process, and returns display
 * results, child members, in-scope variable names, or an assigned value. A public entry point
 * stores the cancellation token and asks the provider factory for a provider. The provider calls
 * back through IEvaluationProviderSite, which resolves names against the current frame in this
 * order: locals, arguments, fields, methods, static-using types, then type names. Method and
 * property calls run as debugger evals on the active thread, and each call passes the cross-thread
 * checker first. Language-specific syntax comes from the abstract members, which subclasses
 * supply. Callers must not start an evaluation while another is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.CorMetadata;
using Microsoft.Samples.Debugging.MdbgEngine;
using System.Threading;
using Veldevik.Common;
using Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection;
using System.Drawing;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    // Note: this class is by no means complete, it supports only basic language constructs.
    internal abstract class ExpressionEvaluationService
        : IEvaluationProviderSite,
        IMemberAccessExpressionBuilder
    {
        /// <summary>
        /// Cache of debuggee string objects keyed by their text, filled by GetString. Each miss
        /// costs one eval round trip, so a repeated type or member name is built in the debuggee
        /// only once.
        /// </summary>
        private readonly Dictionary<string, CorValue> strings = new Dictionary<string, CorValue>();
        /// <summary>
        /// Built once from the process in the constructor and consulted by MakeEvalFunctionCall
        /// before every function eval this class starts.
        /// </summary>
        private CrossThreadEvaluationChecker crossThreadEvaluationChecker;

        private Func<MDbgFrame> getCurrentManagedFrameFunc;

        private Action<string> logFunc;
        private MDbgProcess process;
        /// <summary>
        /// Set for the length of one public EvaluateExpression or EvaluateChildren call. It is
        /// volatile so that a second caller on another thread sees the flag and gets an exception
        /// instead of running a concurrent evaluation.
        /// </summary>
        private volatile bool evaluationInProgress;
        /// <summary>
        /// Token of the evaluation now running, handed to every eval call and injection request. It
        /// is reset to default when the public call finishes, so code reached outside a call sees
        /// an uncancellable token.
        /// </summary>
        private CancellationToken cancellationToken;

        /// <summary>
        /// One-shot transform applied to the next expression resolved in the frame context, and to
        /// member identifiers in EvaluateMemberAccess. It is set just before re-entering
        /// EvaluateExpression with an escaped field path, so the escaped name is mapped back before
        /// it is compared with real field names.
        /// </summary>
        private Func<string, string> unescapeNextExpressionFunc;
        private EvaluationProviderFactory evaluationProviderFactory;
        private EvaluationInjectionService evaluationInjectionService;

        public ExpressionEvaluationService(
            MDbgProcess process,
            Func<MDbgFrame> getCurrentManagedFrameFunc,
            Action<string> logFunc,
            IScopeResolutionService scopeResolutionService)
        {
            this.process = process;
            this.getCurrentManagedFrameFunc = getCurrentManagedFrameFunc;
            this.logFunc = logFunc;
            ScopeResolutionService = scopeResolutionService;
            crossThreadEvaluationChecker = new CrossThreadEvaluationChecker(process);
        }

        /// <summary>
        /// Created on first use and passed this object as its site, so providers call back into the
        /// evaluation methods below.
        /// </summary>
        public EvaluationProviderFactory EvaluationProviderFactory
        {
            get
            {
                if (evaluationProviderFactory == null)
                    evaluationProviderFactory = new EvaluationProviderFactory(this);
                return evaluationProviderFactory;
            }
        }

        public MDbgProcess Process => process;

        /// <summary>
        /// Text shown for a null reference or a null ToString result, such as the keyword of the
        /// subclass's language.
        /// </summary>
        protected abstract string NullStringValue { get; }

        protected abstract Language Language { get; }

        /// <summary>
        /// Controls only the field-name comparison in EvaluateMemberAccess. A false value lets
        /// "count" match a field named "Count".
        /// </summary>
        protected virtual bool CaseSensitive => true;

        protected Func<MDbgFrame> GetCurrentManagedFrameFunc => getCurrentManagedFrameFunc;

        /// <summary>
        /// Built lazily through the abstract factory method, so the subclass's injection service
        /// exists only once an array, member, type or string-cache path needs it.
        /// </summary>
        protected EvaluationInjectionService EvaluationInjectionService
        {
            get
            {
                if (evaluationInjectionService == null)
                    evaluationInjectionService = CreateEvaluationInjectionService();
                return evaluationInjectionService;
            }
        }

        protected IScopeResolutionService ScopeResolutionService { get; }

        /// <summary>
        /// The provider is chosen by the factory from the expression text, and it performs the
        /// evaluation with this object as its site.
        /// </summary>
        public EvaluationResult EvaluateExpression(string expression, CancellationToken cancellationToken)
        {
            // Rejects re-entry, whether nested or from another thread, while the flag is set,
            // because the stored cancellation token and the debuggee state belong to one
            // evaluation at a time.
            if (evaluationInProgress)
                throw new Exception();

            evaluationInProgress = true;
            this.cancellationToken = cancellationToken;
            try
            {
                IEvaluationProvider evaluationProvider = this.EvaluationProviderFactory.CreateProvider(expression);
                return evaluationProvider.Evaluate(expression);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Every failure except cancellation is wrapped with one generic message and the
                // cause kept as the inner exception. Cancellation passes through unchanged, so
                // callers can tell an abort from a bad expression.
                throw new Exception("Cannot evaluate expression.", e);
            }
            finally
            {
                // Runs on success, failure or cancellation, so the next call is not rejected and
                // later eval calls do not see a stale token.
                evaluationInProgress = false;
                this.cancellationToken = default(CancellationToken);
            }
        }

        /// <summary>
        /// Assigns in three steps. The right side is evaluated to a debuggee value. That value is
        /// written through a property setter if the left side parses as a member access, or else
        /// stored directly into the evaluated left-side value. Finally the left side is evaluated
        /// again, so the returned result shows the value the debuggee now holds. A failure on the
        /// right side is returned as that side's error result and nothing is written.
        /// </summary>
        public EvaluationResult SetExpressionValue(string leftSideExpression, string rightSideExpression, CancellationToken cancellationToken)
        {
            IEvaluationProviderSite site = this;
            this.cancellationToken = cancellationToken;

            // evaluate the right-side first
            var result = site.EvaluateExpression(rightSideExpression);
            // A failed right side becomes an error result for the right-side text, before any
            // attempt to touch the left side.
            if (result.IsFailure)
                return site.GetExpressionEvaluationResult(rightSideExpression, result);

            try
            {
                // update the value as per the user's selection
                MDbgValue value = ((CorDebugValue)result.Value).Value;

                // try setting the value by property access
                if (!TrySetValueByPropertyAccess(leftSideExpression, value))
                {
                    // The fallback runs when the left side is not a member access, or when no
                    // matching setter was found. A non-null return means the left side could not
                    // be evaluated, and that error is returned as is.
                    ErrorEvaluationResult errorResult = SetValue(leftSideExpression, value);
                    if (errorResult != null)
                        return errorResult;
                }
            }
            catch (Exception e)
            {
                // A failure while writing is reported against the left-side expression with the
                // exception message appended. It is returned as a result, not thrown.
                return this.GetErrorResult(leftSideExpression, "Error while setting value: " + e.Message);
            }

            // now re-evaluate the left-side
            return this.EvaluateExpression(leftSideExpression, cancellationToken);
        }

        /// <summary>
        /// Same re-entry guard and token handling as EvaluateExpression. The options reach the
        /// factory so it can pick a provider suited to child listing.
        /// </summary>
        public IEnumerable<EvaluationResult> EvaluateChildren(string expression, EvaluationOptions options, CancellationToken cancellationToken)
        {
            if (evaluationInProgress)
                throw new Exception();

            evaluationInProgress = true;
            this.cancellationToken = cancellationToken;
            try
            {
                IEvaluationProvider evaluationProvider = this.EvaluationProviderFactory.CreateProvider(expression, options);
                return evaluationProvider.EvaluateChildren(expression);
            }
            finally
            {
                evaluationInProgress = false;
                this.cancellationToken = default(CancellationToken);
            }
        }

        /// <summary>
        /// Collects names the user can type in the current frame: visible arguments, then active
        /// locals. Frames with no managed function give an empty result. For a "this" argument that
        /// carries a generated outer-instance field, the names of that inner object's fields are
        /// listed in place of "this". Names containing '$' are dropped.
        /// </summary>
        public VariablesRetrievalResult GetVariablesInScope()
        {
            var variableNames = new List<string>();
            var currentFrame = this.getCurrentManagedFrameFunc();
            if (currentFrame == null)
                return new VariablesRetrievalResult();

            var function = currentFrame.Function;
            if (currentFrame.Function == null)
                return new VariablesRetrievalResult();

            var arguments = function.GetArguments(currentFrame);
            foreach (MDbgValue mv in arguments)
            {
                if (mv.Name == "this")
                {
                    // The "this" argument itself is never listed. Only when
                    // CheckScriptHasGeneratedThisField finds one of its fixed field names are that
                    // field's instance and static fields, public or not, exposed as variables.
                    if (this.CheckScriptHasGeneratedThisField(mv, out var memberInfo))
                    {
                        variableNames.AddRange(
                            mv.GetField(memberInfo)
                            .GetFields(
                                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                                null,
                                false)
                            .Select(x => x.Name));
                    }
                }
                else
                {
                    // Argument and local names containing '$' are left out of the list.
                    if (!mv.Name.Contains("$"))
                    {
                        variableNames.Add(mv.Name);
                    }
                }
            }

            var locals = function.GetActiveLocalVars(currentFrame);
            foreach (MDbgValue mv in locals)
            {
                if (mv.Name.Contains("$"))
                {
                    continue;
                }
                else
                {
                    variableNames.Add(mv.Name);
                }
            }

            return new VariablesRetrievalResult
            {
                VariableNames = variableNames.ToArray()
            };
        }

        /// <summary>
        /// Decides whether a value can be expanded. Arrays always give false here, because their
        /// elements are listed elsewhere. Otherwise the answer is true when any field, or any
        /// parameterless getter found up the base chain, passes the predicate built from the
        /// allowed attributes. Fields are checked first, so getters are enumerated only when no
        /// field qualifies.
        /// </summary>
        bool IEvaluationProviderSite.HasMembers(DebuggerValue valueBase, EvaluatedMemberAttributes allowedAttributes)
        {
            MDbgValue value = ((CorDebugValue)valueBase).Value;

            if (value.IsArrayType)
                return false;

            BindingFlags bindingFlags = MemberEvaluationService.GetBindingFlagsForMemberAttributes(allowedAttributes);

            if (value.GetFieldTypes(bindingFlags, false).Any(MemberEvaluationService.GetFieldPredicateForMemberAttributes(allowedAttributes)))
                return true;

            if (GetPropertyTypes(value, bindingFlags).Any(MemberEvaluationService.GetMethodPredicateForMemberAttributes(allowedAttributes)))
                return true;

            return false;
        }

        /// <summary>
        /// Both listing paths run inside the debuggee through the injection service. It receives
        /// the value, the expression used to name the children, the cancellation token, and the
        /// current culture name as a debuggee string, for culture-aware formatting.
        /// </summary>
        IEnumerable<EvaluationResult> IEvaluationProviderSite.EvaluateMembersOrArrayElements(
            string expression,
            DebuggerValue valueBase,
            EvaluatedMemberAttributes allowedAttributes,
            Func<FieldInfo, bool> fieldPredicate,
            Func<MethodInfo, bool> methodPredicate)
        {
            MDbgValue value = ((CorDebugValue)valueBase).Value;
            CorValue stringVal = this.GetString(System.Globalization.CultureInfo.CurrentCulture.Name);
            if (value.IsArrayType)
            {
                return this.EvaluationInjectionService.EvaluateArrayElements(expression, value, stringVal, cancellationToken);
            }
            return this.EvaluationInjectionService.EvaluateMembers(expression, value, stringVal, allowedAttributes, cancellationToken);
        }

        /// <summary>
        /// Maps the value's exact runtime type to a reflection Type by reading the class token
        /// through the metadata importer of the module that defines the class.
        /// </summary>
        Type IEvaluationProviderSite.GetValueType(DebuggerValue valueBase)
        {
            MDbgValue value = ((CorDebugValue)valueBase).Value;
            CorType corType = value.DereferencedCorValue.ExactType;
            MDbgModule classModule = process.Modules.Lookup(MDbgValue.GetTypeClass(process, corType).Module);
            return classModule.Importer.GetType(MDbgValue.GetTypeClass(process, corType).Token);
        }

        /// <summary>
        /// Makes sure an assembly is present in the debuggee. It returns at once if a module with
        /// that simple name is already loaded, or if the Assembly type or its module cannot be
        /// resolved. Otherwise it calls Assembly.LoadWithPartialName with the full name. It throws
        /// if the module still cannot be found after the call.
        /// </summary>
        void IEvaluationProviderSite.EnsureAssemblyLoadedToProcess(AssemblyName assemblyName)
        {
            if (process.Modules.Lookup(assemblyName.Name) != null)
                return;

            CorType assemblyCorType = process.ResolveType("System.Reflection.Assembly");
            if (assemblyCorType == null)
                return;

            MDbgModule assemblyModule = process.Modules.Lookup(assemblyCorType.Class.Module);
            if (assemblyModule == null)
                return;
            MDbgFunction loadWithPartialNameMethod = process.ResolveFunctionName(assemblyModule, "System.Reflection.Assembly", "LoadWithPartialName");
            // The eval object is used twice: first to create the name string, then to make the
            // function call. Go().WaitOne() resumes the process until the string creation
            // completes, and only then does eval.Result hold the string.
            CorEval eval = process.Threads.Active.CorThread.CreateEval();
            eval.NewString(assemblyName.FullName);
            process.Go().WaitOne();
            CorValue cvAssembly = eval.Result;

            MakeEvalFunctionCall(eval, loadWithPartialNameMethod.CorFunction, new CorValue[] { cvAssembly });

            // Success is judged only by looking the module up again. The return value of the load
            // call is not inspected.
            if (process.Modules.Lookup(assemblyName.Name) == null)
                throw new Exception();
        }

        /// <summary>
        /// Adapts the protected evaluator to the site's Result type. A null value with no message
        /// gets a generic one, so a failure always carries text.
        /// </summary>
        Result<DebuggerValue> IEvaluationProviderSite.EvaluateExpression(string expression)
        {
            MDbgValue mv = EvaluateExpression(expression, out var errorMessage);
            if (mv == null)
            {
                if (String.IsNullOrEmpty(errorMessage))
                    errorMessage = "Unable to evaluate expression.";
                return Result.Fail<DebuggerValue>(errorMessage);
            }
            return Result.Ok<DebuggerValue>(new CorDebugValue(mv));
        }

        /// <summary>
        /// Single gateway for function evals. The cross-thread check runs first and can reject the
        /// call before the debuggee is resumed. Then the shared utility runs the call with the
        /// stored cancellation token. Generic type and method arguments are optional and passed
        /// through untouched.
        /// </summary>
        public void MakeEvalFunctionCall(
            CorEval eval,
            CorFunction function,
            CorValue[] arguments,
            CorType[] genericTypeParameters = null,
            CorType[] genericMethodParameters = null)
        {
            this.crossThreadEvaluationChecker.CheckCrossThreadAccess(eval, function, arguments, cancellationToken);
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(this.process, eval, function, arguments, cancellationToken, genericTypeParameters, genericMethodParameters);
        }

        public MDbgFrame GetCurrentManagedFrame()
        {
            return this.getCurrentManagedFrameFunc();
        }

        /// <summary>
        /// A failed result becomes an error result carrying the failure message. A successful one
        /// is formatted by the private overload with default metadata.
        /// </summary>
        EvaluationResult IEvaluationProviderSite.GetExpressionEvaluationResult(string expression, Result<DebuggerValue> mv)
        {
            if (mv.IsFailure)
                return GetErrorResult(expression, mv.ErrorMessage);

            MDbgValue value = ((CorDebugValue)mv.Value).Value;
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
        /// Plain constructor syntax. For example, "Point" with "1, 2" gives "new Point(1, 2)".
        /// </summary>
        string IEvaluationProviderSite.GetObjectCreationExpression(string className, string parameterList)
        {
            return $"new {className}({parameterList})";
        }

        /// <summary>
        /// True for special-name methods whose name starts with get_ or set_. EvaluateInvocation
        /// uses it to keep an argument list off a property's display name.
        /// </summary>
        private static bool IsProperty(MethodInfo method)
        {
            return method.IsSpecialName && ((method.Name.StartsWith("get_")) || (method.Name.StartsWith("set_")));
        }

        /// <summary>
        /// Returns false without side effects if the subclass cannot split the text into an
        /// instance and a member name. Otherwise the result is whether a setter call for that
        /// member was found and made.
        /// </summary>
        private bool TrySetValueByPropertyAccess(string leftSideExpression, MDbgValue rightSideValue)
        {
            if (!this.TryParseMemberAccessExpression(leftSideExpression, out MDbgValue instance, out string identifier))
                return false;

            return this.SetMemberValue(instance, identifier, rightSideValue);
        }

        /// <summary>
        /// Returns null on success and an error result if the left side cannot be evaluated.
        /// </summary>
        private ErrorEvaluationResult SetValue(string leftSideExpression, MDbgValue rightSideValue)
        {
            IEvaluationProviderSite site = this;

            var result = site.EvaluateExpression(leftSideExpression);
            if (result.IsFailure)
                return (ErrorEvaluationResult)site.GetExpressionEvaluationResult(leftSideExpression, result);

            MDbgValue leftSideValue = ((CorDebugValue)result.Value).Value;
            // Writes the right side's CorValue straight into the location the left side resolved
            // to, so it only affects targets such as locals, arguments or fields that the value
            // object can assign.
            leftSideValue.Value = rightSideValue.CorValue;
            return null;
        }

        private EvaluationResult GetErrorResult(string expression, string errorMessage)
        {
            return new ErrorEvaluationResult(expression, expression, errorMessage);
        }

        /// <summary>
        /// Arrays support exactly one property here. "Length" reads the element count, and any
        /// other identifier throws with the name in the message.
        /// </summary>
        private MDbgValue EvaluateArrayPropertyAccess(MDbgValue instance, string identifier)
        {
            if (identifier == "Length")
                return instance.GetArrayLength();

            throw new Exception("Unable to evaluate Array property: " + identifier);
        }

        /// <summary>
        /// Resolves a single name in the current frame. The order is: a pending unescape, "this",
        /// "base", a captured variable held in a local's closure field, locals, arguments, then
        /// static fields for a static method or instance fields, getters and the generated outer
        /// instance otherwise. After that come members of types brought in by static usings, and
        /// finally a type name. The first match wins, so a local hides an argument or field of the
        /// same name.
        /// </summary>
        private MDbgValue EvaluateExpressionInCurrentFrameContext(string expression)
        {
            // The unescape function is cleared as soon as it is used, so it affects only the
            // expression produced by the step that set it.
            if (unescapeNextExpressionFunc != null)
            {
                expression = unescapeNextExpressionFunc(expression);
                unescapeNextExpressionFunc = null;
            }

            MDbgFrame currentFrame = this.getCurrentManagedFrameFunc();
            MDbgFunction currentMethod = currentFrame == null ? null : currentFrame.Function;
            if (currentMethod == null)
                throw new Exception(ExpressionEvaluatorErrorMessages.CannotRetrieveManagedStackFrame);

            MDbgValue mv = null;

            // "this" is the first argument of an instance method. In a static method it raises the
            // dedicated error instead of reading a missing slot.
            if (expression == "this")
            {
                if (currentMethod.MethodInfo.IsStatic)
                    throw new Exception(ExpressionEvaluatorErrorMessages.CannotReferenceThisInStaticContext);
                return currentMethod.GetArguments(currentFrame)[0];
            }

            if (expression == "base")
            {
                throw new Exception("Evaluating 'base' is not supported.");
            }

            MDbgValue[] locals = currentMethod.GetActiveLocalVars(currentFrame);
            // A non-null result is a rewritten expression that reaches the variable through a
            // local's field. It is evaluated recursively, with the unescape function armed so the
            // special characters in that path are restored before the names are matched.
            string capturedVariableBackingFieldExpression = CapturedVariablesEvaluator.TryFindCapturedVariableBackingField(expression, locals);
            // the lambda case: captured variable is embedded
            // into a lambda class field
            if (capturedVariableBackingFieldExpression != null)
            {
                unescapeNextExpressionFunc = CapturedVariablesEvaluator.UnescapeSpecialCharacters;
                return this.EvaluateExpression(capturedVariableBackingFieldExpression, out var _);
            }

            // Names are compared exactly here, whatever CaseSensitive says.
            mv = locals.FirstOrDefault(x => x.Name == expression);
            if (mv != null)
                return mv;

            MDbgValue[] arguments = currentMethod.GetArguments(currentFrame);
            mv = arguments.FirstOrDefault(x => x.Name == expression);
            if (mv != null)
                return mv;

            // A static method has no instance, so only static fields of its declaring type, found
            // up the base chain, are tried. They are read with the current frame's context.
            if (currentMethod.MethodInfo.IsStatic)
            {
                CorType declaringType;
                FieldInfo fi = this.FindField(currentMethod.Module, currentMethod.MethodInfo.DeclaringType, expression, out declaringType, true);
                if (fi != null)
                    return new MDbgValue(process, expression,
                        declaringType.GetStaticFieldValue(fi.MetadataToken, currentFrame.CorFrame));
            }
            else
            {
                // For an instance method, EvaluateFieldOrMethod tries static fields, then instance
                // fields, then getters or methods on "this". Only when all of these miss is the
                // generated outer-instance field tried, by rewriting the name as "field.name" with
                // the field part escaped.
                MDbgValue instance = currentMethod.GetArguments(currentFrame)[0];
                MDbgValue fieldOrMethodValue = EvaluateFieldOrMethod(instance, expression, currentFrame);
                if (fieldOrMethodValue == null)
                {
                    if (CheckScriptHasGeneratedThisField(instance, out var generatedThisFieldName))
                    {
                        unescapeNextExpressionFunc = CapturedVariablesEvaluator.UnescapeSpecialCharacters;
                        return EvaluateExpression(
                            CapturedVariablesEvaluator.EscapeSpecialCharacters(
                                generatedThisFieldName + ".") + expression,
                            out string _);
                    }
                }
                else
                {
                    return fieldOrMethodValue;
                }
            }

            // Try evaluating as static using statement.
            var sourcePosition = currentFrame?.SourcePosition;
            // Each type named by a static using in the frame's source file is resolved in the
            // debuggee, and the name is tried as a member of it. The first type that yields a
            // value wins. A frame with no source position skips this step.
            if (sourcePosition != null)
            {
                var staticUsingTypeNames = this.ScopeResolutionService.GetUsingStaticTypeNames(sourcePosition.Path);
                foreach (var usingTypeName in staticUsingTypeNames)
                {
                    var usingSymbolTypeValue = this.EvaluationInjectionService.TryEvaluateType(GetString(usingTypeName), GetString(String.Empty));
                    if (usingSymbolTypeValue != null)
                    {
                        var usingSymbolEvaluated = EvaluateInvocation(new TypeValue(usingSymbolTypeValue, process), null, expression,
                            new MDbgValue[0], PropertyAccessDirection.Get);
                        if (usingSymbolEvaluated != null)
                            return usingSymbolEvaluated;
                    }
                }
            }

            // Assume a type name
            return TryEvaluateType(expression);
        }

        /// <summary>
        /// Looks at all fields of the value, public or not, instance or static, for either of the
        /// two fixed names. The first name in the array that is present wins and is returned.
        /// </summary>
        private bool CheckScriptHasGeneratedThisField(MDbgValue value, out string fieldName)
        {
            string[] possibleGeneratedThisFieldNames = new string[] { "$VB$Me", "<>4__this" };
            var valueFieldNames = new HashSet<string>(value.GetFieldTypes(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                true)
                .Select(x => x.Name));
            foreach (var generatedThisFieldName in possibleGeneratedThisFieldNames)
            {
                if (valueFieldNames.Contains(generatedThisFieldName))
                {
                    fieldName = generatedThisFieldName;
                    return true;
                }
            }
            fieldName = null;
            return false;
        }

        /// <summary>
        /// Copies literal text from pos up to the next '{', which is consumed but not copied, and
        /// leaves pos just after it. A backslash followed by '\\', '{' or '}' yields that character
        /// alone; any other escaped character keeps its backslash. For example, "a\{b{x}" gives
        /// "a{b" with pos on 'x', and "a\nb" stays "a\nb".
        /// </summary>
        private string ReadText(string s, ref int pos, StringBuilder sb)
        {
            while (pos < s.Length)
            {
                char c = s[pos++];
                if (c == '{')
                    break;
                if (c == '\\' && pos < s.Length)
                {
                    c = s[pos++];
                    switch (c)
                    {
                        case '\\':
                        case '{':
                        case '}':
                            break;
                        default:
                            sb.Append('\\');
                            break;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the expression inside braces after ReadText consumed the opening '{'. The nesting
        /// count starts at 1, and the closing '}' that brings it back is consumed but not copied.
        /// For example, "f(g{1}){rest" yields "f(g{1})". An unclosed brace reads to the end of the
        /// string.
        /// </summary>
        private string ReadEvalText(string s, ref int pos, StringBuilder sb)
        {
            int braceCt = 1;
            while (pos < s.Length)
            {
                char c = s[pos++];
                if (c == '}')
                {
                    if (braceCt <= 1)
                        break;
                    braceCt--;
                }
                else if (c == '{')
                {
                    braceCt++;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Expands a debugger-display format by alternating literal runs and brace expressions
        /// until the string is used up. For "Count = {Count}" on a list of three items, the text
        /// part gives "Count = ", the brace part evaluates Count, and the result is "Count = 3".
        /// Each brace part is resolved only as a member name on the instance. A member that cannot
        /// be found, or whose result is not a value result, adds nothing to the output.
        /// </summary>
        private string EvaluateDebuggerDisplay(
            string displayString,
            MDbgValue instance,
            EvaluatedMemberMetadata metadata)
        {
            var expression = new StringBuilder();
            var sb = new StringBuilder();
            int pos = 0;

            while (pos < displayString.Length)
            {
                expression.Clear();
                var text = ReadText(displayString, ref pos, expression);
                if (!String.IsNullOrEmpty(text))
                    sb.Append(text);

                expression.Clear();
                var evalText = ReadEvalText(displayString, ref pos, expression);
                if (!String.IsNullOrEmpty(evalText))
                {
                    MDbgValue mv = EvaluateMemberAccess(instance, evalText);
                    if (mv != null)
                    {
                        var result = GetExpressionEvaluationResult(evalText, mv, metadata);
                        if (result is ValueEvaluationResult valueResult)
                            sb.Append(valueResult.ValueString);
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Resolves a bare name on an instance, walking base types for each kind. A static field is
        /// read in the given frame, an instance field is read from the object, and otherwise a get_
        /// method or a method with that name is called through an eval. The dereferenced object is
        /// passed as "this" unless the method is static. Returns null when nothing matches.
        /// </summary>
        private MDbgValue EvaluateFieldOrMethod(MDbgValue instance, string expression, MDbgFrame frame)
        {
            CorValue cv = instance.DereferencedCorValue;
            MDbgModule classModule = process.Modules.Lookup(MDbgValue.GetTypeClass(process, cv.ExactType).Module);
            CorType cvType = cv.ExactType;
            CorType declaringType;
            FieldInfo fi = this.FindField(classModule, cvType, expression, out declaringType, true);
            if (fi != null)
                return new MDbgValue(process, expression,
                    declaringType.GetStaticFieldValue(fi.MetadataToken, frame.CorFrame));

            fi = this.FindField(classModule, cvType, expression, out declaringType, false);
            if (fi != null)
            {
                return instance.GetField(expression);
            }

            MethodInfo mi = this.FindMethod(classModule, cvType, null, expression, PropertyAccessDirection.Get, out var methodName, out declaringType);
            if (mi != null)
            {
                CorEval eval = process.Threads.Active.CorThread.CreateEval();
                MDbgModule m = process.Modules.Lookup(MDbgValue.GetTypeClass(process, declaringType).Module);
                MDbgFunction function = m.GetFunction(mi.MetadataToken);
                this.MakeEvalFunctionCall(eval, function.CorFunction, mi.IsStatic ? null : new CorValue[] { cv });
                return new MDbgValue(process, expression, eval.Result);
            }
            return null;
        }

        /// <summary>
        /// Handles calls on primitive values without an eval call. The value is copied out of the
        /// debuggee, the member is run locally with reflection, and only the resulting text is
        /// created back in the debuggee as a string. With no arguments, a property of that name is
        /// tried first. Otherwise a method overload is chosen from the argument types, and every
        /// argument must itself be primitive or the call throws.
        /// </summary>
        private MDbgValue EvaluateInvocationForPrimitiveValueType(MDbgValue instance, string methodName, MDbgValue[] arguments)
        {
            CorValue cv = instance.DereferencedCorValue;

            object val = cv.CastToGenericValue().GetValue();
            Type valueType = val.GetType();
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

            object result = null;
            bool propertyInvoked = false;
            if (arguments == null || !arguments.Any())
            {
                PropertyInfo pi = valueType.GetProperty(methodName, bindingFlags);
                if (pi != null)
                {
                    propertyInvoked = true;
                    result = pi.GetValue(val);
                }
            }

            if (!propertyInvoked)
            {
                var methodArguments = new List<object>();
                // The value's own type leads the type list, to match ResolvePossibleOverload,
                // which puts the declaring type first for instance methods.
                var methodArgumentsTypes = new List<Type> { valueType };

                foreach (MDbgValue argument in arguments)
                {
                    object argumentVal = null;
                    if (!ExpressionEvaluatorUtilities.TryGetPrimitiveObjectValue(argument.CorValue, out argumentVal))
                        throw new Exception("Non-primitive method arguments for primitive types methods are not supported");

                    methodArguments.Add(argumentVal);

                    methodArgumentsTypes.Add(argumentVal.GetType());
                }

                var method = this.ResolvePossibleOverload(methodName, methodArgumentsTypes.ToArray(), valueType.GetMethods(bindingFlags));
                if (method != null)
                {
                    result = method.Invoke(val, methodArguments.ToArray());
                }
                else
                {
                    throw new Exception("Unable to resolve method or property: " + methodName);
                }
            }

            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            string resultString = null;
            if (result != null)
            {
                resultString = result as string;
                if (resultString == null)
                {
                    // Non-string results are shown with their type. For example, a result of 42
                    // becomes "42 (System.Int32)". A string result is used as is.
                    resultString = String.Format("{0} ({1})", result.ToString(), result.GetType().ToString());
                }
            }

            // The process is resumed until the eval finishes, so the returned value wraps the new
            // debuggee string.
            eval.NewString(resultString);

            process.Go().WaitOne();

            return new MDbgValue(process, eval.Result);
        }

        /// <summary>
        /// Builds a non-generic class CorType from the reflection type's metadata token, then
        /// searches with the CorType overload.
        /// </summary>
        private FieldInfo FindField(MDbgModule classModule, Type type, string name, out CorType declaringType, bool isStatic)
        {
            CorType corType = classModule.CorModule.GetClassFromToken(type.MetadataToken).GetParameterizedType(CorElementType.ELEMENT_TYPE_CLASS, new CorType[0]);

            return this.FindField(classModule, corType, name, out declaringType, isStatic);
        }

        /// <summary>
        /// Walks from the given type to its bases and returns the first field with exactly this
        /// name. The search covers public and non-public members, either static or instance as
        /// isStatic selects. declaringType receives the CorType where it was found, which callers
        /// need to read static values or pick the module. The module is looked up again for each
        /// base, because a base class can live in another module.
        /// </summary>
        private FieldInfo FindField(MDbgModule classModule, CorType corType, string name, out CorType declaringType, bool isStatic)
        {
            BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic;
            bindingFlags |= isStatic ? BindingFlags.Static : BindingFlags.Instance;

            while (true)
            {
                Type type = classModule.Importer.GetType(MDbgValue.GetTypeClass(process, corType).Token);
                FieldInfo[] fields = type.GetFields(bindingFlags);
                FieldInfo fi = fields.FirstOrDefault(x => x.Name == name);
                if (fi != null)
                {
                    declaringType = corType;
                    return fi;
                }

                corType = corType.Base;
                if (corType == null)
                    break;

                classModule = process.Modules.Lookup(MDbgValue.GetTypeClass(process, corType).Module);
            }

            declaringType = null;
            return null;
        }

        private MethodInfo FindMethod(MDbgModule classModule, Type type, Type[] argumentTypes, string name, PropertyAccessDirection propertyAccessDirection, out string methodName, out CorType declaringType)
        {
            CorType corType = classModule.CorModule.GetClassFromToken(type.MetadataToken).GetParameterizedType(CorElementType.ELEMENT_TYPE_CLASS, new CorType[0]);

            return FindMethod(classModule, corType, argumentTypes, name, propertyAccessDirection, out methodName, out declaringType);
        }

        /// <summary>
        /// Walks the base chain for a member to call. At each level a property accessor with the
        /// prefix for the access direction is tried first, such as "set_Name" for an assignment. If
        /// none exists, a method named after the text is picked with ResolvePossibleOverload.
        /// methodName returns the name that matched, or the input when nothing does.
        /// </summary>
        private MethodInfo FindMethod(MDbgModule classModule, CorType corType, Type[] argumentTypes, string name, PropertyAccessDirection propertyAccessDirection, out string methodName, out CorType declaringType)
        {
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            while (true)
            {
                Type type = classModule.Importer.GetType(MDbgValue.GetTypeClass(process, corType).Token);
                MethodInfo[] methods = type.GetMethods(bindingFlags);

                var getVerb = propertyAccessDirection == PropertyAccessDirection.Get ? "get_" : "set_";

                var propertyName = getVerb + name;

                MethodInfo result = methods.FirstOrDefault(x => x.Name == propertyName);

                if (result == null)
                {
                    // Support a name given with an argument list, such as Funky(42),
                    // by stripping off the trailing parentheses
                    propertyName = name.TrimEnd(')').TrimEnd().TrimEnd('(').TrimEnd();

                    // After trimming, "Count()" or "Count( )" becomes "Count". With null argument
                    // types the first method of that name is chosen.
                    result = ResolvePossibleOverload(propertyName, argumentTypes, methods);
                }

                if (result != null)
                {
                    methodName = propertyName;
                    declaringType = corType;
                    return result;
                }

                corType = corType.Base;
                if (corType == null)
                    break;

                classModule = process.Modules.Lookup(MDbgValue.GetTypeClass(process, corType).Module);
            }

            methodName = name;
            declaringType = null;
            return null;
        }

        /// <summary>
        /// Removes the arity marker from a generic type name while keeping any type argument list.
        /// "List`1&lt;System.Int32&gt;" becomes "List&lt;System.Int32&gt;", and "List`1" becomes
        /// "List". Only the last backtick is considered.
        /// </summary>
        private string FixGenericTypeName(string typeName)
        {
            int index = typeName.LastIndexOf('`');
            if (index >= 0)
            {
                int nextIndex = typeName.IndexOf('<', index + 1);
                if (nextIndex == -1)
                    nextIndex = typeName.Length;
                return typeName.Substring(0, index) + typeName.Substring(nextIndex);
            }
            return typeName;
        }

        /// <summary>
        /// Decimal is a struct, but it is treated as a simple value here, so it is shown without
        /// braces and not offered for expansion.
        /// </summary>
        private bool IsComplexType(MDbgValue mv)
        {
            return mv.IsComplexType && mv.TypeName != "System.Decimal";
        }

        /// <summary>
        /// Turns a debuggee value into a display result. The steps run in this order: a type name
        /// is rejected, null prints NullStringValue, and primitive generic values, including those
        /// behind a byref, print directly. Other values use their DebuggerDisplay text, then their
        /// ToString through an eval, then an exception message. The final flag marks arrays, and
        /// complex types with members, as expandable.
        /// </summary>
        private EvaluationResult GetExpressionEvaluationResult(string expression, MDbgValue mv, EvaluatedMemberMetadata metadata = null)
        {
            if (metadata == null)
                metadata = new EvaluatedMemberMetadata(FixGenericTypeName(mv.GetTypeName(Language)), EvaluatedMemberKind.Other, EvaluatedMemberVisibility.Unknown, false);

            // if type value, return immediately
            if (mv is TypeValue)
                return new ErrorEvaluationResult(
                    expression,
                    expression,
                    "'" + expression + "' is a type, which is not valid in the given context");

            // handle the null case
            if (mv.IsNull)
                return new ValueEvaluationResult(expression, mv.Name, metadata, NullStringValue, false);

            // A byref has no generic value itself, so its target is dereferenced first. That lets
            // a ref int local print as its number.
            CorGenericValue cgv = mv.CorValue.CastToGenericValue();
            if (cgv == null && mv.CorValue.Type == CorElementType.ELEMENT_TYPE_BYREF)
            {
                CorReferenceValue crv = mv.CorValue.CastToReferenceValue();
                if (crv != null)
                    cgv = crv.Dereference().CastToGenericValue();
            }
            if (cgv != null && !mv.IsComplexType && !mv.IsArrayType)
                return new ValueEvaluationResult(expression, mv.Name, metadata, ObjectToString(cgv.GetValue(), mv), false);

            // handle ByRef case
            if (mv.CorValue.Type == CorElementType.ELEMENT_TYPE_BYREF)
            {
                CorReferenceValue crv = mv.CorValue.CastToReferenceValue();
                if (crv != null)
                {
                    cgv = crv.Dereference().CastToGenericValue();
                    if (cgv != null && !mv.IsComplexType && !mv.IsArrayType)
                        return new ValueEvaluationResult(expression, mv.Name, metadata, ObjectToString(cgv.GetValue(), mv), false);
                }
            }

            object o = null;
            // Errors while expanding the display attribute are swallowed, so a bad format falls
            // back to ToString. Cancellation is rethrown so an abort is not hidden.
            string debuggerDisplayAttr = mv.GetDebuggerDisplayAttribute();
            if (debuggerDisplayAttr != null)
            {
                try
                {
                    o = EvaluateDebuggerDisplay(debuggerDisplayAttr, mv, metadata);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                }
            }

            if (o == null)
            {
                try
                {
                    o = InvokeToString(mv);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    // A failing ToString still gives a displayable value that shows the exception
                    // type and message, instead of failing the whole evaluation.
                    o = "Exception occured: " + e.GetType().Name + ", " + e.Message;
                }
            }

            return new ValueEvaluationResult(expression, mv.Name, metadata, ObjectToString(o, mv),
                mv.IsArrayType || (IsComplexType(mv) && ((IEvaluationProviderSite)this).HasMembers(new CorDebugValue(mv), EvaluatedMemberAttributes.Instance | EvaluatedMemberAttributes.Static | EvaluatedMemberAttributes.PublicAndProtected)));
        }

        private MDbgValue[] GetPropertyValues(MDbgValue value, BindingFlags bindingFlags, Func<MethodInfo, bool> predicate = null)
        {
            var values = new List<MDbgValue>();
            var propertiesAdded = new HashSet<string>();

            CorType corType = value.DereferencedCorValue.ExactType;
            MDbgModule classModule = process.Modules.Lookup(MDbgValue.GetTypeClass(process, corType).Module);
            while (true)
            {
                Type type = classModule.Importer.GetType(MDbgValue.GetTypeClass(process, corType).Token);
                MethodInfo[] methods = type.GetMethods(bindingFlags);
                CorEval eval = process.Threads.Active.CorThread.CreateEval();
                foreach (MethodInfo mi in methods)
                {
                    if ((mi.Attributes & MethodAttributes.SpecialName) != 0)
                    {
                        if (mi.Name.StartsWith("get_"))
                        {
                            try
                            {
                                if (mi.GetParameters().Any())
                                    continue;

                                if (predicate != null)
                                    if (!predicate(mi))
                                        continue;

                                string propertyName = mi.Name.Remove(0, "get_".Length);

                                // if we already added property of the same name
                                // (overriden property by another type) - skip it
                                if (propertiesAdded.Contains(propertyName))
                                    continue;
                                propertiesAdded.Add(propertyName);

                                MDbgFunction m = classModule.GetFunction(mi.MetadataToken);
                                this.MakeEvalFunctionCall(eval, m.CorFunction, mi.IsStatic ? null : new CorValue[] { value.DereferencedCorValue }, corType.TypeParameters.Cast<CorType>().ToArray());
                                values.Add(new MDbgValue(process, propertyName, eval.Result));
                            }
                            catch (Exception e)
                            {
                                if (e is OperationCanceledException)
                                    throw;
                            }
                        }
                    }
                }
                corType = corType.Base;
                if (corType == null)
                    break;

                classModule = process.Modules.Lookup(MDbgValue.GetTypeClass(process, corType).Module);
            }
            return values.ToArray();
        }

        /// <summary>
        /// Lazily yields parameterless get_ special-name methods from the value's exact type and
        /// then from each base type. A property that is overridden can therefore appear once per
        /// level. The bindingFlags given by the caller filter each level.
        /// </summary>
        private IEnumerable<MethodInfo> GetPropertyTypes(MDbgValue value, BindingFlags bindingFlags)
        {
            CorType corType = value.DereferencedCorValue.ExactType;
            MDbgModule classModule = process.Modules.Lookup(MDbgValue.GetTypeClass(process, corType).Module);
            while (true)
            {
                Type type = classModule.Importer.GetType(MDbgValue.GetTypeClass(process, corType).Token);
                MethodInfo[] methods = type.GetMethods(bindingFlags);
                foreach (MethodInfo mi in methods)
                {
                    if ((mi.Attributes & MethodAttributes.SpecialName) != 0
                        && mi.Name.StartsWith("get_")
                        && !mi.GetParameters().Any())
                    {
                        yield return mi;
                    }
                }
                corType = corType.Base;
                if (corType == null)
                    break;

                classModule = process.Modules.Lookup(MDbgValue.GetTypeClass(process, corType).Module);
            }
        }

        /// <summary>
        /// Formats by kind. Complex types are wrapped in braces, for example "{Point(1, 2)}".
        /// Strings are quoted, so abc becomes "abc". Everything else uses plain ToString, and null
        /// uses NullStringValue.
        /// </summary>
        private string ObjectToString(object obj, MDbgValue value)
        {
            if (obj == null)
                return NullStringValue;

            if (IsComplexType(value))
            {
                return "{" + obj.ToString() + "}";
            }
            else if (value.TypeName == "System.String")
            {
                return "\"" + (string)obj + "\"";
            }
            else
            {
                return obj.ToString();
            }
        }

        /// <summary>
        /// Metadata-backed types match by metadata token. If either type is not a MetadataType, the
        /// two match when their ToString text is equal.
        /// </summary>
        private bool IsParameterTypeCompatible(Type t1, Type t2)
        {
            MetadataType mt1 = t1 as MetadataType;
            MetadataType mt2 = t2 as MetadataType;
            if (mt1 == null || mt2 == null)
            {
                return t1.ToString() == t2.ToString();
            }
            return mt1.MetadataToken == mt2.MetadataToken;
        }

        /// <summary>
        /// The CLR primitive element types, booleans, chars, fixed-size and native integers, and
        /// floats, are handled locally through reflection. String, decimal and every other type
        /// fall through to a real eval.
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
                    break;
            }

            return false;
        }

        private void Log(string message)
        {
            if (logFunc != null)
                logFunc(message);
        }

        /// <summary>
        /// Arrays of different lengths fail at once. Otherwise every position must pass
        /// IsParameterTypeCompatible.
        /// </summary>
        private bool MethodParametersCompatible(Type[] parameterTypesA, Type[] parameterTypesB)
        {
            if (parameterTypesB.Length != parameterTypesA.Length)
                return false;

            return parameterTypesA.Zip(parameterTypesB, this.IsParameterTypeCompatible).All(x => x);
        }

        /// <summary>
        /// Builds the eval argument array and the display name. An instance call puts the instance
        /// first, so a call to Foo with arguments named a and b gives [instance, a, b] and the name
        /// "Foo(a,b)". A static call gives [a, b]. Property accessors keep the bare name.
        /// </summary>
        private CorValue[] ProcessMethodInfo(MDbgValue[] arguments, ref string fullMethodName, bool isStatic, bool isProperty, CorValue instanceVal)
        {
            CorValue[] desiredArguments = isStatic ? new CorValue[arguments.Length] : new CorValue[arguments.Length + 1];
            string methodArgumentsText = String.Empty;
            int startParamIndex = !isStatic ? 1 : 0;
            if (!isStatic)
                desiredArguments[0] = instanceVal;

            for (int i = 0; i < arguments.Length; i++)
            {
                MDbgValue methodArgument = arguments[i];
                desiredArguments[i + startParamIndex] = methodArgument.CorValue;
                methodArgumentsText = (i == arguments.Length - 1)
                    ? methodArgumentsText + methodArgument.Name
                    : methodArgumentsText + methodArgument.Name + ",";
            }
            if (!isProperty)
                fullMethodName = String.Format("{0}({1})", fullMethodName, methodArgumentsText);

            return desiredArguments;
        }

        /// <summary>
        /// Picks an overload by name with three levels of preference. First comes the first method
        /// whose parameter types, with the declaring type in front for instance methods, are all
        /// compatible. Next is the first whose count matches, then the first with the name at all.
        /// For example, calling Add(5) on a list gives the types [list, Int32], which must match
        /// [declaring type, Int32]. A null type list returns the first name match.
        /// </summary>
        private MethodInfo ResolvePossibleOverload(string methodName, Type[] parameterTypes, MethodInfo[] methods)
        {
            MethodInfo nameOnlyResult = null;
            MethodInfo firstCountResult = null;

            foreach (MethodInfo method in methods)
            {
                if (method.Name == methodName)
                {
                    if (nameOnlyResult == null)
                        nameOnlyResult = method;

                    if (parameterTypes != null)
                    {
                        List<Type> methodParameterTypes = method.GetParameters().Select(x => x.ParameterType).ToList();
                        // add instance type to the methodParameterTypes so we include the this/me object type when comparing
                        if (!method.IsStatic)
                            methodParameterTypes.Insert(0, method.DeclaringType);

                        if (firstCountResult == null && parameterTypes.Length == methodParameterTypes.Count)
                            firstCountResult = method;

                        if (MethodParametersCompatible(methodParameterTypes.ToArray(), parameterTypes))
                            return method;
                    }
                }
            }

            if (firstCountResult != null)
                return firstCountResult;

            return nameOnlyResult;
        }

        #region Abstract and virtual members

        protected abstract string TryGetTypeNameFromAliasKeyword(string alias);

        protected abstract bool TryParseMemberAccessExpression(string expression, out MDbgValue value, out string identifier);

        /// <summary>
        /// Strict form of the alias lookup, for callers that already know the text is an alias
        /// keyword. It throws if the subclass does not recognise it.
        /// </summary>
        protected string GetTypeNameFromAliasKeyword(string alias)
        {
            string typeName = TryGetTypeNameFromAliasKeyword(alias);
            if (typeName == null)
                throw new InvalidOperationException();
            return typeName;
        }

        /// <summary>
        /// For example, "Outer+Inner" becomes "Outer.Inner".
        /// </summary>
        protected virtual string ClrTypeNameToTypeNameExpression(string clrTypeName)
        {
            // nested types are specified using the normal '.' notation in
            // MDbg expressions, rather than as '+' in the type name.
            return clrTypeName.Replace("+", ".");
        }

        /// <summary>
        /// Indexes an array with the argument values converted to Int32, one index per argument.
        /// Any argument that cannot be read or converted makes the result null instead of throwing.
        /// A non-array instance is re-evaluated by name through a provider created for the name
        /// with a ",results" suffix. If that gives an array, the indexing is retried on it.
        /// </summary>
        protected MDbgValue EvaluateElementAccess(MDbgValue instance, MDbgValue[] arguments)
        {
            if (instance != null)
            {
                if (instance.IsArrayType)
                {
                    var argumentList = new List<int>();
                    foreach (MDbgValue argument in arguments)
                    {
                        try
                        {
                            int argumentValue = Convert.ToInt32(argument.CorValue.CastToGenericValue().GetValue());
                            argumentList.Add(argumentValue);
                        }
                        catch
                        {
                            // Catch all for any problems when trying to cast and/or retrieve the value (i.e. access violation)
                            return null;
                        }
                    }

                    var indices = argumentList.ToArray();
                    return instance.GetArrayItem(indices);
                }
                else
                {
                    var result = EvaluationProviderFactory.CreateProvider(instance.Name + ",results").EvaluateValue(instance.Name);
                    if (result.IsSuccess)
                    {
                        CorDebugValue cdv = result.Value as CorDebugValue;
                        if (cdv != null && cdv.IsArrayType)
                        {
                            return EvaluateElementAccess(cdv.Value, arguments);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Subclasses override this to parse language syntax and to report a message. The base
        /// version treats the whole text as one name or special token.
        /// </summary>
        protected virtual MDbgValue EvaluateExpression(string expression, out string errorMessage)
        {
            errorMessage = null;

            return GetValueFromExpression(expression);
        }

        /// <summary>
        /// Calls a method or property getter or setter by name. A type value, or a missing instance
        /// that is replaced by the enclosing type, routes to the injection service, which tries a
        /// method call and then a member read. Primitive instances are evaluated locally. Otherwise
        /// the method is found on the instance's exact type, or on the given target type for static
        /// calls, and called through an eval.
        /// </summary>
        protected MDbgValue EvaluateInvocation(
            MDbgValue instance,
            CorType targetType,
            string methodName,
            MDbgValue[] arguments,
            PropertyAccessDirection propertyAccessDirection = PropertyAccessDirection.Get)
        {
            // The cast to TypeValue below is valid because a null instance has just been replaced
            // by the current type, or the call has already returned null.
            if (instance is TypeValue || instance == null)
            {
                if (instance == null)
                {
                    instance = TryEvaluateCurrentType();
                    if (instance == null)
                        return null;
                }

                CorValue targetSymVal = this.EvaluationInjectionService.TryInvokeTypeMethod(((TypeValue)instance).Type, GetString(methodName), arguments.Select(x => x?.CorValue).ToArray());
                if (targetSymVal == null)
                {
                    targetSymVal = this.EvaluationInjectionService.TryEvaluateTypeMember(((TypeValue)instance).Type, GetString(methodName));
                }
                if (targetSymVal == null)
                    return null;

                return new MDbgValue(this.Process, targetSymVal);
            }

            CorValue cv = instance.DereferencedCorValue;
            // Primitive receivers such as an int never reach the debuggee function lookup. Their
            // members run locally, and the result comes back as a debuggee string.
            if (instance != null && this.IsPrimitiveValueType(cv.ExactType))
            {
                return EvaluateInvocationForPrimitiveValueType(instance, methodName, arguments);
            }

            MDbgFrame currentFrame = this.GetCurrentManagedFrameFunc();
            MDbgFunction currentMethod = currentFrame.Function;

            MDbgModule classModule;
            // Without an explicit target type, the type and module come from the instance's exact
            // runtime type. An explicit target type is only allowed for static calls, so passing
            // an instance with it throws.
            if (targetType == null)
            {
                if (instance == null)
                {
                    if (!currentMethod.MethodInfo.IsStatic)
                        instance = currentMethod.GetArguments(currentFrame)[0];
                }
                classModule = instance != null
                    ? Process.Modules.Lookup(MDbgValue.GetTypeClass(process, cv.ExactType).Module)
                    : currentMethod.Module;
                targetType = instance != null
                    ? cv.ExactType
                    : currentMethod.Module.CorModule.GetClassFromToken(currentMethod.MethodInfo.DeclaringType.MetadataToken).GetParameterizedType(CorElementType.ELEMENT_TYPE_CLASS, new CorType[0]);
            }
            else
            {
                if (instance != null)
                    throw new Exception();

                classModule = Process.Modules.Lookup(MDbgValue.GetTypeClass(process, targetType).Module);
            }

            string fullMethodName = String.Empty;
            var methodArgumentTypes = new List<Type>();
            var paramsList = arguments.ToList();
            // The instance's type leads the argument types, so overload matching lines up with the
            // declaring type that ResolvePossibleOverload puts in front for instance methods.
            if (instance != null)
                paramsList.Insert(0, instance);

            foreach (MDbgValue argument in paramsList)
                methodArgumentTypes.Add(ExpressionEvaluatorUtilities.GetCorValueType(process, argument.CorValue));

            var method = this.FindMethod(classModule, targetType, methodArgumentTypes.ToArray(), methodName, propertyAccessDirection, out var checkMethodName, out var declaringType);
            if (method != null)
            {
                CorEval eval = Process.Threads.Active.CorThread.CreateEval();
                MDbgModule m = Process.Modules.Lookup(MDbgValue.GetTypeClass(process, declaringType).Module);
                MDbgFunction function = m.GetFunction(method.MetadataToken);
                // The generic arguments of the target type are passed so that methods on
                // constructed generic types get the right instantiation. The result is named after
                // the method, with its argument list for ordinary methods.
                CorValue[] desiredArguments = ProcessMethodInfo(arguments, ref methodName, method.IsStatic, IsProperty(method), instance?.DereferencedCorValue);
                this.MakeEvalFunctionCall(eval, function.CorFunction, desiredArguments, targetType.TypeParameters.Cast<CorType>().ToArray());
                return new MDbgValue(process, methodName, eval.Result);
            }

            return null;
        }

        /// <summary>
        /// Resolves one member of a known value. A type value asks the injection service for a
        /// static member. A complex object matches its fields by name, public or not, honouring
        /// CaseSensitive. An array supports only "Length". Anything left over becomes a
        /// parameterless getter or method call. A null instance gives null.
        /// </summary>
        protected MDbgValue EvaluateMemberAccess(MDbgValue instance, string identifier)
        {
            if (instance == null)
                return null;

            if (instance is TypeValue)
            {
                // Try static member
                CorValue targetSymVal = this.EvaluationInjectionService.TryEvaluateTypeMember(
                    ((TypeValue)instance).Type,
                    GetString(identifier));

                if (targetSymVal == null)
                    return null;

                return new MDbgValue(this.Process, targetSymVal);
            }

            if (instance.IsComplexType)
            {
                MDbgValue[] fields = instance.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, true);
                // The pending unescape function is applied to the identifier here but not cleared.
                // It is cleared only when the next frame-context lookup consumes it.
                if (unescapeNextExpressionFunc != null)
                    identifier = unescapeNextExpressionFunc(identifier);
                foreach (MDbgValue value in fields)
                {
                    if (String.Compare(value.Name, identifier, !this.CaseSensitive) == 0)
                    {
                        return value;
                    }
                }
            }
            if (instance.IsArrayType)
            {
                return EvaluateArrayPropertyAccess(instance, identifier);
            }

            return EvaluateInvocation(instance, null, identifier, new MDbgValue[0]);
        }

        /// <summary>
        /// Returns true only when a setter or a matching method was found and called. The value is
        /// passed as the single argument in the Set direction.
        /// </summary>
        protected bool SetMemberValue(MDbgValue instance, string identifier, MDbgValue value)
        {
            return EvaluateInvocation(instance, null, identifier,
                new[] { value }, PropertyAccessDirection.Set) != null;
        }

        /// <summary>
        /// Calls System.Object.ToString through an eval with the dereferenced value as the
        /// receiver, then reads the returned string out of the debuggee. Returns null only when
        /// Object or its module cannot be resolved.
        /// </summary>
        protected virtual object InvokeToString(MDbgValue mv)
        {
            CorType ct = process.ResolveType("System.Object");
            if (ct == null)
                return null;

            MDbgModule classModule = process.Modules.Lookup(ct.Class.Module);
            if (classModule == null)
                return null;

            MDbgFunction m = process.ResolveFunctionName(classModule, "System.Object", "ToString");
            CorEval eval = process.Threads.Active.CorThread.CreateEval();
            this.MakeEvalFunctionCall(eval, m.CorFunction, new CorValue[] { mv.DereferencedCorValue }, null, null);
            return eval.Result.CastToReferenceValue().Dereference().CastToStringValue().String;
        }

        protected abstract string MakeArrayElementAccessExpression(string arrayExpression, int[] indices);

        /// <summary>
        /// Prepares an expression for the subclass parser. Every '$' becomes "__0", so "$exception"
        /// turns into "__0exception". A quoted literal that contains a newline, carriage return or
        /// backslash is then prefixed with '@' so the parser reads it verbatim.
        /// </summary>
        protected string PrepareExceptionEvaluationExpressionForParsing(string input)
        {
            // Escape the DollarSign in $exception
            string result = input.Replace("$", "__0");
            if (RequireVerbatimString(result))
                result = $"@{result}";
            return result;

            bool RequireVerbatimString(string s)
            {
                return s.StartsWith("\"") && s.EndsWith("\"") && (s.Contains("\n") || s.Contains("\r") || s.Contains("\\"));
            }
        }

        protected MDbgValue GetValueFromExpression(string expression)
        {
            // Both the raw token and its escaped form are accepted, so the exception is found
            // whether or not the text went through the parsing preparation first.
            if (expression == "$exception" || expression == this.PrepareExceptionEvaluationExpressionForParsing("$exception"))
            {
                MDbgValue exception = process.Threads.Active.CurrentException;
                // An exception whose type name contains "TargetInvocationException" is replaced by
                // the value of its "_innerException" field, so the user sees the exception raised
                // inside the invoked code.
                if (exception.TypeName.Contains("TargetInvocationException"))
                    exception = exception.GetField("_innerException");
                return exception;
            }

            return EvaluateExpressionInCurrentFrameContext(expression);
        }

        protected virtual string MakeMemberAccessExpression(string left, string right)
        {
            return left + "." + right;
        }

        /// <summary>
        /// Marks a value that stands for a type rather than an instance. The base value has no
        /// CorValue; the debuggee object describing the type is kept in Type. Code that receives
        /// one routes member access and calls to static lookups through the injection service, and
        /// display reports it as an error.
        /// </summary>
        protected class TypeValue : MDbgValue
        {
            public TypeValue(CorValue type, MDbgProcess process) : base(process, null) => Type = type;

            public CorValue Type { get; }
        }

        protected enum PropertyAccessDirection
        {
            Get,
            Set
        }
        #endregion

        /// <summary>
        /// Resolves text as a type in the debuggee. An alias keyword is first replaced by its type
        /// name. The namespaces or type prefixes visible at the frame's source line are joined with
        /// ';', such as "System;System.IO", so short names resolve as they would in source. Returns
        /// null when the injection service finds no such type.
        /// </summary>
        protected MDbgValue TryEvaluateType(string expression)
        {
            string alias = this.TryGetTypeNameFromAliasKeyword(expression);
            if (alias != null)
                expression = alias;

            var importableTypePrefixes = new List<string>();
            var currentFrame = this.getCurrentManagedFrameFunc();
            var currentFrameSourcePosition = currentFrame?.SourcePosition;
            if (currentFrameSourcePosition != null)
            {
                // Add the directly available type prefixes:
                importableTypePrefixes.AddRange(
                    this.ScopeResolutionService.GetDirectlyAvailableTypePrefixes(
                        currentFrameSourcePosition.Path,
                        new Point(0, currentFrameSourcePosition.Line)));
            }

            // Both the name and the prefix list go through GetString, so a repeated lookup reuses
            // the cached debuggee strings. With no source position the prefix list is empty.
            CorValue targetSymVal = this.EvaluationInjectionService.TryEvaluateType(
                GetString(expression),
                GetString(string.Join(";", importableTypePrefixes)));

            if (targetSymVal == null)
                return null;
            return new TypeValue(targetSymVal, process);
        }

        /// <summary>
        /// Resolves the type that encloses the frame's current source line, as reported by the
        /// scope service. It gives null when there is no source position, no enclosing type, or no
        /// matching debuggee type.
        /// </summary>
        protected TypeValue TryEvaluateCurrentType()
        {
            var currentFrame = this.getCurrentManagedFrameFunc();
            var currentFrameSourcePosition = currentFrame?.SourcePosition;
            if (currentFrameSourcePosition == null)
                return null;

            var enclosingTypeName = this.ScopeResolutionService.GetEnclosingTypeName(
                currentFrameSourcePosition.Path,
                new Point(0, currentFrameSourcePosition.Line));
            if (enclosingTypeName == null)
                return null;

            CorValue targetSymVal = this.EvaluationInjectionService.TryEvaluateType(
                GetString(enclosingTypeName),
                GetString(String.Empty));

            if (targetSymVal == null)
                return null;

            return new TypeValue(targetSymVal, process);
        }

        /// <summary>
        /// Returns a debuggee string for the text, creating it with an eval only on the first
        /// request. Creating one resumes the process until the eval completes. Later requests for
        /// the same text return the cached value.
        /// </summary>
        protected CorValue GetString(string value)
        {
            if (!this.strings.TryGetValue(value, out var cv))
            {
                var eval = this.process.Threads.Active.CorThread.CreateEval();
                eval.NewString(value);
                this.process.Go().WaitOne();
                cv = eval.Result;
                this.strings[value] = cv;
            }
            return cv;
        }

        /// <summary>
        /// Called once, on first access to the EvaluationInjectionService property.
        /// </summary>
        protected abstract EvaluationInjectionService CreateEvaluationInjectionService();
    }
}
