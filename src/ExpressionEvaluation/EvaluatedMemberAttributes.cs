/*
 * Defines flag enums that pick evaluation options and which members are included, by scope and
 * visibility.
 */
namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    [System.Flags]
    internal enum EvaluationOptions
    {
        None = 0,
        LegacyAllMembersMode = 1
    }

    [System.Flags]
    internal enum EvaluatedMemberAttributes
    {
        Instance = 1,
        Static = 2,
        PublicAndProtected = 4,
        PrivateAndInternal = 8,
        /// <summary>
        /// Sets all four bits: 1 | 2 | 4 | 8 = 15.
        /// </summary>
        All = Instance | Static | PublicAndProtected | PrivateAndInternal
    }
}
