using System;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
    /// <summary>
    /// A recommended symbol: a variable, member, type, namespace or keyword.
    /// </summary>
    public class Symbol
    {
        /// <summary>
        /// Invoked each time Documentation is read; nothing is cached. For keywords the recommender
        /// passes a delegate that returns null.
        /// </summary>
        private readonly Func<SymbolDocumentation> getDocumentation;

        public Symbol(SymbolKind kind, string name, Func<SymbolDocumentation> getDocumentation)
        {
            Kind = kind;
            Name = name;
            this.getDocumentation = getDocumentation;
        }

        public SymbolKind Kind { get; }

        public string Name { get; }

        /// <summary>
        /// Gets the documentation of the symbol; it is retrieved when asked for.
        /// </summary>
        public SymbolDocumentation Documentation => getDocumentation();
    }

    /// <summary>
    /// The kind of a recommended symbol.
    /// </summary>
    public enum SymbolKind
    {
        Keyword,
        Type,
        Event,
        Field,
        /// <summary>
        /// Used for aliases and labels.
        /// </summary>
        Text,
        Variable,
        Method,
        Namespace,
        Property
    }

    /// <summary>
    /// The documentation of a recommended symbol.
    /// </summary>
    public class SymbolDocumentation
    {
        public SymbolDocumentation(string displayText, string summary)
        {
            DisplayText = displayText;
            Summary = summary;
        }

        public string DisplayText { get; }

        public string Summary { get; }
    }
}
