/*
 * Decides, before a function eval runs in the debuggee, whether its first argument is a WinForms
 * control whose InvokeRequired is true, and throws if so. On the first check it builds a cache
 * holding the debuggee's WinForms module, the metadata type of Control and the get_InvokeRequired
 * function. For each argument class it walks the metadata base-type chain to see whether Control
 * is an ancestor, crossing modules through type references, and keeps that answer per class. Only
 * for controls does it run a second eval that calls InvokeRequired on the argument and reads back
 * the boolean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.MdbgEngine;
using Microsoft.Samples.Debugging.CorMetadata;
using Microsoft.Samples.Debugging.CorMetadata.NativeApi;
using System.Text;
using System.IO;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    class CrossThreadEvaluationChecker
    {
        /// <summary>
        /// The debuggee process, used to look up modules, resolve types and functions, and run
        /// nested evals.
        /// </summary>
        private MDbgProcess process;
        /// <summary>
        /// Null until the first check; built once and then reused by every later call.
        /// </summary>
        private InvokeRequiredCheckCache invokeRequiredCheckCache;

        public CrossThreadEvaluationChecker(MDbgProcess process)
        {
            this.process = process;
        }

        /// <summary>
        /// Throws when the first argument looks like a control that needs Invoke and otherwise has
        /// no effect, so callers run it just before making their own eval.
        /// </summary>
        public void CheckCrossThreadAccess(CorEval eval, CorFunction function, CorValue[] arguments, CancellationToken cancellationToken)
        {
            if (IsWinFormsControlInvokeRequired(eval, cancellationToken: cancellationToken, function: function, arguments: arguments))
            {
				throw new System.Exception("Cannot access UI object from non-UI thread.");
            }
        }

        /// <summary>
        /// Holds per-process lookups so that type resolution and ancestry walks are not repeated;
        /// with a null WinFormsModule, every check answers false.
        /// </summary>
        internal class InvokeRequiredCheckCache
        {
            /// <summary>
            /// Maps an argument's class to whether Control is among its ancestors, filled one class
            /// at a time.
            /// </summary>
            public Dictionary<CorClass, bool> ControlTypesCache { get; private set; }
            public MDbgModule WinFormsModule { get; set; }
            public Type ControlMetadataType { get; set; }
            public CorFunction InvokeRequiredFunction { get; set; }

            public InvokeRequiredCheckCache()
            {
                ControlTypesCache = new Dictionary<CorClass, bool>();
            }
        }

        /// <summary>
        /// Reads the base type of a TypeDef and returns it as a TypeDef token, together with the
        /// importer of the module that defines it, so the caller can keep walking. A return of 0
        /// ends the walk; derivedImporter then stays null but is not used again.
        /// </summary>
        private int GetBaseTypeDefToken(IMetadataImport importer, int derivedTypeDefToken, out IMetadataImport derivedImporter)
        {
            derivedImporter = null;
            int actualBufferSize;
            TypeAttributes typeAttributes;
            int baseTypeToken;
            importer.GetTypeDefProps(derivedTypeDefToken, null, 0, out actualBufferSize, out typeAttributes, out baseTypeToken);
            MetadataToken tok = new MetadataToken(baseTypeToken);

            // A base TypeDef token lives in the same module, so the importer is unchanged.
            if (tok.IsOfType(MetadataTokenType.TypeDef))
            {
                derivedImporter = importer;
                return tok.Value;
            }
            else if (tok.IsOfType(MetadataTokenType.TypeRef))
            {
                // A TypeRef with index 0 is a nil reference, meaning there is no base type.
                if (tok.Index == 0)
                {
                    return 0x00000000;
                }

                int resScopeToken;
                // The first call only reports the name length; the second fills a builder sized to
                // it.
                importer.GetTypeRefProps(tok, out resScopeToken, null, 0, out actualBufferSize);
                StringBuilder strbuilder = new StringBuilder();
                strbuilder.Capacity = actualBufferSize;
                importer.GetTypeRefProps(tok, out resScopeToken, strbuilder, strbuilder.Capacity, out actualBufferSize);

                // The referenced type is resolved by name in the process, and its class gives both
                // the defining module's importer and the TypeDef token that is valid there.
                var td = process.ResolveType(strbuilder.ToString());
                CorClass cc = ExpressionEvaluatorUtilities.GetTypeClass(process, td);
                derivedImporter = (IMetadataImport)process.Modules.Lookup(cc.Module).Importer.RawCOMObject;
                return cc.Token;
            }

            // Any other token kind also yields 0, which stops the walk in IsSubclassOf.
            return 0;
        }

        private InvokeRequiredCheckCache InitializeInvokeRequiredCheckCache()
        {
            // The module is found by the file name of the WinForms assembly loaded here, e.g.
            // System.Windows.Forms.dll.
            var winFormsModule = this.process.Modules.Lookup(Path.GetFileName(typeof(Control).Assembly.Location));
            if (winFormsModule == null)
            {
                // An empty cache marks WinForms as not loaded, which makes each later check return
                // false.
                return new InvokeRequiredCheckCache();
            }

            var controlTypeClass = process.ResolveClass("System.Windows.Forms.Control");
            // Control is read through the WinForms importer so that its MetadataToken can be
            // compared with the tokens met during the walk.
            var winFormsControlType = winFormsModule.Importer.GetType(controlTypeClass.Token);
            var invokeRequiredFunction = this.process.ResolveFunctionName(winFormsModule, "System.Windows.Forms.Control", "get_InvokeRequired");

            return new InvokeRequiredCheckCache()
            {
                WinFormsModule = winFormsModule,
                ControlMetadataType = winFormsControlType,
                InvokeRequiredFunction = invokeRequiredFunction.CorFunction
            };
        }

        /// <summary>
        /// Walks derivedType's ancestors, switching importer whenever a base lives in another
        /// module, and returns true when a base token equals baseType's token. For a user class
        /// deriving from Button, the TypeRef to Button resolves into the WinForms module, and then
        /// Button to ButtonBase to Control reaches Control's token. Only ancestors are compared,
        /// never the type itself.
        /// </summary>
        private bool IsSubclassOf(Type baseType, System.Type derivedType)
        {
            int baseTokenType = baseType.MetadataToken;
            MetadataType derivedMetadataType = (MetadataType)derivedType;
            IMetadataImport derivedImporter = derivedMetadataType.Importer;
            int derivedToken = derivedType.MetadataToken;

            while (derivedToken != 0x00000000)
            {
                derivedToken = GetBaseTypeDefToken(derivedImporter, derivedToken, out derivedImporter);
                if (derivedToken == baseTokenType)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true if the first argument is a WinForms control that requires invoke; it's just an indication, not an exact check
        /// </summary>
        private bool IsWinFormsControlInvokeRequired(CorEval eval, CancellationToken cancellationToken, CorFunction function, CorValue[] arguments)
        {
            if (this.invokeRequiredCheckCache == null)
            {
                this.invokeRequiredCheckCache = InitializeInvokeRequiredCheckCache();
            }

            if (invokeRequiredCheckCache.WinFormsModule == null)
            {
                return false;
            }

            if (arguments == null || arguments.Length == 0)
            {
                return false;
            }

            // Only the first argument is inspected, as the would-be control instance.
            var corValue = arguments[0];
            CorClass typeClass = ExpressionEvaluatorUtilities.GetTypeClass(this.process, corValue.ExactType);
            bool isSubclassOfControl;

            // Step 2: Check if we already have calculated if class is a descendant of control
            if (!invokeRequiredCheckCache.ControlTypesCache.TryGetValue(typeClass, out isSubclassOfControl))
            {
                // Step 3: Skip static functions
                var functionModule = this.process.Modules.Lookup(function.Class.Module);
                var mdbgFunction = functionModule.GetFunction(function);
                var method = mdbgFunction.MethodInfo;
                if (method.IsStatic)
                {
                    return false;
                }

                // Step 4: Check if variable passed is a descendant of control and cache it as true if it is, or false if not
                var typeClassModule = this.process.Modules.Lookup(typeClass.Module);
                System.Type argType = typeClassModule.Importer.GetType(typeClass.Token);
                isSubclassOfControl = IsSubclassOf(invokeRequiredCheckCache.ControlMetadataType, argType);
                // Both outcomes are cached, so each class is walked once.
                invokeRequiredCheckCache.ControlTypesCache.Add(typeClass, isSubclassOfControl);
            }

            if (!isSubclassOfControl)
            {
                return false;
            }

            // Step 5: All checks passed, call actual InvokeRequired
            ExpressionEvaluatorUtilities.MakeEvalFunctionCall(this.process, eval, invokeRequiredCheckCache.InvokeRequiredFunction, new[] { arguments[0] }, cancellationToken, null, null);
            var result = eval.Result;
            // A class-typed result is taken to mean no boolean came back, and the check answers
            // false.
            if (result.Type == Microsoft.Samples.Debugging.CorDebug.NativeApi.CorElementType.ELEMENT_TYPE_CLASS)
            {
                return false;
            }
            // Otherwise the result is unboxed to the InvokeRequired boolean.
            return (bool)result.CastToGenericValue().GetValue();
        }
    }
}
