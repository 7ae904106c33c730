/*
 * Maps a captured variable name to a member path through a compiler-generated display-class local,
 * so that the expression evaluator can read the variable. Local names containing "$", "<" and ">"
 * are rewritten into placeholder text that can appear in an expression, and
 * UnescapeSpecialCharacters restores the real name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    class CapturedVariablesEvaluator
    {
        /// <summary>
        /// Each pair is a character and the placeholder that replaces it; both directions apply the
        /// pairs in this order.
        /// </summary>
        private static readonly Tuple<string, string>[] SpecialCharactersEscapePairs = 
        {
            Tuple.Create("$", "_dollar_"),
            Tuple.Create("<", "_openingbracket_"),
            Tuple.Create(">", "_closingbracket_")
        };

        /// <summary>
        /// Captured variables in iterator methods, async methods, anonymous function bodies such as lambda expressions and anonymous methods are transformed into fields of special classes by C# compiler.
        /// This method will try to find the backing field for declared captured variable accessible from current scope
        /// </summary>
        public static string TryFindCapturedVariableBackingField(string variableName, MDbgValue[] locals)
        {
            var displayClassInstance = TryFindDisplayClassInstance(variableName, locals);
            if (displayClassInstance != null)
            {
                // For a local named CS$<>8__locals1 holding the field count, the result is
                // CS_dollar__openingbracket__closingbracket_8__locals1.count.
                return EscapeSpecialCharacters(displayClassInstance.Name) + "." + variableName;
            }
            // Null means that no display-class local in scope has an instance field of that name.
            return null;
        }

        public static string UnescapeSpecialCharacters(string input)
        {
            var result = input;
            foreach (var pair in SpecialCharactersEscapePairs)
            {
                result = result.Replace(pair.Item2, pair.Item1);
            }
            return result;
        }

        public static string EscapeSpecialCharacters(string input)
        {
            var result = input;
            foreach (var pair in SpecialCharactersEscapePairs)
            {
                result = result.Replace(pair.Item1, pair.Item2);
            }
            return result;
        }

        /// <summary>
        /// Locals are tried in order, and the first display class with a matching field wins.
        /// </summary>
        private static MDbgValue TryFindDisplayClassInstance(string variableName, MDbgValue[] locals) => 
            GetAllDisplayClassInstances(locals)
                .FirstOrDefault(x => CheckDisplayClassHasRequiredField(variableName, x));

        /// <summary>
        /// Static fields are fetched as well but filtered out, so only instance fields can match.
        /// </summary>
        private static bool CheckDisplayClassHasRequiredField(string variableName, MDbgValue instance) => 
            instance.GetFieldTypes(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, false)
            .Any(x => !x.IsStatic && x.Name == variableName);

        /// <summary>
        /// Display-class locals are recognized by name alone: they start with CS$&lt; and contain
        /// 8__.
        /// </summary>
        private static IEnumerable<MDbgValue> GetAllDisplayClassInstances(MDbgValue[] locals) =>
            locals.Where(x => x.Name.StartsWith("CS$<") && x.Name.Contains("8__"));
    }
}
