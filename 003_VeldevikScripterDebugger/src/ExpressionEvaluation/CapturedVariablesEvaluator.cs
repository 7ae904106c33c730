/*
 * Turns a local variable name into an expression path that reaches the variable when a lambda has
 * captured it. It scans the frame's locals for compiler display-class instances and takes the
 * first one whose instance fields include that name. It then joins the escaped local name and the
 * variable name with a dot. Escaping swaps "$", "<" and ">" for word tokens, and
 * UnescapeSpecialCharacters applies the same pairs in reverse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    internal class CapturedVariablesEvaluator
    {
        public static string TryFindCapturedVariableBackingField(string variableName, MDbgValue[] locals)
        {
            MDbgValue displayClass = TryFindDisplayClassInstance(variableName, locals);
            // Returns null when no display class holds the name. Example: a local
            // "CS$<>8__locals1" with field "x" gives
            // "CS_dollar__openingbracket__closingbracket_8__locals1.x".
            return displayClass == null ? null : EscapeSpecialCharacters(displayClass.Name) + "." + variableName;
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

        private static MDbgValue TryFindDisplayClassInstance(string variableName, MDbgValue[] locals)
        {
            // When several display classes hold a field with that name, the first local in array
            // order wins.
            return GetAllDisplayClassInstances(locals).FirstOrDefault(x => CheckDisplayClassHasRequiredField(variableName, x));
        }

        private static bool CheckDisplayClassHasRequiredField(string variableName, MDbgValue instance)
        {
            // Both static and instance fields are fetched, but only an instance field counts as a
            // match.
            return instance.GetFieldTypes(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Any(x => !x.IsStatic && x.Name == variableName);
        }

        private static IEnumerable<MDbgValue> GetAllDisplayClassInstances(MDbgValue[] locals)
        {
            // "CS$<" and "8__" are substrings that are defined using the standard C# pattern for display classes.
            return locals.Where(x => x.Name.StartsWith("CS$<") && x.Name.Contains("8__"));
        }

        /// <summary>
        /// Each pair is (raw character, token): escaping replaces Item1 with Item2, and unescaping
        /// replaces Item2 with Item1.
        /// </summary>
        private static readonly Tuple<string, string>[] SpecialCharactersEscapePairs = new []
        {
            Tuple.Create("$", "_dollar_"),
            Tuple.Create("<", "_openingbracket_"),
            Tuple.Create(">", "_closingbracket_")
        };
    }
}
