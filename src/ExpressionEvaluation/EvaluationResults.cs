namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
    /// <summary>
    /// The result of evaluating an expression or one of its children.
    /// </summary>
    public abstract class EvaluationResult
    {
        /// <summary>
        /// Expression is what gets evaluated again when the node is refreshed or expanded.
        /// </summary>
        protected EvaluationResult(string expression, string name)
        {
            Expression = expression;
            Name = name;
        }

        /// <summary>
        /// Gets the expression that evaluates this result again.
        /// </summary>
        public string Expression { get; }

        /// <summary>
        /// Gets the name to show.
        /// </summary>
        public string Name { get; }
    }

    /// <summary>
    /// A value.
    /// </summary>
    public class ValueEvaluationResult : EvaluationResult
    {
        public ValueEvaluationResult(string expression, string name, EvaluatedMemberMetadata metadata, string valueString, bool hasChildren)
            : base(expression, name)
        {
            Metadata = metadata;
            ValueString = valueString;
            HasChildren = hasChildren;
        }

        public EvaluatedMemberMetadata Metadata { get; }

        public string ValueString { get; }

        /// <summary>
        /// Gets a value indicating whether the value can be expanded into children.
        /// </summary>
        public bool HasChildren { get; }
    }

    /// <summary>
    /// An error in place of a value.
    /// </summary>
    public class ErrorEvaluationResult : EvaluationResult
    {
        /// <summary>
        /// Keeps the expression so that the failing node can be evaluated again.
        /// </summary>
        public ErrorEvaluationResult(string expression, string name, string errorMessage)
            : base(expression, name)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }
    }

    /// <summary>
    /// A group of children, such as Results View or Static members, that is expanded on its own.
    /// </summary>
    public class GroupEvaluationResult : EvaluationResult
    {
        /// <summary>
        /// A group's expression already carries its format specifier, for example "list, results",
        /// so expanding it selects the matching provider.
        /// </summary>
        public GroupEvaluationResult(string expression, string name, string description, string groupKind)
            : base(expression, name)
        {
            Description = description;
            GroupKind = groupKind;
        }

        /// <summary>
        /// Text telling what expanding the group does, such as enumerating the IEnumerable.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Gets the kind of the group, such as ResultsView, RawView, NonPublicMembers or StaticMembers.
        /// </summary>
        public string GroupKind { get; }
    }
}
