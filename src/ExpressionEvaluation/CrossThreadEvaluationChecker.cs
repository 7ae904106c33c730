/*
 * Stops function evaluations in the debuggee from touching WinForms controls on the wrong thread.
 * CheckCrossThreadAccess throws when the first argument's class derives from
 * System.Windows.Forms.Control and its InvokeRequired, evaluated in the debuggee, is true. On
 * first use it resolves the WinForms module, Control's metadata type and the get_InvokeRequired
 * function, and stores them in a cache. The cache also records, for each argument class, whether
 * it derives from Control. Inheritance is walked through metadata tokens, and base-type references
 * are followed into other modules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.CorMetadata;
using Microsoft.Samples.Debugging.CorMetadata.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
	internal class CrossThreadEvaluationChecker
	{
		/// <summary>
		/// Built lazily on the first check and kept for the life of this checker; if it was built
		/// with no WinForms module, every later check returns false.
		/// </summary>
		private InvokeRequiredCheckCache invokeRequiredCheckCache;

		private MDbgProcess process;

		public CrossThreadEvaluationChecker(MDbgProcess process)
		{
			this.process = process;
		}

		public void CheckCrossThreadAccess(CorEval eval, CorFunction function, CorValue[] arguments, System.Threading.CancellationToken cancellationToken)
		{
			// The check may itself run get_InvokeRequired through the same eval object before the
			// caller's own call.
			if (this.IsWinFormsControlInvokeRequired(eval, cancellationToken, function, arguments))
			{
				throw new System.Exception("Cannot access UI object from non-UI thread.");
			}
		}

		/// <summary>
		/// Returns the base type's token for derivedTypeDefToken and, through derivedImporter, the
		/// importer that token belongs to; 0 ends the walk.
		/// </summary>
		private int GetBaseTypeDefToken(IMetadataImport importer, int derivedTypeDefToken, out IMetadataImport derivedImporter)
		{
			derivedImporter = null;

			// get inheritance information about the current definition
			int dummy;
			int baseClassToken;
			TypeAttributes dummy2;
			// Only the base class token is needed, so the name buffer is passed as null with
			// length 0.
			importer.GetTypeDefProps(
				derivedTypeDefToken, null, 0,
				out dummy, out dummy2,
				out baseClassToken);

			MetadataToken baseToken = new MetadataToken(baseClassToken);
			if (baseToken.IsOfType(MetadataTokenType.mdtTypeDef))
			{
				// the base class is another type definition,
				// we can resolve right away.
				derivedImporter = importer;
				return baseToken.Value;
			}
			else if (baseToken.IsOfType(MetadataTokenType.mdtTypeRef))
			{
				if (baseToken.Index == 0)
				{
					//
					// if we reached the end of the inheritance chain, return 0
					//
					return 0;
				}
				//
				// the base class is defined in a different module.
				// resovle the reference to actual tokens. This may cause
				// additional assembly load in the remote process.
				//
				int resolutionScope;
				int cBuffer;
				// The first call gets only the name length in cBuffer; the second fills a builder
				// of that capacity.
				importer.GetTypeRefProps((int)baseToken, out resolutionScope, null, 0, out cBuffer);

				var sb = new System.Text.StringBuilder();
				sb.Capacity = cBuffer;
				importer.GetTypeRefProps((int)baseToken, out resolutionScope, sb, sb.Capacity, out cBuffer);
				// The base type is resolved by its full name in the process, so the returned token
				// belongs to the resolved class's module, and the importer is switched to that
				// module's.
				CorClass baseClass = MDbgValue.GetTypeClass(process, process.ResolveType(sb.ToString()));
				derivedImporter = (IMetadataImport)process.Modules.Lookup(baseClass.Module).Importer.RawCOMObject;
				return baseClass.Token;
			}
			else
			{
				return 0;
			}
		}

		private InvokeRequiredCheckCache InitializeInvokeRequiredCheckCache()
		{
			// The module is matched by the file name of the System.Windows.Forms assembly loaded
			// in the debugger itself; if the debuggee has no such module, an empty cache is
			// returned.
			var winFormsModule = process.Modules.Lookup(Path.GetFileName(typeof(System.Windows.Forms.Control).Assembly.Location));
			if (winFormsModule == null)
			{
				return new InvokeRequiredCheckCache();
			}
			// Load the type and get the InvokeRequired property info
			var controlClass = process.ResolveClass("System.Windows.Forms.Control");
			System.Type controlMetadataType = winFormsModule.Importer.GetType(controlClass.Token);
			var function = process.ResolveFunctionName(winFormsModule, "System.Windows.Forms.Control", "get_InvokeRequired");
			return new InvokeRequiredCheckCache { WinFormsModule = winFormsModule, ControlMetadataType = controlMetadataType, InvokeRequiredFunction = function.CorFunction };
		}

		/// <summary>
		/// Walks derivedType's base chain one step at a time, switching importers as the chain
		/// crosses modules, and compares each token with baseType's token.
		/// </summary>
		private bool IsSubclassOf(System.Type /* System.Windows.Forms.Control */ baseType, System.Type derivedType)
		{
			int baseTypeToken = baseType.MetadataToken;

			IMetadataImport importer = ((MetadataType)derivedType).Importer;
			int currentTypeToken = derivedType.MetadataToken;

			while (currentTypeToken != 0)
			{
				currentTypeToken = this.GetBaseTypeDefToken(importer, currentTypeToken, out importer);
				if (currentTypeToken == baseTypeToken)
				{
					return true;
				}
			}
			return false;
		}

		private bool IsWinFormsControlInvokeRequired(CorEval eval, System.Threading.CancellationToken cancellationToken, CorFunction function, CorValue[] arguments)
		{
			if (this.invokeRequiredCheckCache == null)
			{
				this.invokeRequiredCheckCache = InitializeInvokeRequiredCheckCache();
			}
			if (this.invokeRequiredCheckCache.WinFormsModule == null)
			{
				return false;
			}
			// With no first argument there is no object whose InvokeRequired could be read.
			if (arguments == null || arguments.Length == 0)
			{
				return false;
			}

			// Get the class of the argument
			CorValue firstArgument = arguments[0];
			CorClass exactClass = MDbgValue.GetTypeClass(process, firstArgument.ExactType);
			bool exactClassDerivesFromSystemWindowsFormsControl;
			// Only the outcome is cached per exact class; the static-method test below runs only
			// on a cache miss.
			if (!this.invokeRequiredCheckCache.ControlTypesCache.TryGetValue(exactClass, out exactClassDerivesFromSystemWindowsFormsControl))
			{
				// If the function getting called is static, then we shouldn't try to evaluate InvokeRequired
				var functionModule = process.Modules.Lookup(function.Class.Module);
				MethodInfo methodInfo = functionModule.GetFunction(function).MethodInfo;
				if (methodInfo.IsStatic)
				{
					// The class is left uncached here, so the next call with it repeats the
					// lookup.
					return false;
				}

				// See if it derives from System.Windows.Forms.Control
				var exactClassModule = process.Modules.Lookup(exactClass.Module);
				var exactClassMetadataType = exactClassModule.Importer.GetType(exactClass.Token);
				exactClassDerivesFromSystemWindowsFormsControl = this.IsSubclassOf(invokeRequiredCheckCache.ControlMetadataType, exactClassMetadataType);
				this.invokeRequiredCheckCache.ControlTypesCache.Add(exactClass, exactClassDerivesFromSystemWindowsFormsControl);
			}
			if (!exactClassDerivesFromSystemWindowsFormsControl)
			{
				return false;
			}

			// Check the value of InvokeRequired
			ExpressionEvaluatorUtilities.MakeEvalFunctionCall(process, eval, this.invokeRequiredCheckCache.InvokeRequiredFunction, new CorValue[] { arguments[0] }, cancellationToken);
			CorValue evalResult = eval.Result;
			if (evalResult.Type == CorElementType.ELEMENT_TYPE_CLASS)
			{
				// a class instance result can't be read as a boolean value
				return false;
			}
			// Any result that is not a class is read as a primitive and unboxed as bool.
			CorGenericValue value = evalResult.CastToGenericValue();
			// dereferencing the value cast to CorGenericValue as boxed object
			return (bool)value.GetValue();
		}

		/// <summary>
		/// Holds what is resolved once per checker: the WinForms module (null when not loaded),
		/// Control's metadata type, the getter function, and the map from argument class to Control
		/// ancestry.
		/// </summary>
		internal class InvokeRequiredCheckCache
		{
			public InvokeRequiredCheckCache()
			{
				this.ControlTypesCache = new Dictionary<CorClass, bool>();
			}

			public System.Type ControlMetadataType { get; set; }

			public Dictionary<CorClass, bool> ControlTypesCache { get; private set; }

			public CorFunction InvokeRequiredFunction { get; set; }

			public MDbgModule WinFormsModule { get; set; }
		}
	}
}
