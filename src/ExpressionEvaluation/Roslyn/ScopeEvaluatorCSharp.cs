/*
 * Finds names in a C# syntax tree so that a source position can be placed in its code context.
 * ParseText builds the tree. The other methods take a node from it and climb through its Parent
 * links to the nearest constructor, method or destructor. From there they report that member's
 * parameters, a "Type.Member" name, or the namespace-qualified enclosing type. The namespace
 * helpers and the using-directive helpers instead scan the whole tree. None of the methods keep
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.Roslyn
{
    using System.Text;

    /// <summary>
    /// Traverses the CSharp syntax tree.
    /// </summary>
    public class ScopeEvaluatorCSharp
    {
        /// <summary>
        /// Parses file written in C#
        /// </summary>
        /// <param name="fileName">Name of file to parse</param>
        /// <param name="text">Content of file to parse</param>
        /// <returns>SyntaxTree of parsed file</returns>
        public static SyntaxTree ParseText(string fileName, string text)
        {
            // Null options means Roslyn's default parse options. The file name becomes the tree's
            // path, and UTF-8 is recorded as the text's encoding.
            return CSharpSyntaxTree.ParseText(text, null, fileName, Encoding.UTF8);
        }

        ////// <summary>
        ////// Returns the method parameters in an easy to work with format.
        ////// </summary>
        ////// <param name="node">
        ////// The <c>SyntaxNode</c>
        ////// </param>
        ////// <param name="parameters">
        ////// An in/out parameter the outputs a list of Parameters.
        ////// </param>
        ////// <param name="includeParamNames">
        ////// If <c>true</c> includes the parameter names in the output
        ////// </param>
        ////// <param name="includeParamTypes">
        ////// If <c>true</c> includes the parameter types in the output.
        ////// </param>
        public static void ProcessMethodParams(SyntaxNode node, IList<string> parameters, bool includeParamNames, bool includeParamTypes)
        {
            // Climbs from the given node to the innermost enclosing constructor, method or
            // destructor. Its parameters are appended to the caller's list, and nothing already in
            // the list is removed. If no such ancestor exists, the loop ends at the root with the
            // list unchanged.
            while (node != null)
            {
                // Only these three kinds stop the climb. A node inside a local function, lambda,
                // accessor or operator therefore passes through it and reports the parameters of
                // the surrounding method instead.
                if (node.Kind() == SyntaxKind.ConstructorDeclaration || node.Kind() == SyntaxKind.MethodDeclaration
                    || node.Kind() == SyntaxKind.DestructorDeclaration)
                {
                    foreach (var child in node.ChildNodes())
                    {
                        // A declaration has at most one ParameterList child, so only that child is
                        // read.
                        if (child.Kind() == SyntaxKind.ParameterList)
                        {
                            foreach (var pNode in child.ChildNodes())
                            {
                                // The children of a ParameterList are its parameters. The cast is
                                // expected to succeed here.
                                var p = (ParameterSyntax)pNode;
                                if (p != null)
                                {
                                    var paramName = p.Identifier.Text;
                                    // The type can be absent on some parameter syntax. paramType
                                    // is then null, which string.Format renders as an empty
                                    // string, and which is added as null in the types-only case.
                                    var paramType = p.Type?.ToString();
                                    // With both flags, a parameter such as "int count" gives "int
                                    // count". With only names it gives "count", and with only
                                    // types "int". With neither flag set, nothing is added.
                                    if (includeParamNames && includeParamTypes)
                                    {
                                        parameters.Add(string.Format("{0} {1}", paramType, paramName));
                                    }
                                    else if (includeParamNames)
                                    {
                                        parameters.Add(paramName);
                                    }
                                    else if (includeParamTypes)
                                    {
                                        parameters.Add(paramType);
                                    }
                                }
                            }

                            break;
                        }
                    }

                    // Stops after the innermost matching declaration, so parameters of outer
                    // declarations are never mixed in.
                    break;
                }

                node = node.Parent;
            }
        }

        ////// <summary>
        ////// Obtains method Names
        ////// </summary>
        ////// <param name="node">
        ////// The node.
        ////// </param>
        ////// <returns>
        ////// Returns the method name
        ////// </returns>
        public static string GetMethodName(SyntaxNode node)
        {
            // Uses the same three declaration kinds as ProcessMethodParams. For a node inside a
            // local function, the result therefore names the surrounding method.
            while (node != null)
            {
                if (node.Kind() == SyntaxKind.ConstructorDeclaration || node.Kind() == SyntaxKind.MethodDeclaration
                    || node.Kind() == SyntaxKind.DestructorDeclaration)
                {
                    // ClassNodeName climbs from the declaration to its nearest class, struct,
                    // interface or record. For method Run in class Worker this gives "Worker.Run".
                    // A constructor or destructor of Worker gives "Worker.Worker", because their
                    // identifier is the type name. If no type encloses the member, the prefix is
                    // empty.
                    return string.Format("{0}.{1}", ClassNodeName(node), GetNodeName(node));
                }

                node = node.Parent;
            }

            // An empty string means the node is not inside any of the three member kinds.
            return string.Empty;
        }

        ////// <summary>
        ////// Gets all the enclosing types.
        ////// </summary>
        ////// <param name="node">
        ////// The <c>SyntaxNode</c>.
        ////// </param>
        ////// <returns>
        ////// Returns the enclosing type name.
        ////// </returns>
        public static string GetEnclosingTypeName(SyntaxNode node)
        {
            // The local function captures the parameter node and reassigns it while climbing.
            // After a successful call, node refers to the declaration itself, not the original
            // node.
            string GetClassName()
            {
                while (node != null)
                {
                    if (node.Kind() == SyntaxKind.ConstructorDeclaration || node.Kind() == SyntaxKind.MethodDeclaration
                        || node.Kind() == SyntaxKind.DestructorDeclaration)
                    {
                        // Ancestors lists the innermost type first, and Reverse puts the outermost
                        // first. For class Inner nested in class Outer, the result is
                        // "Outer+Inner".
                        return string.Join("+", node.Ancestors().OfType<TypeDeclarationSyntax>().Reverse().Select(ClassNodeName));
                    }

                    node = node.Parent;
                }

                // Null signals that no constructor, method or destructor encloses the node, and
                // the caller returns null too.
                return null;
            }

            var className = GetClassName();
            if (className == null)
            {
                return null;
            }

            // Here node is the member declaration set by GetClassName. Its namespaces are the same
            // as those of the original node. The last prefix is the full namespace. The sequence
            // is never empty, because splitting a string always yields at least one element.
            var namespaceName = GetAllEnclosingNamespaces(node).Last();
            // In namespace A.B, Outer+Inner becomes "A.B.Outer+Inner". With no namespace, the full
            // name is empty and only the type part is returned.
            return string.IsNullOrEmpty(namespaceName) ? className : namespaceName + "." + className;
        }

        ////// <summary>
        ////// Obtains all the enclosing namespaces
        ////// </summary>
        ////// <param name="node">
        ////// The <c>SyntaxNode</c>
        ////// </param>
        ////// <returns>
        ////// Returns Namespces
        ////// </returns>
        public static IEnumerable<string> GetAllEnclosingNamespaces(SyntaxNode node)
        {
            // Lazily yields each enclosing namespace declaration's name from innermost to
            // outermost. Like the local function above, it moves the captured node upward. Only
            // nodes of kind NamespaceDeclaration are matched.
            IEnumerable<string> Names()
            {
                while (node != null)
                {
                    if (node.Kind() == SyntaxKind.NamespaceDeclaration)
                    {
                        yield return GetIdentifierName(((NamespaceDeclarationSyntax)node).Name);
                    }

                    node = node.Parent;
                }
            }

            // Reverse puts the outermost namespace first. For namespace A containing namespace
            // B.C, the names are "A" and "B.C", which join to "A.B.C".
            var namespaceFullName = string.Join(".", Names().Reverse());

            // Yields every leading prefix of the dotted name, from shortest to longest.
            IEnumerable<string> GetNamespaces(string value)
            {
                string[] split = value.Split('.');
                // For "A.B.C" this yields "A", then "A.B", then "A.B.C".
                for (int i = 1; i <= split.Length; i++)
                {
                    yield return string.Join(".", split.Take(i));
                }
            }

            // ToArray runs the iterators once, here. With no enclosing namespace, the joined name
            // is empty and the result is a single empty string.
            return GetNamespaces(namespaceFullName).ToArray();
        }

        ////// <summary>
        ////// Obtains all the using name spaces.
        ////// </summary>
        ////// <param name="root">
        ////// The <c>SyntaxNode</c>
        ////// </param>
        ////// <returns>
        ////// Returns all using name spaces
        ////// </returns>
        public static IEnumerable<string> GetAllUsingDirectiveNamespaces(SyntaxNode root)
        {
            // Returns plain using directives and leaves out "using static" ones.
            return GetAllUsingDirectiveNamespaces(root, UsingDirectiveRetrievalMode.Using);
        }

        ////// <summary>
        ////// Obtains using static type names.
        ////// </summary>
        ////// <param name="root">
        ////// The <c>SyntaxNode</c>
        ////// </param>
        ////// <returns>
        ////// Return type names.
        ////// </returns>
        public static IEnumerable<string> GetUsingStaticTypeNames(SyntaxNode root)
        {
            // Returns only "using static" directives. The names are types, not namespaces.
            return GetAllUsingDirectiveNamespaces(root, UsingDirectiveRetrievalMode.UsingStatic);
        }

        ////// <summary>
        ////// Extracts the name from NameSyntax.
        ////// </summary>
        ////// <param name="node">
        ////// The node.
        ////// </param>
        ////// <returns>
        ////// The name of the <c>NameSyntax</c>
        ////// </returns>
        public static string GetIdentifierName(NameSyntax node)
        {
            // Builds a dotted name from identifier and qualified-name nodes by walking the left
            // side recursively.
            if (node is IdentifierNameSyntax)
            {
                return ((IdentifierNameSyntax)node).Identifier.Text;
            }

            if (node is QualifiedNameSyntax)
            {
                // For System.Collections.Generic, the left side is itself qualified, so the call
                // recurses and gives "System.Collections" + "." + "Generic".
                return GetIdentifierName(((QualifiedNameSyntax)node).Left) + "." + GetIdentifierName(((QualifiedNameSyntax)node).Right);
            }

            // Any other name form, such as a generic or alias-qualified name, falls back to the
            // node's source text.
            return node.GetText().ToString();
        }

        private static IEnumerable<string> GetAllUsingDirectiveNamespaces(
             SyntaxNode root,
             UsingDirectiveRetrievalMode mode)
        {
            // Visits the whole tree depth-first, in document order. Directives inside namespace
            // bodies are collected as well as those at file level.
            var result = new List<string>();

            void Collect(SyntaxNode node)
            {
                if (node is UsingDirectiveSyntax usingDirective)
                {
                    // A directive is static when it carries the static keyword. Directives with a
                    // global keyword are treated the same as plain ones.
                    var isUsingStaticDirective = usingDirective.StaticKeyword.Kind() != SyntaxKind.None;

                    bool shouldCollect;
                    switch (mode)
                    {
                        case UsingDirectiveRetrievalMode.Using:
                            shouldCollect = !isUsingStaticDirective;
                            break;
                        case UsingDirectiveRetrievalMode.UsingStatic:
                            shouldCollect = isUsingStaticDirective;
                            break;
                        default:
                            // Reached only by a mode value outside the two the enum declares.
                            throw new Exception();
                    }

                    if (shouldCollect)
                    {
                        // For an alias directive, Name is the aliased target, so the target name
                        // is collected rather than the alias.
                        result.Add(GetIdentifierName(usingDirective.Name));
                    }
                }

                // The climb continues into children whether or not the current node matched.
                // Recursion depth follows the depth of the tree.
                foreach (SyntaxNode child in node.ChildNodes())
                {
                    Collect(child);
                }
            }

            Collect(root);

            return result;
        }

        ////// <summary>
        ////// Obtains the class name.
        ////// </summary>
        ////// <param name="snode">
        ////// The <c>SyntaxNode</c>
        ////// </param>
        ////// <returns>
        ////// Returns The class NAme
        ////// </returns>
        private static string ClassNodeName(SyntaxNode snode)
        {
            // Climbs through Parent until it reaches a class, struct, interface or record, and
            // returns that type's identifier. Reaching the root gives an empty string.
            if (snode != null)
            {
                switch (snode.Kind())
                {
                    case SyntaxKind.ClassDeclaration:
                        var classDeclarationSyntax = (ClassDeclarationSyntax)snode;
                        if (classDeclarationSyntax != null)
                        {
                            return classDeclarationSyntax.Identifier.Text;
                        }

                        return string.Empty;
                    case SyntaxKind.StructDeclaration:
                        var structDeclarationSyntax = (StructDeclarationSyntax)snode;
                        if (structDeclarationSyntax != null)
                        {
                            return structDeclarationSyntax.Identifier.Text;
                        }

                        return string.Empty;
                    case SyntaxKind.InterfaceDeclaration:
                    case SyntaxKind.RecordDeclaration:
                        // These kinds are read through the shared TypeDeclarationSyntax base,
                        // which holds the identifier.
                        return ((TypeDeclarationSyntax)snode).Identifier.Text;
                    default:
                        // Any other kind, such as a method, field or enum, delegates to its
                        // parent. A member's name therefore resolves to its nearest enclosing
                        // type.
                        return ClassNodeName(snode.Parent);
                }
            }

            return string.Empty;
        }

        public static string GetNodeName(SyntaxNode snode)
        {
            // Returns the declared name for the kinds listed below and an empty string for any
            // other kind. It expects a non-null node, because unlike ClassNodeName it has no null
            // guard.
            switch (snode.Kind())
            {
                case SyntaxKind.ClassDeclaration:
                    var classDeclarationSyntax = (ClassDeclarationSyntax)snode;
                    if (classDeclarationSyntax != null)
                    {
                        return classDeclarationSyntax.Identifier.Text;
                    }

                    return string.Empty;

                // Constructor and destructor identifiers hold the type name, so both give the
                // class name.
                case SyntaxKind.ConstructorDeclaration:
                    var constructorDeclarationSyntax = (ConstructorDeclarationSyntax)snode;
                    if (constructorDeclarationSyntax != null)
                    {
                        return constructorDeclarationSyntax.Identifier.Text;
                    }

                    return string.Empty;

                case SyntaxKind.DelegateDeclaration:
                    var delegateDeclarationSyntax = (DelegateDeclarationSyntax)snode;
                    if (delegateDeclarationSyntax != null)
                    {
                        return delegateDeclarationSyntax.Identifier.Text;
                    }

                    return string.Empty;

                case SyntaxKind.DestructorDeclaration:
                    var destructorDeclarationSyntax = (DestructorDeclarationSyntax)snode;
                    if (destructorDeclarationSyntax != null)
                    {
                        return destructorDeclarationSyntax.Identifier.Text;
                    }

                    return string.Empty;

                case SyntaxKind.EnumDeclaration:
                    var enumDeclarationSyntax = (EnumDeclarationSyntax)snode;
                    if (enumDeclarationSyntax != null)
                    {
                        return enumDeclarationSyntax.Identifier.Text;
                    }

                    return string.Empty;

                case SyntaxKind.EventDeclaration:
                    var eventDeclarationSyntax = (EventDeclarationSyntax)snode;
                    if (eventDeclarationSyntax != null)
                    {
                        return eventDeclarationSyntax.Identifier.Text;
                    }

                    return string.Empty;

                case SyntaxKind.FieldDeclaration:
                    var fieldDeclarationSyntax = (FieldDeclarationSyntax)snode;
                    if (fieldDeclarationSyntax != null)
                    {
                        var fieldVariableNames = string.Empty;
                        // Joins every declarator in the field. For "int a, b;" the first pass
                        // stores "a" and the second gives "a , b".
                        for (int i = 0; i < fieldDeclarationSyntax.Declaration.Variables.Count; i++)
                        {
                            fieldVariableNames = fieldVariableNames != string.Empty
                                                   ? string.Format(
                                                       "{0} , {1}",
                                                       fieldVariableNames,
                                                       fieldDeclarationSyntax.Declaration.Variables[i].Identifier.Text)
                                                   : fieldDeclarationSyntax.Declaration.Variables[i].Identifier.Text;
                        }

                        return fieldVariableNames;
                    }

                    return string.Empty;

                case SyntaxKind.IndexerDeclaration:
                    var indexerDeclarationSyntax = (IndexerDeclarationSyntax)snode;
                    if (indexerDeclarationSyntax != null)
                    {
                        // Indexers have no identifier, so the keyword text "this" is returned.
                        return indexerDeclarationSyntax.ThisKeyword.Text;
                    }

                    return string.Empty;

                case SyntaxKind.InterfaceDeclaration:
                    var interfaceDeclarationSyntax = (InterfaceDeclarationSyntax)snode;
                    if (interfaceDeclarationSyntax != null)
                    {
                        return interfaceDeclarationSyntax.Identifier.Text;
                    }

                    return string.Empty;

                case SyntaxKind.MethodDeclaration:
                    var methodDeclarationSyntax = (MethodDeclarationSyntax)snode;
                    if (methodDeclarationSyntax != null)
                    {
                        return methodDeclarationSyntax.Identifier.Text;
                    }

                    return string.Empty;
                case SyntaxKind.NamespaceDeclaration:
                    var namespaceDeclarationSyntax = (NamespaceDeclarationSyntax)snode;
                    if (namespaceDeclarationSyntax != null)
                    {
                        // Namespace and using names are built by GetIdentifierName, so qualified
                        // names come back dotted.
                        return GetIdentifierName(namespaceDeclarationSyntax.Name);
                    }

                    return string.Empty;

                case SyntaxKind.Parameter:
                    var parameterSyntax = (ParameterSyntax)snode;
                    if (parameterSyntax != null)
                    {
                        return parameterSyntax.Identifier.Text;
                    }

                    return string.Empty;

                case SyntaxKind.PropertyDeclaration:
                    var propertyDeclarationSyntax = (PropertyDeclarationSyntax)snode;
                    if (propertyDeclarationSyntax != null)
                    {
                        return propertyDeclarationSyntax.Identifier.Text;
                    }

                    return string.Empty;

                case SyntaxKind.StructDeclaration:
                    var structDeclarationSyntax = (StructDeclarationSyntax)snode;
                    if (structDeclarationSyntax != null)
                    {
                        return structDeclarationSyntax.Identifier.Text;
                    }

                    return string.Empty;

                case SyntaxKind.UsingDirective:
                    var usingDirectiveSyntax = (UsingDirectiveSyntax)snode;
                    if (usingDirectiveSyntax != null)
                    {
                        return GetIdentifierName(usingDirectiveSyntax.Name);
                    }

                    return string.Empty;

                // Kinds not listed here, such as local variables or operators, give an empty
                // string.
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Tells the private collector whether to keep plain using directives or "using static"
        /// ones.
        /// </summary>
        private enum UsingDirectiveRetrievalMode
        {
            Using,
            UsingStatic,
        }
    }
}
