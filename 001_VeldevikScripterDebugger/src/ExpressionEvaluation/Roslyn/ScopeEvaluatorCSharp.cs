/*
 * Finds the method that encloses a position in C# source and describes it as text: a "Type.Member"
 * name and an optional list of parameter strings. ParseText builds a syntax tree. A caller picks a
 * node from that tree and passes it to GetMethodName and ProcessMethodParams, and both climb the
 * Parent chain to the nearest method, constructor or destructor declaration. GetMethodName joins
 * the type name from ClassNodeName with the member name from GetNodeName. GetIdentifierName turns
 * qualified names into dotted text. Every member is static and nothing is stored between calls, so
 * the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.Roslyn
{
    public class ScopeEvaluatorCSharp
    {
        /// <summary>
        /// Parses with default parse options and records fileName as the tree's path, so positions
        /// and diagnostics refer to that file; UTF-8 is the encoding attached to the resulting
        /// source text.
        /// </summary>
        public static SyntaxTree ParseText(string fileName, string text)
        {
            return CSharpSyntaxTree.ParseText(text, null, fileName, Encoding.UTF8);
        }

        /// <summary>
        /// Appends to parameters and never clears it, so a reused list keeps earlier entries. Only
        /// the nearest enclosing method, constructor or destructor is used. Lambdas, local
        /// functions, accessors and other nodes do not stop the climb. If no such ancestor exists,
        /// nothing is added.
        /// </summary>
        public static void ProcessMethodParams(
            SyntaxNode node,
            IList<string> parameters,
            bool includeParamNames,
            bool includeParamTypes)
        {
            while (node != null)
            {
                var kind = node.Kind();
                if (kind == SyntaxKind.MethodDeclaration ||
                    kind == SyntaxKind.ConstructorDeclaration ||
                    kind == SyntaxKind.DestructorDeclaration)
                {
                    foreach (var child in node.ChildNodes())
                    {
                        if (child.Kind() == SyntaxKind.ParameterList)
                        {
                            foreach (var param in child.ChildNodes())
                            {
                                var paramSyntax = param as ParameterSyntax;
                                if (paramSyntax != null)
                                {
                                    string name = paramSyntax.Identifier.Text;
                                    // A parameter can have no type, for example in the __arglist
                                    // form; the type is then null, and the combined format below
                                    // gives " name" with a leading space.
                                    string type = (paramSyntax.Type == null) ? null :
                                        paramSyntax.Type.ToString();
                                    // With both flags, "void M(int a, string b)" yields "int a"
                                    // and "string b". With neither flag, no entry is added, even
                                    // though a parameter was found.
                                    if (includeParamNames && includeParamTypes)
                                    {
                                        parameters.Add(string.Format(
                                            "{0} {1}", type, name));
                                    }
                                    else if (includeParamNames)
                                    {
                                        parameters.Add(name);
                                    }
                                    else if (includeParamTypes)
                                    {
                                        parameters.Add(type);
                                    }
                                }
                            }

                            // Only the first ParameterList child belongs to the declaration
                            // itself, so the search stops after it.
                            break;
                        }
                    }

                    // Stops the climb at the first matching declaration, so outer members never
                    // contribute parameters.
                    break;
                }

                node = node.Parent;
            }
        }

        /// <summary>
        /// Returns "Type.Member" for the nearest method, constructor or destructor, or an empty
        /// string outside all of them. Constructors and destructors give "Foo.Foo", because their
        /// identifier is the type name. A member with no enclosing type gives ".M".
        /// </summary>
        public static string GetMethodName(SyntaxNode node)
        {
            while (node != null)
            {
                var kind = node.Kind();
                if (kind == SyntaxKind.MethodDeclaration ||
                    kind == SyntaxKind.ConstructorDeclaration ||
                    kind == SyntaxKind.DestructorDeclaration)
                {
                    // ClassNodeName starts at the member node itself and takes the innermost type,
                    // so a method M in class Inner nested in Outer gives "Inner.M", not
                    // "Outer.Inner.M".
                    return string.Format("{0}.{1}", ClassNodeName(node), GetNodeName(node));
                }

                node = node.Parent;
            }

            return string.Empty;
        }

        /// <summary>
        /// Recursion handles names of any depth: System.Collections.Generic is
        /// QualifiedName(QualifiedName(System, Collections), Generic) and comes out as
        /// "System.Collections.Generic".
        /// </summary>
        public static string GetIdentifierName(NameSyntax node)
        {
            if (node is IdentifierNameSyntax)
            {
                return ((IdentifierNameSyntax)node).Identifier.Text;
            }
            else if (node is QualifiedNameSyntax)
            {
                return GetIdentifierName(((QualifiedNameSyntax)node).Left) +
                    "." + GetIdentifierName(((QualifiedNameSyntax)node).Right);
            }
            else
            {
                // Other name shapes, such as generic or alias-qualified names, fall back to the
                // node's own source text and are not split further.
                return node.GetText().ToString();
            }
        }

        /// <summary>
        /// Maps a declaration or parameter node to a short display name; any kind not listed gives
        /// an empty string. The kind checked by the switch decides which syntax class the node is
        /// cast to.
        /// </summary>
        public static string GetNodeName(SyntaxNode snode)
        {
            switch (snode.Kind())
            {
                case SyntaxKind.UsingDirective:
                    var directive = (UsingDirectiveSyntax)snode;
                    if (directive != null)
                    {
                        return GetIdentifierName(directive.Name);
                    }

                    return string.Empty;
                case SyntaxKind.NamespaceDeclaration:
                    var nsp = (NamespaceDeclarationSyntax)snode;
                    if (nsp != null)
                        return GetIdentifierName(nsp.Name);

                    return string.Empty;
                case SyntaxKind.InterfaceDeclaration:
                    var intrface = (InterfaceDeclarationSyntax)snode;
                    if (intrface != null)
                        return intrface.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.ClassDeclaration:
                    var cls = (ClassDeclarationSyntax)snode;
                    if (cls != null)
                        return cls.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.StructDeclaration:
                    var struc = (StructDeclarationSyntax)snode;
                    if (struc != null)
                        return struc.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.DelegateDeclaration:
                    var dlg = (DelegateDeclarationSyntax)snode;
                    if (dlg != null)
                        return dlg.Identifier.Text;

                    return string.Empty;
                // The destructor's identifier is the token after the tilde, so "~Foo()" yields
                // "Foo".
                case SyntaxKind.DestructorDeclaration:
                    var destructor = (DestructorDeclarationSyntax)snode;
                    if (destructor != null)
                        return destructor.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.EnumDeclaration:
                    var enm = (EnumDeclarationSyntax)snode;
                    if (enm != null)
                        return enm.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.ConstructorDeclaration:
                    var ctorDecl = (ConstructorDeclarationSyntax)snode;
                    if (ctorDecl != null)
                        return ctorDecl.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.MethodDeclaration:
                    var md = (MethodDeclarationSyntax)snode;
                    if (md != null)
                        return md.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.PropertyDeclaration:
                    var pd = (PropertyDeclarationSyntax)snode;
                    if (pd != null)
                        return pd.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.EventDeclaration:
                    var ed = (EventDeclarationSyntax)snode;
                    if (ed != null)
                        return ed.Identifier.Text;

                    return string.Empty;
                // Indexers have no identifier, so the keyword text "this" serves as their name.
                case SyntaxKind.IndexerDeclaration:
                    var id = (IndexerDeclarationSyntax)snode;
                    if (id != null)
                        return id.ThisKeyword.Text;

                    return string.Empty;
                case SyntaxKind.FieldDeclaration:
                    var fd = (FieldDeclarationSyntax)snode;
                    if (fd != null)
                    {
                        string fieldName = string.Empty;
                        // Joins every declarator of one field statement: "int a, b, c;" gives "a ,
                        // b , c", with the spacing set by the format string.
                        for (int i = 0; i < fd.Declaration.Variables.Count; i++)
                            fieldName = fieldName != string.Empty ? string.Format(
                                "{0} , {1}", fieldName, fd.Declaration.Variables[i].Identifier.Text) :
                                fd.Declaration.Variables[i].Identifier.Text;

                        return fieldName;
                    }

                    return string.Empty;
                case SyntaxKind.Parameter:
                    var param = (ParameterSyntax)snode;
                    if (param != null)
                        return param.Identifier.Text;

                    return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Climbs from snode until it reaches a class, struct, interface or record declaration and
        /// returns that type's name; it returns an empty string when the root is passed without a
        /// match. Enums, namespaces and every other kind are skipped over.
        /// </summary>
        private static string ClassNodeName(SyntaxNode snode)
        {
            if (snode != null)
            {
                switch (snode.Kind())
                {
                    case SyntaxKind.ClassDeclaration:
                        var cls = (ClassDeclarationSyntax)snode;
                        if (cls != null)
                            return cls.Identifier.Text;

                        return string.Empty;
                    case SyntaxKind.StructDeclaration:
                        var str = (StructDeclarationSyntax)snode;
                        if (str != null)
                            return str.Identifier.Text;

                        return string.Empty;
                    case SyntaxKind.InterfaceDeclaration:
                    // Both kinds derive from TypeDeclarationSyntax, so one shared cast reads the
                    // identifier for either.
                    case SyntaxKind.RecordDeclaration:
                        return ((TypeDeclarationSyntax)snode).Identifier.Text;
                    default:
                        return ClassNodeName(snode.Parent);
                }
            }

            return string.Empty;
        }
    }
}
