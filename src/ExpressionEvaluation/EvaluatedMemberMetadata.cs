/*
 * Describes the member an evaluated value comes from: its type's full name, whether it is a field
 * or a property, its access level, and whether it is static. The constructor sets every value
 * once, and none of them can change afterwards.
 */
namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// Describes the member an evaluated value comes from.
    /// </summary>
    public class EvaluatedMemberMetadata
    {
        public EvaluatedMemberMetadata(string typeFullName, EvaluatedMemberKind kind, EvaluatedMemberVisibility visibility, bool isStatic)
        {
            TypeFullName = typeFullName;
            Kind = kind;
            Visibility = visibility;
            IsStatic = isStatic;
        }

        public string TypeFullName { get; }

        public EvaluatedMemberKind Kind { get; }

        public EvaluatedMemberVisibility Visibility { get; }

        public bool IsStatic { get; }
    }

    /// <summary>
    /// Unknown is the first member, so default(EvaluatedMemberKind) is Unknown.
    /// </summary>
    public enum EvaluatedMemberKind
    {
        Unknown,
        Field,
        Property,
        Other
    }

    /// <summary>
    /// Unknown is the first member, so it is also the default value.
    /// </summary>
    public enum EvaluatedMemberVisibility
    {
        Unknown,
        Public,
        Protected,
        Internal,
        Private
    }
}
