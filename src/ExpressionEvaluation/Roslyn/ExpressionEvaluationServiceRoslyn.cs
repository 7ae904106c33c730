/*
 * Evaluates C#-style operators and literals against values in a process being debugged through the
 * MDbg and CorDebug APIs. Each operator helper first reads its operands into ordinary .NET objects
 * with EvaluateValue, then picks a branch by the operands' CorElementType (bool, integer, other
 * numeric, string) and computes the result inside the debugger. Plain operators write that result
 * into a fresh value slot made by a CorEval on the active thread and wrap it in a new MDbgValue
 * named after the expression text. Assignment forms store it through the left operand's Value and
 * return that same operand. Strings need a round trip into the debuggee, so CreateStringValue
 * resumes the process and waits before reading the new value.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;
using Microsoft.Samples.Debugging.MdbgEngine;
using System;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.Roslyn
{
    /// <summary>
    /// Abstract, so it only supplies protected helpers; literal helpers take Roslyn SyntaxTokens
    /// and operator helpers take already evaluated MDbgValue operands. Every helper that builds a
    /// value calls Process.Threads.Active, so there has to be an active thread whenever one is
    /// called.
    /// </summary>
    internal abstract class ExpressionEvaluationServiceRoslyn : ExpressionEvaluationService
    {
        /// <summary>
        /// Holds no state of its own; the process, frame accessor, logger and scope resolver all go
        /// to the base class, and Process used throughout is read from there.
        /// </summary>
        public ExpressionEvaluationServiceRoslyn(MDbgProcess process,
            Func<MDbgFrame> getCurrentManagedFrameFunc, Action<string> logFunc, IScopeResolutionService scopeResolutionService)
            : base(process, getCurrentManagedFrameFunc, logFunc, scopeResolutionService)
        {
        }

        /// <summary>
        /// Makes a new System.String inside the debuggee and returns its CorValue; used for string
        /// literals, concatenation and string assignment.
        /// </summary>
        protected CorValue CreateStringValue(string value)
        {
            // The eval is bound to the active thread, so the string is created on that thread's
            // behalf.
            CorEval evalFuncCreateString = Process.Threads.Active.CorThread.CreateEval();
            // NewString only queues the allocation; nothing exists in the debuggee until the
            // process runs again.
            evalFuncCreateString.NewString(value);
            // Go resumes the debuggee so the queued eval can run, and WaitOne blocks until the
            // process stops again; reading Result before this point would not see the finished
            // string.
            Process.Go().WaitOne();
            // Result is the reference to the newly allocated string, valid once the wait above has
            // returned.
            return evalFuncCreateString.Result;
        }

        /// <summary>
        /// Computes left + right into a new value; integers stay integral, any float mix goes to
        /// double, and two strings are concatenated through a debuggee string.
        /// </summary>
        protected MDbgValue EvaluateAdd(MDbgValue left, MDbgValue right)
        {
            // A null operand means an earlier evaluation step failed, so the failure propagates as
            // null rather than throwing here.
            if (left == null || right == null)
            {
                return null;
            }
            // Both operands become plain .NET objects: integers as int, floats as their boxed
            // value, strings as the text InvokeToString returns.
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            // The eval is created up front and shared by the integer and float branches; the
            // string branch makes its own through CreateStringValue.
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            // IsInteger is tested before IsNumeric, so the float branch is reached only when at
            // least one side is R4 or R8.
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // The result slot takes the left operand's element type, so for example an I2 on
                // the left yields an I2 slot.
                var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
                var resultGenericValue = resultValue.CastToGenericValue();
                // Both sides are unboxed as int before adding; for example 3 + 4 gives 7.
                resultGenericValue.SetValue((int)leftValue + (int)rightValue);
                return new MDbgValue(Process,
                    string.Format("{0}+{1}", left.Name, right.Name),
                    resultGenericValue);
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // Any mix of integer and float produces a double slot, for example 3 + 0.5 gives
                // 3.5 as R8.
                var resultValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_R8, null);
                var resultGenericValue = resultValue.CastToGenericValue();
                // GetNumericValue widens each side to double before the addition.
                resultGenericValue.SetValue(GetNumericValue(leftValue) + GetNumericValue(rightValue));
                return new MDbgValue(Process,
                    string.Format("{0}+{1}", left.Name, right.Name),
                    resultGenericValue);
            }
            else if (IsString(left.CorValue.ExactType.Type)
                && IsString(right.CorValue.ExactType.Type))
            {
                // Both operand texts are joined in the debugger, then copied into the debuggee as
                // a new string, for example "ab" + "cd" becomes "abcd".
                var resultValue = CreateStringValue((string)leftValue + (string)rightValue);
                return new MDbgValue(Process,
                    string.Format("{0}+{1}", left.Name, right.Name),
                    resultValue);
            }
            // Combinations such as string plus number or bool plus bool are not handled and give
            // null.
            return null;
        }

        /// <summary>
        /// Implements += by computing the sum and writing it back through the left operand's Value,
        /// then returns the left operand itself rather than a copy.
        /// </summary>
        protected MDbgValue EvaluateAddAssignment(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            // Values are read before anything is written, so the left operand's old value is the
            // one used in the sum.
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            // Same type ladder as EvaluateAdd: integer pair first, then any numeric pair, then two
            // strings.
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example x = 10 and x += 5 stores 15 as an int.
                left.Value = (int)leftValue + (int)rightValue;
                return left;
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // For example a double 1.5 with += 2 stores 3.5; the stored value is always a
                // double in this branch.
                left.Value = GetNumericValue(leftValue) + GetNumericValue(rightValue);
                return left;
            }
            else if (IsString(left.CorValue.ExactType.Type)
                && IsString(right.CorValue.ExactType.Type))
            {
                // The concatenated text becomes a new debuggee string, and its reference value is
                // what gets stored into the left operand.
                left.Value = CreateStringValue((string)leftValue + (string)rightValue).CastToReferenceValue();
                return left;
            }
            // Unsupported pairs leave the left operand untouched and return null.
            return null;
        }

        /// <summary>
        /// Implements &amp;= for bool pairs and integer pairs, writing the result back into the
        /// left operand.
        /// </summary>
        protected MDbgValue EvaluateAndAssignment(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            // Bool is checked first; the element types are distinct, so the order only matters for
            // readability.
            if (IsBool(left.CorValue.ExactType.Type)
                && IsBool(right.CorValue.ExactType.Type))
            {
                // For example true &= false stores false.
                left.Value = (bool)leftValue & (bool)rightValue;
                return left;
            }
            else if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example 6 &= 3 stores 2, since 110 & 011 is 010.
                left.Value = ((int)leftValue & (int)rightValue);
                return left;
            }
            return null;
        }

        /// <summary>
        /// Implements the as operator by exact type-name match: a matching value comes back as the
        /// same MDbgValue, with no conversion, and anything else becomes the null literal.
        /// </summary>
        protected MDbgValue EvaluateAs(MDbgValue left, Type type)
        {
            // EvaluateIsImpl compares full type names only, so a value whose type merely derives
            // from type does not match.
            if (!EvaluateIsImpl(left, type))
            {
                // A failed match yields MDbgValue.NullValue, not a C# null, so callers see a null
                // result rather than an evaluation failure.
                return EvaluateNullLiteral();
            }
            return left;
        }

        /// <summary>
        /// Implements simple = for integer, numeric, string and bool pairs by writing the right
        /// value into the left operand.
        /// </summary>
        protected MDbgValue EvaluateAssignment(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            // The left operand's value is read even though only its element type is used below.
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            // An integer pair stores the right side as int; for example x = 7 stores 7.
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // Only the right value matters here; the left side's old value is discarded.
                left.Value = (int)rightValue;
                return left;
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // A float or mixed numeric pair always stores a double, for example assigning int
                // 3 to a double stores 3.0.
                left.Value = GetNumericValue(rightValue);
                return left;
            }
            else if (IsString(left.CorValue.ExactType.Type)
                && IsString(right.CorValue.ExactType.Type))
            {
                // The right side's text is copied into a new debuggee string whose reference is
                // stored, so the left operand ends up pointing at a fresh string, not at the right
                // operand's object.
                left.Value = CreateStringValue((string)rightValue).CastToReferenceValue();
                return left;
            }
            else if (IsBool(left.CorValue.ExactType.Type)
                && IsBool(right.CorValue.ExactType.Type))
            {
                // For example flag = true stores true.
                left.Value = (bool)rightValue;
                return left;
            }
            // When no pair matches, the left operand is returned unchanged instead of null, so the
            // caller sees the old value rather than a failure.
            return left;
        }

        /// <summary>
        /// Computes left &amp; right as a new value for bool pairs (non-short-circuit and) and
        /// integer pairs (bitwise and).
        /// </summary>
        protected MDbgValue EvaluateBitwiseAnd(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            // The eval and the result slot are created before the type check, so an unsupported
            // pair still allocates a slot before returning null.
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            // The slot takes the left operand's element type, which matches the result in both
            // handled branches.
            var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();

            // For bools this is the non-short-circuit and; both sides are already evaluated
            // anyway.
            if (IsBool(left.CorValue.ExactType.Type)
                && IsBool(right.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue((bool)leftValue & (bool)rightValue);
            }
            else if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example 6 & 3 gives 2.
                resultGenericValue.SetValue((int)leftValue & (int)rightValue);
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}&{1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Applies ~ to one operand: bools are negated and integers are bit-complemented.
        /// </summary>
        protected MDbgValue EvaluateBitwiseNot(MDbgValue mv)
        {
            // There is no null guard for mv here, so a null operand would throw when EvaluateValue
            // reads mv.IsNull.
            var leftValue = EvaluateValue(mv);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            // The result slot copies the operand's element type, so the negation keeps the
            // original type.
            var resultValue = eval.CreateValue(mv.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            // A bool operand is logically negated rather than rejected, so ~true gives false.
            if (IsBool(mv.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue(!(bool)leftValue);
            }
            else if (IsInteger(mv.CorValue.ExactType.Type))
            {
                // Two's complement gives ~x == -x - 1; for example ~5 gives -6.
                resultGenericValue.SetValue(~(int)leftValue);
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("~ {0}", mv.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Computes left | right as a new value, using or for bool pairs and bitwise or for integer
        /// pairs.
        /// </summary>
        protected MDbgValue EvaluateBitwiseOr(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            // Eval and slot are made before the type check, mirroring EvaluateBitwiseAnd.
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsBool(left.CorValue.ExactType.Type)
                && IsBool(right.CorValue.ExactType.Type))
            {
                // Non-short-circuit or; for example false | true gives true.
                resultGenericValue.SetValue((bool)leftValue | (bool)rightValue);
            }
            else if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example 6 | 3 gives 7, since 110 | 011 is 111.
                resultGenericValue.SetValue((int)leftValue | (int)rightValue);
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}|{1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Builds a bool value from literal text; only the exact string "true" yields true.
        /// </summary>
        protected MDbgValue EvaluateBool(string expression)
        {
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_BOOLEAN, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            // The comparison is ordinal and case-sensitive, so "True" or any other text yields
            // false; EvaluateIs relies on passing "true" or "false" exactly.
            bool value = expression.Equals("true");
            resultGenericValue.SetValue(value);
            return new MDbgValue(Process, expression, resultGenericValue);
        }

        /// <summary>
        /// Computes left / right into a new value; integer pairs use truncating int division, other
        /// numeric pairs use double division, and a zero divisor returns null instead of throwing.
        /// </summary>
        protected MDbgValue EvaluateDivide(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            // The default slot type is the left operand's; the float branch may replace it below.
            var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            // Integer pair first, so 7 / 2 gives 3 and -7 / 2 gives -3, as int division truncates
            // toward zero.
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // Checked before dividing, since int division by zero would throw
                // DivideByZeroException in the debugger.
                if ((int)rightValue == 0)
                {
                    return null;
                }
                // The quotient is stored in the left-typed slot.
                resultGenericValue.SetValue((int)leftValue / (int)rightValue);
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // The double zero test covers 0 and 0.0 alike, so x / 0.0 returns null rather than
                // producing infinity.
                if (GetNumericValue(rightValue) == 0)
                {
                    return null;
                }
                // An integer left operand here means the right side is R4 or R8, because the
                // integer-pair branch above has already been ruled out.
                if (IsInteger(left.CorValue.ExactType.Type))
                {
                    // The slot is remade with the right operand's float type so the fractional
                    // part survives; for example 7 / 2.0 gives 3.5 as R8.
                    resultValue = eval.CreateValue(right.CorValue.ExactType.Type, null);
                    resultGenericValue = resultValue.CastToGenericValue();
                    resultGenericValue.SetValue(GetNumericValue(leftValue) / GetNumericValue(rightValue));
                }
                else
                {
                    // The left operand is the float here, so the left-typed slot made above
                    // already holds a float type; for example 7.0 / 2 gives 3.5.
                    resultGenericValue.SetValue(GetNumericValue(leftValue) / GetNumericValue(rightValue));
                }
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}/{1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Implements /= by writing the quotient into the left operand; a zero divisor returns null
        /// and leaves the left operand unchanged.
        /// </summary>
        protected MDbgValue EvaluateDivideAssignment(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // The zero check comes before any write, so a failed /= leaves the target
                // unmodified.
                if ((int)rightValue == 0)
                {
                    return null;
                }
                // Truncating int division, for example x = 10 and x /= 4 stores 2.
                left.Value = (int)leftValue / (int)rightValue;
                return left;
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // Covers both integer and float zero divisors through the double conversion.
                if (GetNumericValue(rightValue) == 0)
                {
                    return null;
                }
                // Stores a double, for example 10.0 /= 4 stores 2.5.
                left.Value = GetNumericValue(leftValue) / GetNumericValue(rightValue);
                return left;
            }
            return null;
        }

        /// <summary>
        /// Computes equality as a new bool value for bool, numeric and string pairs; operatorName
        /// is only used to build the result's display name.
        /// </summary>
        protected MDbgValue EvaluateEquals(MDbgValue left, MDbgValue right, string operatorName)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            // The slot is always BOOLEAN, whatever the operand types.
            var resultValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_BOOLEAN, null);
            var resultGenericValue = resultValue.CastToGenericValue();

            if (IsBool(left.CorValue.ExactType.Type)
                && IsBool(right.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue((bool)leftValue == (bool)rightValue);
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // Both sides are compared as doubles, so int 2 and double 2.0 are equal.
                resultGenericValue.SetValue(GetNumericValue(leftValue) == GetNumericValue(rightValue));
            }
            else if (IsString(left.CorValue.ExactType.Type)
                && IsString(right.CorValue.ExactType.Type))
            {
                // Strings are compared by the text EvaluateValue returned, with C# string equality
                // (ordinal, case-sensitive).
                resultGenericValue.SetValue((string)leftValue == (string)rightValue);
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}{2}{1}", left.Name, right.Name, operatorName),
                resultGenericValue);
        }

        /// <summary>
        /// Computes exclusive or as a new value for bool and integer pairs; operatorName supplies
        /// the operator text in the result's name.
        /// </summary>
        protected MDbgValue EvaluateExclusiveOr(MDbgValue left, MDbgValue right, string operatorName)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            // The left-typed slot suits both branches because both operands share a category
            // there.
            var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsBool(left.CorValue.ExactType.Type)
                && IsBool(right.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue((bool)leftValue ^ (bool)rightValue);
            }
            else if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example 6 ^ 3 gives 5, since 110 ^ 011 is 101.
                resultGenericValue.SetValue((int)leftValue ^ (int)rightValue);
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}{2}{1}", left.Name, right.Name, operatorName),
                resultGenericValue);
        }

        /// <summary>
        /// Implements ^= for bool and integer pairs by writing the result into the left operand.
        /// </summary>
        protected MDbgValue EvaluateExclusiveOrAssignment(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            if (IsBool(left.CorValue.ExactType.Type)
                && IsBool(right.CorValue.ExactType.Type))
            {
                // For example true ^= true stores false.
                left.Value = (bool)leftValue ^ (bool)rightValue;
                return left;
            }
            else if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example 5 ^= 1 stores 4.
                left.Value = (int)leftValue ^ (int)rightValue;
                return left;
            }
            return null;
        }

        /// <summary>
        /// Raises left to the power of right with Math.Pow; the result is always a double, even for
        /// two integers.
        /// </summary>
        protected MDbgValue EvaluateExponentiate(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            // The R8 slot is made before the type check, so non-numeric operands still allocate it
            // before returning null.
            var resultValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_R8, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // For example 2 and 10 give 1024.0, and 4 and 0.5 give 2.0.
                resultGenericValue.SetValue(Math.Pow(GetNumericValue(leftValue), GetNumericValue(rightValue)));
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}^{1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Compares two numeric values as doubles and returns a new bool; bool and string operands
        /// give null.
        /// </summary>
        protected MDbgValue EvaluateGreaterThan(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_BOOLEAN, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            // Mixed types compare by value, for example int 3 > double 2.5 is true.
            if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue(GetNumericValue(leftValue) > GetNumericValue(rightValue));
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}>{1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Same as EvaluateGreaterThan with &gt;=, for example 2 &gt;= 2.0 is true because both
        /// become 2.0.
        /// </summary>
        protected MDbgValue EvaluateGreaterThanOrEqual(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_BOOLEAN, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue(GetNumericValue(leftValue) >= GetNumericValue(rightValue));
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}>={1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Name resolution is left wholly to the base class's GetValueFromExpression.
        /// </summary>
        protected MDbgValue EvaluateIdentifierExpression(string expression)
        {
            return GetValueFromExpression(expression);
        }

        /// <summary>
        /// Turns the exact type-name match into a debuggee bool by passing the literal text "true"
        /// or "false" to EvaluateBool.
        /// </summary>
        protected MDbgValue EvaluateIs(MDbgValue left, Type type)
        {
            return EvaluateBool(EvaluateIsImpl(left, type) ? "true" : "false");
        }

        /// <summary>
        /// Shifts an integer left by an integer count, storing the result in a left-typed slot.
        /// </summary>
        protected MDbgValue EvaluateLeftShift(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // C# masks an int shift count to its low five bits, so 1 << 33 gives 2, and 1 << 3
                // gives 8.
                resultGenericValue.SetValue((int)leftValue << (int)rightValue);
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}<<{1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Implements &lt;&lt;= on integer pairs by writing the shifted value into the left
        /// operand.
        /// </summary>
        protected MDbgValue EvaluateLeftShiftAssignment(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example x = 3 and x <<= 2 stores 12.
                left.Value = (int)leftValue << (int)rightValue;
                return left;
            }
            return null;
        }

        /// <summary>
        /// Numeric-only less-than via double comparison, for example 1 &lt; 1.5 is true.
        /// </summary>
        protected MDbgValue EvaluateLessThan(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_BOOLEAN, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue(GetNumericValue(leftValue) < GetNumericValue(rightValue));
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}<{1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Numeric-only less-than-or-equal via double comparison, for example 3 &lt;= 3 is true.
        /// </summary>
        protected MDbgValue EvaluateLessThanOrEqual(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_BOOLEAN, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue(GetNumericValue(leftValue) <= GetNumericValue(rightValue));
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}<={1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Combines two bools with and, or two integers with bitwise and when bitwise is set;
        /// integer pairs without the flag give null.
        /// </summary>
        protected MDbgValue EvaluateLogicalAnd(MDbgValue left, MDbgValue right, string operatorName, bool bitwise)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            // Both operands have already been evaluated by the time they arrive, so && here only
            // combines two bools and skips no work on the right side.
            if (IsBool(left.CorValue.ExactType.Type)
                && IsBool(right.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue((bool)leftValue && (bool)rightValue);
            }
            else if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type)
                && bitwise)
            {
                // Reached only when bitwise is true; for example 12 & 10 gives 8.
                resultGenericValue.SetValue((int)leftValue & (int)rightValue);
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}{2}{1}", left.Name, right.Name, operatorName),
                resultGenericValue);
        }

        /// <summary>
        /// Applies logical not to a bool operand; any other type gives null, and operatorName is
        /// used only in the result's name.
        /// </summary>
        protected MDbgValue EvaluateLogicalNot(MDbgValue mv, string operatorName)
        {
            var value = EvaluateValue(mv);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(mv.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            // Only BOOLEAN is accepted; integers are not negated here, unlike in
            // EvaluateBitwiseNot.
            if (IsBool(mv.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue(!(bool)value);
            }
            else
            {
                return null;
            }
            // The format puts the operator before the operand with a space, for example "! done".
            return new MDbgValue(Process,
                string.Format("{1} {0}", mv.Name, operatorName),
                resultGenericValue);
        }

        /// <summary>
        /// Combines two bools with or, or two integers with bitwise or when bitwise is set;
        /// otherwise returns null.
        /// </summary>
        protected MDbgValue EvaluateLogicalOr(MDbgValue left, MDbgValue right,
            string operatorName, bool bitwise)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsBool(left.CorValue.ExactType.Type)
                && IsBool(right.CorValue.ExactType.Type))
            {
                // As in EvaluateLogicalAnd, both sides are already evaluated, so || only combines
                // the two bools.
                resultGenericValue.SetValue((bool)leftValue || (bool)rightValue);
            }
            else if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type)
                && bitwise)
            {
                // Reached only with the bitwise flag; for example 4 | 1 gives 5.
                resultGenericValue.SetValue((int)leftValue | (int)rightValue);
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}{2}{1}", left.Name, right.Name, operatorName),
                resultGenericValue);
        }

        /// <summary>
        /// Computes left % right into a new value; integer pairs use int remainder, other numeric
        /// pairs use double remainder, and a zero divisor gives null.
        /// </summary>
        protected MDbgValue EvaluateModulo(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // Checked first because int % 0 would throw DivideByZeroException in the debugger.
                if ((int)rightValue == 0)
                {
                    return null;
                }
                // The remainder takes the dividend's sign, for example 7 % 3 gives 1 and -7 % 3
                // gives -1.
                resultGenericValue.SetValue((int)leftValue % (int)rightValue);
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                if (GetNumericValue(rightValue) == 0)
                {
                    return null;
                }
                // The float branch replaces the left-typed slot with an R8 one, so the result is
                // always a double here.
                resultGenericValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_R8, null).CastToGenericValue();
                // For example 7.5 % 2 gives 1.5.
                resultGenericValue.SetValue(GetNumericValue(leftValue) % GetNumericValue(rightValue));
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}%{1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Implements %= by writing the remainder into the left operand; a zero divisor returns
        /// null before any write.
        /// </summary>
        protected MDbgValue EvaluateModuloAssignment(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                if ((int)rightValue == 0)
                {
                    return null;
                }
                // For example x = 10 and x %= 4 stores 2.
                left.Value = (int)leftValue % (int)rightValue;
                return left;
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // The zero test uses the double value, so both 0 and 0.0 are refused.
                if (GetNumericValue(rightValue) == 0)
                {
                    return null;
                }
                // Stores a double remainder, for example 10.5 %= 4 stores 2.5.
                left.Value = GetNumericValue(leftValue) % GetNumericValue(rightValue);
                return left;
            }
            return null;
        }

        /// <summary>
        /// Multiplies two numeric values into a new value, as an int product for integer pairs and
        /// a double otherwise.
        /// </summary>
        protected MDbgValue EvaluateMultiply(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            // The left-typed slot is kept only for the integer branch.
            var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example 6 * 7 gives 42.
                resultGenericValue.SetValue((int)leftValue * (int)rightValue);
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // A fresh R8 slot replaces the left-typed one, for example 2 * 1.5 gives 3.0.
                resultGenericValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_R8, null).CastToGenericValue();
                resultGenericValue.SetValue(GetNumericValue(leftValue) * GetNumericValue(rightValue));
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}*{1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Implements *= by writing the product into the left operand.
        /// </summary>
        protected MDbgValue EvaluateMultiplyAssignment(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example x = 4 and x *= 3 stores 12.
                left.Value = (int)leftValue * (int)rightValue;
                return left;
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // Stores a double, for example 2.5 *= 2 stores 5.0.
                left.Value = GetNumericValue(leftValue) * GetNumericValue(rightValue);
                return left;
            }
            return null;
        }

        /// <summary>
        /// Computes inequality as a new bool value for bool, numeric and string pairs, mirroring
        /// EvaluateEquals with the result negated.
        /// </summary>
        protected MDbgValue EvaluateNotEquals(MDbgValue left, MDbgValue right, string operatorName)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_BOOLEAN, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsBool(left.CorValue.ExactType.Type)
                && IsBool(right.CorValue.ExactType.Type))
            {
                // The negated equality gives the same result as != on two bools.
                resultGenericValue.SetValue(!((bool)leftValue == (bool)rightValue));
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // Compared as doubles, so int 2 != double 2.0 is false.
                resultGenericValue.SetValue(!(GetNumericValue(leftValue) == GetNumericValue(rightValue)));
            }
            else if (IsString(left.CorValue.ExactType.Type)
                && IsString(right.CorValue.ExactType.Type))
            {
                // Strings are compared by their evaluated text, ordinal and case-sensitive.
                resultGenericValue.SetValue((string)leftValue != (string)rightValue);
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}{2}{1}", left.Name, right.Name, operatorName),
                resultGenericValue);
        }

        /// <summary>
        /// Gives the shared MDbgValue.NullValue instead of allocating a debuggee value.
        /// </summary>
        protected MDbgValue EvaluateNullLiteral()
        {
            return MDbgValue.NullValue;
        }

        /// <summary>
        /// Makes a debuggee I4 holding value and returns the raw CorValue, not wrapped in an
        /// MDbgValue.
        /// </summary>
        protected CorValue CreateIntegerValue(int value)
        {
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            // ELEMENT_TYPE_I4 is the 32-bit signed integer, matching the int parameter.
            var resultValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_I4, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            resultGenericValue.SetValue(value);
            return resultGenericValue;
        }

        /// <summary>
        /// Turns a numeric literal token into a debuggee value, typed I4 when the token text parses
        /// as an int and R8 otherwise.
        /// </summary>
        protected MDbgValue EvaluateNumericLiteral(SyntaxToken token)
        {
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();

            // Only text int.TryParse accepts gets I4: "42" is I4, while "3.5", "3000000000", "10L"
            // or "0x10" all get an R8 slot.
            var resultValue = eval.CreateValue(
                int.TryParse(token.Text, out _) ? CorElementType.ELEMENT_TYPE_I4 : CorElementType.ELEMENT_TYPE_R8,
                null);
            var resultGenericValue = resultValue.CastToGenericValue();
            // The value stored is Roslyn's parsed token value, not the raw text.
            resultGenericValue.SetValue(token.Value);
            // The display name is the token's ValueText.
            return new MDbgValue(Process,
                token.ValueText,
                resultGenericValue);
        }

        /// <summary>
        /// Implements |= for bool and integer pairs by writing the result into the left operand.
        /// </summary>
        protected MDbgValue EvaluateOrAssignment(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            if (IsBool(left.CorValue.ExactType.Type)
                && IsBool(right.CorValue.ExactType.Type))
            {
                // Both bools are already known, so || here gives the same result as |.
                left.Value = (bool)leftValue || (bool)rightValue;
                return left;
            }
            else if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example 8 |= 1 stores 9.
                left.Value = (int)leftValue | (int)rightValue;
                return left;
            }
            return null;
        }

        /// <summary>
        /// Implements x--: the returned value holds the old value and the operand itself is
        /// decremented.
        /// </summary>
        protected MDbgValue EvaluatePostDecrement(MDbgValue mv)
        {
            var value = EvaluateValue(mv);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(mv.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            // No null guard here; a null mv would throw inside EvaluateValue.
            if (IsInteger(mv.CorValue.ExactType.Type))
            {
                // The snapshot is taken before the write below, so for x = 5 the result is 5 and x
                // becomes 4.
                resultGenericValue.SetValue((int)value);
                mv.Value = (int)value - 1;
            }
            else if (IsNumeric(mv.CorValue.ExactType.Type))
            {
                // The float path works in double, for example 1.5 returns 1.5 and stores 0.5.
                resultGenericValue.SetValue(GetNumericValue(value));
                mv.Value = GetNumericValue(value) - 1;
            }
            else
            {
                return null;
            }
            var name = string.Format("{0}--", mv.Name);
            return new MDbgValue(Process, name, resultGenericValue);
        }

        /// <summary>
        /// Implements x++: the result keeps the old value while the operand is incremented through
        /// its Value.
        /// </summary>
        protected MDbgValue EvaluatePostIncrement(MDbgValue mv)
        {
            var value = EvaluateValue(mv);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(mv.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsInteger(mv.CorValue.ExactType.Type))
            {
                // For example x = 5 returns 5 and leaves x as 6.
                resultGenericValue.SetValue((int)value);
                mv.Value = (int)value + 1;
            }
            else if (IsNumeric(mv.CorValue.ExactType.Type))
            {
                // For a float operand, 2.5 returns 2.5 and stores 3.5 as a double.
                resultGenericValue.SetValue(GetNumericValue(value));
                mv.Value = GetNumericValue(value) + 1;
            }
            else
            {
                return null;
            }
            var name = string.Format("{0}++", mv.Name);
            return new MDbgValue(Process, name, resultGenericValue);
        }

        /// <summary>
        /// Implements --x: both the result and the operand receive the decremented value.
        /// </summary>
        protected MDbgValue EvaluatePreDecrement(MDbgValue mv)
        {
            var value = EvaluateValue(mv);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(mv.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsInteger(mv.CorValue.ExactType.Type))
            {
                // For example x = 5 returns 4 and leaves x as 4.
                resultGenericValue.SetValue((int)value - 1);
                mv.Value = (int)value - 1;
            }
            else if (IsNumeric(mv.CorValue.ExactType.Type))
            {
                // A float 1.0 becomes 0.0 in both the result and the operand.
                resultGenericValue.SetValue(GetNumericValue(value) - 1);
                mv.Value = GetNumericValue(value) - 1;
            }
            else
            {
                return null;
            }
            var name = string.Format("--{0}", mv.Name);
            return new MDbgValue(Process, name, resultGenericValue);
        }

        /// <summary>
        /// Implements ++x: both the result and the operand receive the incremented value.
        /// </summary>
        protected MDbgValue EvaluatePreIncrement(MDbgValue mv)
        {
            var value = EvaluateValue(mv);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(mv.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsInteger(mv.CorValue.ExactType.Type))
            {
                // For example x = 5 returns 6 and leaves x as 6.
                resultGenericValue.SetValue((int)value + 1);
                mv.Value = (int)value + 1;
            }
            else if (IsNumeric(mv.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue(GetNumericValue(value) + 1);
                mv.Value = GetNumericValue(value) + 1;
            }
            else
            {
                return null;
            }
            var name = string.Format("++{0}", mv.Name);
            return new MDbgValue(Process, name, resultGenericValue);
        }

        /// <summary>
        /// Shifts an integer right by an integer count into a left-typed slot.
        /// </summary>
        protected MDbgValue EvaluateRightShift(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // Arithmetic shift on int keeps the sign, for example -8 >> 1 gives -4, and the
                // count is masked to five bits as with <<.
                resultGenericValue.SetValue((int)leftValue >> (int)rightValue);
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("{0}>>{1}", left.Name, right.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Implements &gt;&gt;= on integer pairs by writing the shifted value into the left
        /// operand.
        /// </summary>
        protected MDbgValue EvaluateRightShiftAssignment(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example x = 20 and x >>= 2 stores 5.
                left.Value = (int)leftValue >> (int)rightValue;
                return left;
            }
            return null;
        }

        /// <summary>
        /// Wraps a string literal as a new debuggee string; ValueText is the literal's unescaped
        /// content, and the display name puts quotes back around it.
        /// </summary>
        protected MDbgValue EvaluateStringLiteral(SyntaxToken token)
        {
            // CreateStringValue resumes the process and waits, so each string literal costs one
            // run of the debuggee.
            return new MDbgValue(Process,
                "\"" + token.ValueText + "\"",
                CreateStringValue(token.ValueText));
        }

        /// <summary>
        /// Implements -= by writing the difference into the left operand; strings and bools are not
        /// handled and give null.
        /// </summary>
        protected MDbgValue EvaluateSubAssignment(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // For example x = 10 and x -= 3 stores 7.
                left.Value = (int)leftValue - (int)rightValue;
                return left;
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // Stores a double, for example 5 -= 0.5 on a double target stores 4.5.
                left.Value = GetNumericValue(leftValue) - GetNumericValue(rightValue);
                return left;
            }
            return null;
        }

        /// <summary>
        /// Computes left - right into a new value with the same type ladder as EvaluateAdd, minus
        /// the string case.
        /// </summary>
        protected MDbgValue EvaluateSubtract(MDbgValue left, MDbgValue right)
        {
            if (left == null || right == null)
            {
                return null;
            }
            var leftValue = EvaluateValue(left);
            var rightValue = EvaluateValue(right);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            if (IsInteger(left.CorValue.ExactType.Type)
                && IsInteger(right.CorValue.ExactType.Type))
            {
                // Integer results use the left operand's element type.
                var resultValue = eval.CreateValue(left.CorValue.ExactType.Type, null);
                var resultGenericValue = resultValue.CastToGenericValue();
                resultGenericValue.SetValue((int)leftValue - (int)rightValue);
                return new MDbgValue(Process,
                    string.Format("{0}-{1}", left.Name, right.Name),
                    resultGenericValue);
            }
            else if (IsNumeric(left.CorValue.ExactType.Type)
                && IsNumeric(right.CorValue.ExactType.Type))
            {
                // Any float involvement gives an R8 slot, for example 5 - 0.5 gives 4.5.
                var resultValue = eval.CreateValue(CorElementType.ELEMENT_TYPE_R8, null);
                var resultGenericValue = resultValue.CastToGenericValue();
                resultGenericValue.SetValue(GetNumericValue(leftValue) - GetNumericValue(rightValue));
                return new MDbgValue(Process,
                    string.Format("{0}-{1}", left.Name, right.Name),
                    resultGenericValue);
            }
            return null;
        }

        /// <summary>
        /// Resolves the current instance by passing the literal "this" to the base class's lookup.
        /// </summary>
        protected MDbgValue EvaluateThisExpression()
        {
            return GetValueFromExpression("this");
        }

        /// <summary>
        /// The base expression's text is passed unchanged to the same lookup used for identifiers.
        /// </summary>
        protected MDbgValue EvaluateBaseExpression(string expression)
        {
            return GetValueFromExpression(expression);
        }

        /// <summary>
        /// Negates a numeric operand into a new slot of the operand's own type.
        /// </summary>
        protected MDbgValue EvaluateUnaryMinus(MDbgValue mv)
        {
            var value = EvaluateValue(mv);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(mv.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsInteger(mv.CorValue.ExactType.Type))
            {
                // Int negation, so -(5) gives -5; int.MinValue negates to itself in unchecked C#.
                resultGenericValue.SetValue(-(int)value);
            }
            else if (IsNumeric(mv.CorValue.ExactType.Type))
            {
                // Float operands are negated as doubles.
                resultGenericValue.SetValue(-GetNumericValue(value));
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("-{0}", mv.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Copies a numeric operand into a new slot of the same type, so the result is a separate
        /// value rather than the operand itself.
        /// </summary>
        protected MDbgValue EvaluateUnaryPlus(MDbgValue mv)
        {
            var value = EvaluateValue(mv);
            CorEval eval = Process.Threads.Active.CorThread.CreateEval();
            var resultValue = eval.CreateValue(mv.CorValue.ExactType.Type, null);
            var resultGenericValue = resultValue.CastToGenericValue();
            if (IsInteger(mv.CorValue.ExactType.Type))
            {
                // The value is unchanged; only its name gains the leading +.
                resultGenericValue.SetValue((int)value);
            }
            else if (IsNumeric(mv.CorValue.ExactType.Type))
            {
                resultGenericValue.SetValue(GetNumericValue(value));
            }
            else
            {
                return null;
            }
            return new MDbgValue(Process,
                string.Format("+{0}", mv.Name),
                resultGenericValue);
        }

        /// <summary>
        /// Decides is and as by comparing the runtime type's full name with type's full name, so
        /// only an exact type match counts.
        /// </summary>
        private bool EvaluateIsImpl(MDbgValue left, Type type)
        {
            // The runtime type is looked up from the operand's CorValue through the utility
            // helper, with the process as context.
            var resultType = ExpressionEvaluatorUtilities.GetCorValueType(Process, left.CorValue);
            // String equality on FullName ignores assembly identity, so same-named types from
            // different assemblies would match.
            return type.FullName == resultType.FullName;
        }

        /// <summary>
        /// Reads a debuggee value into a .NET object: primitives give their boxed value, with
        /// integers normalized to int, and everything else gives its ToString text.
        /// </summary>
        private object EvaluateValue(MDbgValue mv)
        {
            // A null operand yields a C# null, which the casts in the callers then hit.
            if (mv.IsNull)
            {
                return null;
            }
            object result = null;
            // CastToGenericValue is tried first; the test below decides whether its raw value is
            // usable.
            var genericValue = mv.CorValue.CastToGenericValue();
            // The raw value is used only for non-complex, non-array values; strings and objects go
            // through InvokeToString.
            if (genericValue != null && !mv.IsComplexType && !mv.IsArrayType)
            {
                result = genericValue.GetValue();
                // I2, I4 and I8 are all normalized to int, which is why callers can always unbox
                // integers with (int).
                if (IsInteger(mv.CorValue.ExactType.Type))
                {
                    // Convert.ToInt32 throws OverflowException for an I8 outside the int range,
                    // for example 3000000000.
                    result = Convert.ToInt32(result);
                }
            }
            else
            {
                // The string branches in the operators rely on this text being the string's
                // contents.
                result = InvokeToString(mv);
            }
            return result;
        }

        /// <summary>
        /// Widens a numeric operand to double for mixed or float arithmetic and comparisons.
        /// </summary>
        private double GetNumericValue(object value)
        {
            // The int check runs first because EvaluateValue has already normalized all integer
            // types to int.
            if (value is int)
            {
                return (int)value;
            }
            // Covers boxed float and double; for example a float 1.5f becomes 1.5.
            return Convert.ToDouble(value);
        }

        /// <summary>
        /// True only for ELEMENT_TYPE_BOOLEAN.
        /// </summary>
        private bool IsBool(CorElementType type)
        {
            if (type == CorElementType.ELEMENT_TYPE_BOOLEAN)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the signed I2, I4 and I8 types count as integers; I1 and all unsigned types are
        /// outside every integer branch.
        /// </summary>
        private bool IsInteger(CorElementType type)
        {
            switch (type)
            {
                // These three match the types EvaluateValue converts to int, so integer branches
                // see an int for each of them.
                case CorElementType.ELEMENT_TYPE_I2:
                case CorElementType.ELEMENT_TYPE_I4:
                case CorElementType.ELEMENT_TYPE_I8:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Integers plus R4 and R8; unsigned and byte types are excluded, so operators on them
        /// return null.
        /// </summary>
        private bool IsNumeric(CorElementType type)
        {
            // Because IsInteger is included, every integer pair also satisfies IsNumeric, which is
            // why callers test IsInteger first.
            if (IsInteger(type) ||
                type == CorElementType.ELEMENT_TYPE_R4 ||
                type == CorElementType.ELEMENT_TYPE_R8)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only for ELEMENT_TYPE_STRING, the System.String element type.
        /// </summary>
        private bool IsString(CorElementType type)
        {
            if (type == CorElementType.ELEMENT_TYPE_STRING)
            {
                return true;
            }
            return false;
        }
    }
}
