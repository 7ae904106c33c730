using System.Collections.Generic;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
    /// <summary>
    /// The overloads of the method being called, and the parameter being typed.
    /// </summary>
    public class ParameterInfo
    {
        /// <summary>
        /// The lists are stored as given, not copied.
        /// </summary>
        public ParameterInfo(IReadOnlyList<Symbol> symbols, int selectedSymbolIndex)
        {
            Symbols = symbols;
            SelectedSymbolIndex = selectedSymbolIndex;
        }

        /// <summary>
        /// One entry per overload; SelectedSymbolIndex points into this list.
        /// </summary>
        public IReadOnlyList<Symbol> Symbols { get; }

        /// <summary>
        /// Gets the index of the overload that fits the arguments typed so far; -1 if none fits.
        /// </summary>
        public int SelectedSymbolIndex { get; }

        /// <summary>
        /// An overload.
        /// </summary>
        public class Symbol
        {
            /// <summary>
            /// CurrentParameterIndex is an index into parameters.
            /// </summary>
            public Symbol(string name, string summary, string returnType, IReadOnlyList<Parameter> parameters, int currentParameterIndex)
            {
                Name = name;
                Summary = summary;
                ReturnType = returnType;
                Parameters = parameters;
                CurrentParameterIndex = currentParameterIndex;
            }

            public string Name { get; }

            public string Summary { get; }

            /// <summary>
            /// Gets the return type; <c>null</c> for a method that returns nothing.
            /// </summary>
            public string ReturnType { get; }

            public IReadOnlyList<Parameter> Parameters { get; }

            /// <summary>
            /// Gets the index of the parameter being typed.
            /// </summary>
            public int CurrentParameterIndex { get; }

            /// <summary>
            /// A parameter of an overload.
            /// </summary>
            public class Parameter
            {
                public Parameter(string name, string description, string type)
                {
                    Name = name;
                    Description = description;
                    Type = type;
                }

                public string Name { get; }

                public string Description { get; }

                public string Type { get; }
            }
        }
    }
}
