using System.Collections.Generic;
using System.Drawing;

namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Resolves scope-related information from script files.
    /// </summary>
    public interface IScopeResolutionService
    {
        /// <summary>
        /// Forgets the files parsed so far.
        /// </summary>
        void Reset();

        /// <summary>
        /// Gets the name, qualified by its type, of the method at a position (X: column, Y: line, both from 0).
        /// </summary>
        /// <param name="parameters">When not <c>null</c>, receives the method's parameters.</param>
        string GetMethodName(string fileName, Point position, IList<string> parameters, bool includeParamNames = true, bool includeParamTypes = true);

        /// <summary>
        /// Gets the namespaces whose types can be named without qualification at a position.
        /// </summary>
        string[] GetDirectlyAvailableTypePrefixes(string fileName, Point position);

        /// <summary>
        /// Gets the types named by the file's using static directives.
        /// </summary>
        string[] GetUsingStaticTypeNames(string fileName);

        /// <summary>
        /// Gets the full name of the type that encloses a position.
        /// </summary>
        string GetEnclosingTypeName(string fileName, Point position);

        /// <summary>
        /// Gets the path of a file relative to the script.
        /// </summary>
        string GetRelativeFilePath(string fileName);
    }
}
