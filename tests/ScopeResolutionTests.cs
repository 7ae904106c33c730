/*
 * Tests for the debugger's ScopeResolutionService, which maps a file and a position to the
 * enclosing method and its parameters, the enclosing type, the namespace prefixes in scope and the
 * using-static types. Positions are Points taken as column X and zero-based line Y, hence
 * Line(marker) - 1 with the 1-based marker lines. C# and Visual Basic scripts cover nested types,
 * interface methods with bodies, records and VB modules. Further tests check that parsed files are
 * cached until Reset and how paths are made relative to the script folder.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace Veldevik.Scripter.Debugger.Tests
{
    public class ScopeResolutionTests
    {
        private const string CSharpScript = @"using System;
using static System.Math;
namespace Demo.Tools
{
    class Calculator
    {
        int Add(int a, string b)
        {
            return a; //@inside
        }

        class Memory
        {
            static int Recall() { return 0; } //@nested
        }
    }

    interface IShape
    {
        double Area() { return 0; } //@interface
    }

    record Size(int Width)
    {
        int Twice() { return Width * 2; } //@record
    }
}
";

        [Fact]
        public void ResolvesTheScopeOfAPositionInACSharpFile()
        {
            using (var session = new ScriptSession(CSharpScript))
            {
                var service = session.Debugger.ScopeResolutionService;
                // Line("inside") is 9, so Y = 8 is the zero-based line of return a; column 12 is
                // where that statement starts.
                var position = new Point(12, session.Line("inside") - 1);
                var parameters = new List<string>();

                // The method name is given as type.method without the namespace, and the parameter
                // list is filled with each parameter's declared type and name.
                Assert.Equal("Calculator.Add", service.GetMethodName(session.File, position, parameters));
                Assert.Equal(new[] { "int a", "string b" }, parameters);
                Assert.Equal("Demo.Tools.Calculator", service.GetEnclosingTypeName(session.File, position));
                // Each level of the enclosing namespace (Demo and Demo.Tools) is listed along with
                // the using directive System; the using static import appears only in the next
                // call.
                Assert.Equal(new[] { "Demo", "Demo.Tools", "System" }, service.GetDirectlyAvailableTypePrefixes(session.File, position));
                Assert.Equal(new[] { "System.Math" }, service.GetUsingStaticTypeNames(session.File));
                Assert.Equal("Script.cs", service.GetRelativeFilePath(session.File));
                // A nested type is named with a plus sign between outer and inner type, as
                // reflection names it.
                Assert.Equal("Demo.Tools.Calculator+Memory", service.GetEnclosingTypeName(session.File, new Point(30, session.Line("nested") - 1)));
                Assert.Equal("IShape.Area", service.GetMethodName(session.File, new Point(30, session.Line("interface") - 1), null));
                Assert.Equal("Demo.Tools.Size", service.GetEnclosingTypeName(session.File, new Point(30, session.Line("record") - 1)));
                Assert.Null(service.GetEnclosingTypeName(session.File, new Point(0, 100)));
                Assert.Empty(service.GetDirectlyAvailableTypePrefixes(session.File, new Point(0, 100)));
            }
        }

        [Fact]
        public void ResolvesTheScopeOfAPositionInAVisualBasicFile()
        {
            const string script = @"Imports System.Text
Namespace Tools
    Class Calculator
        Function Add(a As Integer, b As String) As Integer
            Return a '@inside
        End Function
    End Class

    Module Helpers
        Sub Show()
            Console.WriteLine() '@module
        End Sub
    End Module
End Namespace
";
            // RootNamespace is put in front of the file's own namespaces, and the project-level
            // Imports add System beside the file's Imports System.Text.
            var source = new ScriptSource { RootNamespace = "Root", Imports = new[] { "System" } };
            using (var session = new ScriptSession(script, ScriptLanguage.VisualBasic, source))
            {
                var service = session.Debugger.ScopeResolutionService;
                var position = new Point(12, session.Line("inside") - 1);
                var parameters = new List<string>();

                Assert.Equal("Calculator.Add", service.GetMethodName(session.File, position, parameters));
                Assert.Equal(new[] { "a As Integer", "b As String" }, parameters);
                Assert.Equal("Root.Tools.Calculator", service.GetEnclosingTypeName(session.File, position));
                Assert.Equal(new[] { "Root", "Root.Tools", "System", "System.Text" }, service.GetDirectlyAvailableTypePrefixes(session.File, position));
                Assert.Empty(service.GetUsingStaticTypeNames(session.File));
                // A method in a VB Module is named after the module, and the module counts as the
                // enclosing type under the root namespace.
                Assert.Equal("Helpers.Show", service.GetMethodName(session.File, new Point(12, session.Line("module") - 1), null));
                Assert.Equal("Root.Tools.Helpers", service.GetEnclosingTypeName(session.File, new Point(12, session.Line("module") - 1)));
            }
        }

        [Fact]
        public void ParsedFilesAreKeptUntilReset()
        {
            using (var session = new ScriptSession(CSharpScript))
            {
                var service = session.Debugger.ScopeResolutionService;
                var position = new Point(12, session.Line("inside") - 1);
                // The first call parses the file and keeps the result; the rewrite after it
                // renames Add to Sum on disk only.
                service.GetMethodName(session.File, position, null);
                File.WriteAllText(session.File, CSharpScript.Replace("Add", "Sum"));

                // Still Add: the cached parse is used until Reset drops it.
                var beforeReset = service.GetMethodName(session.File, position, null);
                service.Reset();

                Assert.Equal("Calculator.Add", beforeReset);
                Assert.Equal("Calculator.Sum", service.GetMethodName(session.File, position, null));
            }
        }

        [Fact]
        public void FilesOutsideTheScriptFolderKeepTheirPath()
        {
            using (var session = new ScriptSession(CSharpScript))
            {
                var service = session.Debugger.ScopeResolutionService;
                var inner = Path.Combine(session.Folder, "Sub", "Helper.cs");
                var outer = Path.Combine(Path.GetTempPath(), "Other.cs");

                // A file under the session folder is returned relative to that folder, and one
                // outside it keeps its full path.
                Assert.Equal(Path.Combine("Sub", "Helper.cs"), service.GetRelativeFilePath(inner));
                Assert.Equal(outer, service.GetRelativeFilePath(outer));
                // A .txt path that was never written gives an empty method name rather than an
                // exception.
                Assert.Equal(string.Empty, service.GetMethodName(Path.Combine(session.Folder, "Notes.txt"), new Point(0, 0), null));
            }
        }
    }
}
