using System.Linq;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.CodeCompletion
{
    /// <summary>
    /// The XML documentation comment of a symbol.
    /// </summary>
    public class DocumentationComment
    {
        private readonly XElement root;

        public DocumentationComment(string xml)
        {
            try
            {
                // Empty, whitespace or malformed XML leaves root null, so every getter returns
                // null rather than throwing.
                root = string.IsNullOrWhiteSpace(xml) ? null : XElement.Parse(xml);
            }
            catch (System.Xml.XmlException)
            {
                root = null;
            }
        }

        /// <summary>
        /// Gets the text of the summary; <c>null</c> if there is none.
        /// </summary>
        public string SummaryText => root?.Element("summary")?.Value.Trim();

        /// <summary>
        /// Gets the text of a parameter's description; <c>null</c> if there is none.
        /// </summary>
        public string GetParameterText(string parameterName)
        {
            // The first param element whose name attribute matches; its text is trimmed.
            return root?.Elements("param").FirstOrDefault(x => (string)x.Attribute("name") == parameterName)?.Value.Trim();
        }
    }

    /// <summary>
    /// Reads the documentation comments of Roslyn symbols.
    /// </summary>
    public static class DocumentationCommentExtensions
    {
        public static DocumentationComment GetDocumentationComment(this ISymbol symbol)
        {
            return new DocumentationComment(symbol.GetDocumentationCommentXml());
        }
    }
}
