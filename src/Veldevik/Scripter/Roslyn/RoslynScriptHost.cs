using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis.VisualBasic;

namespace Veldevik.Scripter.Roslyn
{
    /// <summary>
    /// Compiles the files of a script with Roslyn into an executable module with a portable PDB.
    /// </summary>
    public class RoslynScriptHost
    {
        private readonly ScriptSource source;
        private readonly ScriptLanguage language;

        public RoslynScriptHost(ScriptSource source, ScriptLanguage language)
        {
            this.source = source;
            this.language = language;
        }

        /// <summary>
        /// Gets or sets a value indicating whether compiling writes the modules to <see cref="ModulesDirectoryPath"/>.
        /// </summary>
        public bool GenerateModulesOnDisk { get; set; }

        /// <summary>
        /// Gets or sets the folder where the modules are written.
        /// </summary>
        public string ModulesDirectoryPath { get; set; }

        /// <summary>
        /// Gets a value indicating whether the last compilation succeeded.
        /// </summary>
        public bool Compiled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the last compilation failed.
        /// </summary>
        public bool CompileFailed { get; private set; }

        /// <summary>
        /// Gets the Roslyn compilation of the script's files.
        /// </summary>
        public Compilation Compilation { get; private set; }

        /// <summary>
        /// Gets the Roslyn workspace that holds the script's files.
        /// </summary>
        public Workspace Workspace { get; private set; }

        /// <summary>
        /// Gets the path of the executable module.
        /// </summary>
        public string ExecutableModulePath => Path.Combine(ModulesDirectoryPath ?? string.Empty, AssemblyName + ".exe");

        /// <summary>
        /// Files must not be empty, because the first file names the assembly and module:
        /// "Scripts/Main.vb" gives "Main" and "Main.exe".
        /// </summary>
        private string AssemblyName => Path.GetFileNameWithoutExtension(source.Files[0]);

        /// <summary>
        /// Compiles the script, writing the executable module and its PDB when <see cref="GenerateModulesOnDisk"/> is set.
        /// </summary>
        /// <returns><c>true</c> if the script compiled without errors.</returns>
        public bool Compile()
        {
            var isVisualBasic = language == ScriptLanguage.VisualBasic;
            // The assemblies that hold object, Uri and Enumerable in the running process always
            // come first. The script's own references follow them and are read when the
            // compilation is built.
            var references = new[] { typeof(object), typeof(System.Uri), typeof(Enumerable) }
                .Select(x => x.Assembly.Location).Concat(source.References)
                .Select(x => MetadataReference.CreateFromFile(x));
            // Debug optimisation keeps the emitted code matching the source lines for stepping.
            // Root namespace, global imports and the embedded VB runtime apply only to Visual
            // Basic. Every other language, Auto included, compiles as C#.
            CompilationOptions options = isVisualBasic
                ? new VisualBasicCompilationOptions(
                    OutputKind.ConsoleApplication,
                    rootNamespace: source.RootNamespace,
                    globalImports: source.Imports.Select(GlobalImport.Parse),
                    embedVbCoreRuntime: true,
                    optimizationLevel: OptimizationLevel.Debug)
                : (CompilationOptions)new CSharpCompilationOptions(OutputKind.ConsoleApplication, optimizationLevel: OptimizationLevel.Debug);

            var projectId = ProjectId.CreateNewId();
            // Documents keep full paths, which go into the PDB so a debugger can locate the
            // sources.
            var documents = source.Files.Select(Path.GetFullPath).Select(x => DocumentInfo.Create(
                DocumentId.CreateNewId(projectId),
                Path.GetFileName(x),
                loader: TextLoader.From(TextAndVersion.Create(SourceText.From(File.ReadAllText(x), Encoding.UTF8), VersionStamp.Create(), x)),
                filePath: x));
            // A fresh workspace is built on each compile, and the previous one is dropped.
            Workspace = new AdhocWorkspace();
            var project = ((AdhocWorkspace)Workspace).AddProject(ProjectInfo.Create(
                projectId,
                VersionStamp.Create(),
                AssemblyName,
                AssemblyName,
                isVisualBasic ? LanguageNames.VisualBasic : LanguageNames.CSharp,
                compilationOptions: options,
                documents: documents,
                metadataReferences: references));
            // Blocks until the compilation is ready, because Compile is synchronous.
            Compilation = project.GetCompilationAsync().Result;

            // Success depends only on errors, never on warnings. With modules on disk, Emit
            // decides it instead.
            var success = GenerateModulesOnDisk
                ? Emit()
                : !Compilation.GetDiagnostics().Any(x => x.Severity == DiagnosticSeverity.Error);
            // Both flags stay false until the first compile. After that, exactly one of them is
            // true.
            Compiled = success;
            CompileFailed = !success;
            return success;
        }

        /// <summary>
        /// Copies the assemblies the script references next to its executable module.
        /// </summary>
        public void CopyReferencedAssemblies()
        {
            foreach (var reference in source.References)
            {
                var target = Path.Combine(ModulesDirectoryPath, Path.GetFileName(reference));
                // Skips a reference that already sits in the modules folder, since File.Copy onto
                // the same file throws. ModulesDirectoryPath must be set here.
                if (!string.Equals(Path.GetFullPath(reference), Path.GetFullPath(target)))
                {
                    File.Copy(reference, target, true);
                }
            }
        }

        private bool Emit()
        {
            // The PDB is named after the module, so "Main.exe" gives "Main.pdb". Its path is also
            // recorded inside the module.
            var pdbPath = Path.ChangeExtension(ExecutableModulePath, ".pdb");
            // Emitting to memory first means nothing is written on failure, and earlier modules
            // stay in place.
            using (var peStream = new MemoryStream())
            using (var pdbStream = new MemoryStream())
            {
                var result = Compilation.Emit(
                    peStream,
                    pdbStream,
                    options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb, pdbFilePath: pdbPath));
                if (result.Success)
                {
                    Directory.CreateDirectory(ModulesDirectoryPath);
                    File.WriteAllBytes(ExecutableModulePath, peStream.ToArray());
                    File.WriteAllBytes(pdbPath, pdbStream.ToArray());
                }

                return result.Success;
            }
        }
    }
}
