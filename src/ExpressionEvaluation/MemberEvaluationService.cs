/*
 * Turns evaluated-member attribute flags into reflection filters, and maps reflected fields and
 * methods back to a visibility category. The binding flags choose instance and/or static scope but
 * always include both public and non-public members. Narrowing by access level is done separately
 * by the predicates. The visibility lookups test public, then protected, then private, then the
 * internal forms, and throw when none of them matches.
 */
using System;
using System.Reflection;
using Veldevik.Scripter.Debugger;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    internal static class MemberEvaluationService
    {
        /// <summary>
        /// Public and NonPublic are always set. For example, Instance alone yields
        /// Public|NonPublic|Instance. If neither Instance nor Static is set, no scope flag is
        /// added, and reflection lookups with these flags then match no members.
        /// </summary>
        public static BindingFlags GetBindingFlagsForMemberAttributes(EvaluatedMemberAttributes attributes)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic;

            if ((attributes & EvaluatedMemberAttributes.Instance) != 0)
            {
                flags |= BindingFlags.Instance;
            }

            if ((attributes & EvaluatedMemberAttributes.Static) != 0)
            {
                flags |= BindingFlags.Static;
            }

            return flags;
        }

        public static Func<FieldInfo, bool> GetFieldPredicateForMemberAttributes(EvaluatedMemberAttributes attributes)
        {
            // Having both access groups set, or neither, gives a predicate that accepts every
            // field; only a single group narrows the result. Protected means IsFamily, and the
            // private group also takes in both protected-internal combinations.
            if ((attributes & EvaluatedMemberAttributes.PrivateAndInternal) != 0 && (attributes & EvaluatedMemberAttributes.PublicAndProtected) != 0)
            {
                return field => true;
            }
            else if ((attributes & EvaluatedMemberAttributes.PublicAndProtected) != 0)
            {
                return field => field.IsPublic || field.IsFamily;
            }
            else if ((attributes & EvaluatedMemberAttributes.PrivateAndInternal) != 0)
            {
                return field => field.IsPrivate || field.IsAssembly || field.IsFamilyAndAssembly || field.IsFamilyOrAssembly;
            }
            else
            {
                return field => true;
            }
        }

        /// <summary>
        /// Uses the same selection rules as the field predicate, applied to MethodInfo access
        /// checks.
        /// </summary>
        public static Func<MethodInfo, bool> GetMethodPredicateForMemberAttributes(EvaluatedMemberAttributes attributes)
        {
            if ((attributes & EvaluatedMemberAttributes.PrivateAndInternal) != 0 && (attributes & EvaluatedMemberAttributes.PublicAndProtected) != 0)
            {
                return method => true;
            }
            else if ((attributes & EvaluatedMemberAttributes.PublicAndProtected) != 0)
            {
                return method => method.IsPublic || method.IsFamily;
            }
            else if ((attributes & EvaluatedMemberAttributes.PrivateAndInternal) != 0)
            {
                return method => method.IsPrivate || method.IsAssembly || method.IsFamilyAndAssembly || method.IsFamilyOrAssembly;
            }
            else
            {
                return method => true;
            }
        }

        /// <summary>
        /// The order of checks decides the result. A protected internal field has IsFamily false
        /// and IsFamilyOrAssembly true, so it is reported as Internal rather than Protected.
        /// </summary>
        public static EvaluatedMemberVisibility GetFieldVisibility(FieldInfo field)
        {
            if (field.IsPublic)
            {
                return EvaluatedMemberVisibility.Public;
            }
            else if (field.IsFamily)
            {
                return EvaluatedMemberVisibility.Protected;
            }
            else if (field.IsPrivate)
            {
                return EvaluatedMemberVisibility.Private;
            }
            else if (field.IsAssembly || field.IsFamilyAndAssembly || field.IsFamilyOrAssembly)
            {
                return EvaluatedMemberVisibility.Internal;
            }
            else
            {
                throw new Exception("Unable to determine visibility for field: " + field);
            }
        }

        /// <summary>
        /// Uses the same check order as for fields, so protected internal and private protected
        /// methods both come back as Internal.
        /// </summary>
        public static EvaluatedMemberVisibility GetMethodVisibility(MethodInfo method)
        {
            if (method.IsPublic)
            {
                return EvaluatedMemberVisibility.Public;
            }
            else if (method.IsFamily)
            {
                return EvaluatedMemberVisibility.Protected;
            }
            else if (method.IsPrivate)
            {
                return EvaluatedMemberVisibility.Private;
            }
            else if (method.IsAssembly || method.IsFamilyAndAssembly || method.IsFamilyOrAssembly)
            {
                return EvaluatedMemberVisibility.Internal;
            }
            else
            {
                throw new Exception("Unable to determine visibility for method: " + method);
            }
        }
    }
}
