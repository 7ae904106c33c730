#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Veldevik.Common;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;
using COR_DEBUG_STEP_RANGE = System.UInt32;
using mdMethodDef = System.Int32;
using mdToken = System.Int32;

using mdTypeDef = System.Int32;
using System.Diagnostics.CodeAnalysis;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// IEvaluationProviderSite defines services used by language-specific
    /// evaluation logic.
    /// </summary>
    internal interface IEvaluationProviderSite
    {
        /// <summary>
        /// Reports whether the value has members of given attributes.
        /// </summary>
        /// <param name="value">The value to test.</param>
        /// <param name="allowedAttributes">The attributes to test.</param>
        /// <returns>Returns true if value has any of the given members; otherwise returns false.</returns>
        bool HasMembers(DebuggerValue value, EvaluatedMemberAttributes allowedAttributes);

        /// <summary>
        /// Gets the members of the MDbgValue that passes given conditions.
        /// </summary>
        /// <param name="value">A value to get members from.</param>
        /// <param name="allowedAttributes">Member attibutes.</param>
        /// <param name="fieldPredicate">A function to test each field for a condition.</param>
        /// <param name="methodPredicate">A function to test each method for a condition.</param>
        /// <returns>A collection of MDbgValues that represents members of the specified value.</returns>
        IEnumerable<EvaluationResult> EvaluateMembersOrArrayElements(
            string expression,
            DebuggerValue value,
            EvaluatedMemberAttributes allowedAttributes,
            Func<FieldInfo, bool>? fieldPredicate = null,
            Func<MethodInfo, bool>? methodPredicate = null);

        /// <summary>
        /// Evaluates the expression against the current MdbgProcessthread.
        /// </summary>
        /// <param name="expression">The expression to evaluate.</param>
        /// <returns>The MdbgValue of the evaluated expression.</returns>
        Result<DebuggerValue> EvaluateExpression(string expression);

        /// <summary>
        /// Gets evaluation result of the result of the MDbgValue evaluation.
        /// </summary>
        /// <param name="expression">The expression that produced the result.</param>
        /// <param name="mv">The evaluation result.</param>
        /// <returns>An instance of EvaluationResult that contains information about the expression evaluation.</returns>
        EvaluationResult GetExpressionEvaluationResult(string expression, Result<DebuggerValue> mv);

        /// <summary>
        /// Gets the type of the given value.
        /// </summary>
        /// <param name="value">The value from which to get the type.</param>
        /// <returns>The type of the value.</returns>
        Type GetValueType(DebuggerValue value);

        /// <summary>
        /// Ensures that the named assembly is loaded into the process that is being
        /// debugged.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly to ensure is loaded.</param>
        void EnsureAssemblyLoadedToProcess(AssemblyName assemblyName);

        /// <summary>
        /// Gets the expression, in the script's language, that creates an object of a class.
        /// </summary>
        string GetObjectCreationExpression(string className, string parameterList);
    }

    /// <summary>
    /// Builds expression text, in the script's language, that reaches a member or an array element.
    /// A child result can then carry an expression that is evaluated again on its own.
    /// </summary>
    internal interface IMemberAccessExpressionBuilder
    {
        /// <summary>
        /// Builds the text that indexes arrayExpression with all of indices at once, one entry per
        /// dimension. In the C# form, "a" with {1, 2} gives "a[1,2]".
        /// </summary>
        string MakeArrayElementAccessExpression(string arrayExpression, int[] indices);

        /// <summary>
        /// Builds the text that reads member right of the value written as left. In C# that is
        /// "left.right".
        /// </summary>
        string MakeMemberAccessExpression(string left, string right);
    }
}
