/*
 * Gives the same scope information for Visual Basic source as the C# evaluator does for C#: the
 * enclosing "Type.Member" name and its parameters. It also builds fully qualified type and
 * namespace names. Nodes are resolved by climbing the Parent chain to the nearest Sub, Function or
 * Sub New block. FindParamNode reaches the parameter list inside that block's statement, and
 * ClassNodeName and GetAllEnclosingNamespaces supply the outer names.
 * GetAllImportsStatementNamespaces gathers the unaliased Imports of a whole tree. Every member is
 * static and keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.Roslyn
{
    public class ScopeEvaluatorVisualBasic
    {
        public static SyntaxTree ParseText(string fileName, string text)
        {
            return VisualBasicSyntaxTree.ParseText(text, null, fileName, Encoding.UTF8);
        }

        /// <summary>
        /// Appends to parameters without clearing it. After one method block's parameters are
        /// added, the climb goes on through the outer nodes. It ends early only when a method block
        /// has no parameter list, as in "Sub M" written without parentheses.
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
                if (kind == SyntaxKind.SubBlock ||
                    kind == SyntaxKind.FunctionBlock ||
                    kind == SyntaxKind.ConstructorBlock)
                {
                    var paramsNode = FindParamNode(node);
                    if (paramsNode != null && paramsNode.Kind() == SyntaxKind.ParameterList)
                    {
                        foreach (var param in paramsNode.ChildNodes())
                        {
                            var paramSyntax = param as ParameterSyntax;
                            if (paramSyntax != null)
                            {
                                // ModifiedIdentifier drops array or nullable modifiers, so "x() As
                                // Integer" is recorded under the name "x".
                                var name = paramSyntax.Identifier?.Identifier.Text;
                                // Without an As clause, type is null and the combined form reads
                                // "x As " with nothing after it.
                                var type = paramSyntax.AsClause?.Type?.ToString();
                                if (includeParamNames && includeParamTypes)
                                {
                                    parameters.Add(string.Format("{0} As {1}", name, type));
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
                    }
                    else
                    {
                        break;
                    }
                }

                node = node.Parent;
            }
        }

        /// <summary>
        /// Property accessors are separate block kinds, so a position inside a Get or Set gives an
        /// empty string. A constructor yields "Foo.New", and a method in a Module gives
        /// "ModuleName.M".
        /// </summary>
        public static string GetMethodName(SyntaxNode node)
        {
            while (node != null)
            {
                var kind = node.Kind();
                if (kind == SyntaxKind.SubBlock ||
                    kind == SyntaxKind.FunctionBlock ||
                    kind == SyntaxKind.ConstructorBlock)
                {
                    return string.Format("{0}.{1}", ClassNodeName(node),
                        GetNodeName(node));
                }

                node = node.Parent;
            }

            return string.Empty;
        }

        /// <summary>
        /// The last entry of the namespace list is the full namespace. Root "App", Namespace
        /// Foo.Bar and Class C give "App.Foo.Bar.C". With no namespace and no root the last entry
        /// is "", so only "C" is returned. Outside any method the result is null.
        /// </summary>
        public static string GetEnclosingTypeName(SyntaxNode node, string rootNamespace)
        {
            while (node != null)
            {
                var kind = node.Kind();
                if (kind == SyntaxKind.SubBlock ||
                    kind == SyntaxKind.FunctionBlock ||
                    kind == SyntaxKind.ConstructorBlock)
                {
                    var namespaceName = GetAllEnclosingNamespaces(node, rootNamespace).Last();
                    var className = ClassNodeName(node);
                    return string.IsNullOrEmpty(namespaceName) ? className : namespaceName + "." + className;
                }

                node = node.Parent;
            }

            return null;
        }

        /// <summary>
        /// Collects namespace blocks from the innermost outward and inserts each at the front, so
        /// the outermost comes first; the root namespace goes before all of them. The joined name
        /// is then split into cumulative prefixes: root "App" and Namespace Foo.Bar give "App",
        /// "App.Foo" and "App.Foo.Bar". With nothing collected, the result is a single empty
        /// string, never an empty sequence.
        /// </summary>
        public static IEnumerable<string> GetAllEnclosingNamespaces(SyntaxNode node, string rootNamespace)
        {
            var names = new List<string>();
            for (; node != null; node = node.Parent)
            {
                if (node is NamespaceBlockSyntax namespaceBlock)
                {
                    names.Insert(0, GetIdentifierName(namespaceBlock.NamespaceStatement.Name));
                }
            }

            if (!string.IsNullOrEmpty(rootNamespace))
            {
                names.Insert(0, rootNamespace);
            }

            var split = string.Join(".", names).Split('.');
            return Enumerable.Range(1, split.Length).Select(i => string.Join(".", split.Take(i))).ToArray();
        }

        /// <summary>
        /// Searches the whole tree in document order and keeps duplicates. Aliased clauses such as
        /// "Imports X = Y" are skipped, and XML namespace imports are a different clause type, so
        /// they are never matched.
        /// </summary>
        public static IEnumerable<string> GetAllImportsStatementNamespaces(SyntaxNode root)
        {
            return root.DescendantNodes().OfType<SimpleImportsClauseSyntax>()
                .Where(x => x.Alias == null)
                .Select(x => GetIdentifierName(x.Name))
                .ToArray();
        }

        /// <summary>
        /// Flattens qualified names recursively into dotted text. Any other name shape, such as a
        /// generic name, falls back to its own source text.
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
                return node.GetText().ToString();
            }
        }

        /// <summary>
        /// Namespace, enum, property, event and using blocks deliberately map to an empty string,
        /// as do all kinds not listed.
        /// </summary>
        public static string GetNodeName(SyntaxNode snode)
        {
            switch (snode.Kind())
            {
                case SyntaxKind.NamespaceBlock:
                    return string.Empty;
                case SyntaxKind.InterfaceBlock:
                    var intrf = (InterfaceBlockSyntax)snode;
                    if (intrf != null)
                        return intrf.InterfaceStatement.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.ClassBlock:
                    var cls = (ClassBlockSyntax)snode;
                    if (cls != null)
                        return cls.ClassStatement.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.StructureBlock:
                    var str = (StructureBlockSyntax)snode;
                    if (str != null)
                        return str.StructureStatement.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.EnumBlock:
                    return string.Empty;
                case SyntaxKind.PropertyBlock:
                    return string.Empty;
                case SyntaxKind.EventBlock:
                    return string.Empty;
                case SyntaxKind.FieldDeclaration:
                    var fd = (FieldDeclarationSyntax)snode;
                    if (fd != null)
                    {
                        string fieldName = string.Empty, name;
                        // Each declarator can hold several names. "Dim a, b As Integer, c As
                        // String" has the declarators [a, b] and [c], and they are joined into "a,
                        // b, c".
                        for (int i = 0; i < fd.Declarators.Count; i++)
                        {
                            name = string.Empty;
                            foreach (var id in fd.Declarators[i].Names)
                            {
                                name = name != string.Empty ? string.Format(
                                    "{0}, {1}", name, id.Identifier.Text) :
                                    id.Identifier.Text;
                            }

                            fieldName = fieldName != string.Empty ? string.Format(
                                "{0}, {1}", fieldName, name) : name;
                        }

                        return fieldName;
                    }

                    return string.Empty;
                case SyntaxKind.SubBlock:
                case SyntaxKind.FunctionBlock:
                    var md = (MethodBlockSyntax)snode;
                    if (md != null)
                        return md.SubOrFunctionStatement.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.ConstructorBlock:
                    var constructor = (ConstructorBlockSyntax)snode;
                    // Constructors have no identifier, so the keyword text "New" is used as their
                    // name.
                    if (constructor != null)
                        return constructor.SubNewStatement.NewKeyword.Text;

                    return string.Empty;
                case SyntaxKind.Parameter:
                    var param = (ParameterSyntax)snode;
                    if (param != null)
                        return param.Identifier.Identifier.Text;

                    return string.Empty;
                case SyntaxKind.UsingBlock:
                    return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// A method block keeps its parameter list inside its opening Sub, Function or Sub New
        /// statement. This descends into that statement, and only into the first such child. Null
        /// means the statement has no parentheses.
        /// </summary>
        private static SyntaxNode FindParamNode(SyntaxNode node)
        {
            foreach (var child in node.ChildNodes())
            {
                var kind = child.Kind();
                if (kind == SyntaxKind.ParameterList)
                {
                    return child;
                }
                else if (kind == SyntaxKind.SubStatement ||
                    kind == SyntaxKind.FunctionStatement ||
                    kind == SyntaxKind.SubNewStatement)
                {
                    return FindParamNode(child);
                }
            }

            return null;
        }

        /// <summary>
        /// Climbs to the nearest Class, Structure or Module block; every other kind, including
        /// interfaces and namespaces, is passed over. It returns an empty string if the root is
        /// passed without a match, and only the innermost type's name is ever returned.
        /// </summary>
        private static string ClassNodeName(SyntaxNode snode)
        {
            if (snode != null)
            {
                switch (snode.Kind())
                {
                    case SyntaxKind.ClassBlock:
                        var cls = (ClassBlockSyntax)snode;
                        if (cls != null)
                            return cls.ClassStatement.Identifier.Text;

                        return string.Empty;
                    case SyntaxKind.StructureBlock:
                        var str = (StructureBlockSyntax)snode;
                        if (str != null)
                            return str.StructureStatement.Identifier.Text;

                        return string.Empty;
                    case SyntaxKind.ModuleBlock:
                        var mdl = (ModuleBlockSyntax)snode;
                        if (mdl != null)
                            return mdl.ModuleStatement.Identifier.Text;

                        return string.Empty;
                    default:
                        return ClassNodeName(snode.Parent);
                }
            }

            return string.Empty;
        }
    }
}
