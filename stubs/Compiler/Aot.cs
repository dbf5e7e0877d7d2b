// Stand-in for the compiler library's ahead-of-time part: modules written as object files and a
// linker that joins them into one text library, with no real code generation or native linking.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Burst.Backend;
using Burst.Compiler.IL.Helpers;
using Mono.Cecil;

namespace Burst.Compiler.IL.Aot
{
    public class AotLinkerException : Exception
    {
        public AotLinkerException(string message) : base(message)
        {
        }
    }

    public sealed record FunctionImport(string AssemblyName, string FullTypePath, string MethodName);

    public sealed class FunctionExport
    {
        public FunctionExport(string linkName, MethodReference method)
        {
            LinkName = linkName;
            Method = method;
        }

        public string LinkName { get; }

        public MethodReference Method { get; set; }
    }

    public enum AotLinkOutputType
    {
        File,
    }

    public enum AotLinkOutputPathType
    {
        Absolute,
        FallBackSearch,
    }

    public sealed class AotLinkOutput
    {
        public AotLinkOutput(AotLinkOutputType outputType, string path, AotLinkOutputPathType pathType)
        {
            OutputType = outputType;
            Path = path;
            PathType = pathType;
        }

        public AotLinkOutputType OutputType { get; }

        public string Path { get; }

        public AotLinkOutputPathType PathType { get; }

        public string FileExtension => System.IO.Path.GetExtension(Path);

        /// <summary>Copies the file, or the whole folder, to the destination.</summary>
        public void CopyTo(string destination)
        {
            if (!Directory.Exists(Path))
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(destination)));
                File.Copy(Path, destination, true);
                return;
            }

            foreach (var file in Directory.GetFiles(Path, "*", SearchOption.AllDirectories))
            {
                new AotLinkOutput(OutputType, file, PathType).CopyTo(System.IO.Path.Combine(destination, System.IO.Path.GetRelativePath(Path, file)));
            }
        }
    }

    public sealed class AotModuleGroup
    {
        public AotModuleGroup(TargetCpu targetCpu)
        {
            TargetCpu = targetCpu;
        }

        public TargetCpu TargetCpu { get; }

        public List<AotModule> AotModules { get; } = new List<AotModule>();
    }

    public sealed class AotModule
    {
        private readonly BackendModule _module;
        private readonly AotCompilerOptions _options;

        public AotModule(ExtendedCompilerBackend backend, string targetMachine, BackendModule module, AotCompilerOptions options)
        {
            Backend = backend;
            TargetMachine = targetMachine;
            _module = module;
            _options = options;
        }

        public ExtendedCompilerBackend Backend { get; }

        public string TargetMachine { get; }

        public List<MethodReferenceWithLinkName> Methods { get; } = new List<MethodReferenceWithLinkName>();

        public string Id { get; set; }

        public AotModuleGroup Group { get; set; }

        public List<string> GlobalsModule { get; set; }

        /// <summary>The object file that <see cref="WriteModuleToDisk"/> wrote.</summary>
        public string ObjectFile { get; private set; }

        public static string GetOutputObjectFileName(string folder, string id, AotCompilerOptions options)
        {
            return Path.Combine(folder, id + "_" + options.Target + options.ObjectExtension);
        }

        /// <summary>In a library for several CPUs, each symbol is suffixed with its CPU.</summary>
        public void TransformSingleToMulti(bool multiCpu)
        {
            if (!multiCpu) return;
            foreach (var function in _module.Functions) function.Symbol += "_" + _options.Target;
        }

        public void WriteModuleToDisk(string folder)
        {
            ObjectFile = GetOutputObjectFileName(folder, Id, _options);
            File.WriteAllText(ObjectFile, _module.ToString());
        }
    }

    public sealed class AotCompiler
    {
        private string _intermediateOutputFolder;

        public AotCompiler(StandardCompilerBackend backend, AotCompilerOptions options)
        {
            Backend = backend;
        }

        public ExtendedCompilerBackend Backend { get; }

        /// <summary>Made on first use, so that a compiler that writes nothing leaves no folder.</summary>
        public string IntermediateOutputFolder => _intermediateOutputFolder ??= DirectoryUtil.CreateTemporaryDirectory(Path.GetTempPath(), "bcl");

        public static string DetermineLLVMBackend(AotCompilerOptions options) => StandardCompilerBackend.DefaultName;

        public void ValidateExternalToolChain(AotCompilerOptions options)
        {
            if (options.Platform != TargetPlatform.Android) return;
            var ndk = Environment.GetEnvironmentVariable("ANDROID_NDK_ROOT");
            if (string.IsNullOrEmpty(ndk) || !Directory.Exists(ndk))
            {
                throw new AotLinkerException("Unable to link for Android: the Android NDK was not found. Set ANDROID_NDK_ROOT to the folder of an installed NDK");
            }
        }

        /// <summary>
        /// Joins the object files of the modules into the library, or with --nolink copies them beside it.
        /// A library for several CPUs gets a dispatch line per link name.
        /// </summary>
        public List<AotLinkOutput> Link(List<AotModuleGroup> groups, string nameSuffix, AotCompilerOptions options, TextWriter output, TextWriter error)
        {
            var modules = groups.SelectMany(g => g.AotModules).OrderBy(m => int.Parse(m.Id)).ToList();
            var libraryPath = options.GetObjectOutputPath(nameSuffix);
            Directory.CreateDirectory(Path.GetDirectoryName(libraryPath));
            if (options.NoLink)
            {
                return modules.Select(module =>
                {
                    var objectPath = Path.ChangeExtension(libraryPath, null) + "_" + module.Id + options.ObjectExtension;
                    File.Copy(module.ObjectFile, objectPath, true);
                    return new AotLinkOutput(AotLinkOutputType.File, objectPath, AotLinkOutputPathType.Absolute);
                }).ToList();
            }

            ValidateExternalToolChain(options);
            var library = new StringBuilder("library " + string.Join(" ", groups.Select(g => g.TargetCpu)) + "\n");
            foreach (var module in modules) library.Append(File.ReadAllText(module.ObjectFile)).Append('\n');
            foreach (var global in modules.SelectMany(m => m.GlobalsModule).Distinct()) library.Append("global ").Append(global).Append('\n');
            if (groups.Count > 1)
            {
                foreach (var linkName in modules.SelectMany(m => m.Methods).Select(m => m.LinkName).Distinct())
                {
                    library.Append("dispatch ").Append(linkName).Append(' ').Append(string.Join(" ", groups.Select(g => linkName + "_" + g.TargetCpu))).Append('\n');
                }
            }

            File.WriteAllText(libraryPath, library.ToString());
            return new List<AotLinkOutput> { new AotLinkOutput(AotLinkOutputType.File, libraryPath, AotLinkOutputPathType.Absolute) };
        }

        public void Cleanup(AotCompilerOptions options)
        {
            if (_intermediateOutputFolder != null && Directory.Exists(_intermediateOutputFolder)) Directory.Delete(_intermediateOutputFolder, true);
        }
    }
}

namespace Burst.Burstc
{
    /// <summary>Stand-in for the other compiler front end: prints the arguments it received.</summary>
    public static class BurstcApp
    {
        public static void Start(string[] args)
        {
            Console.WriteLine("burstc:");
            foreach (var arg in args) Console.WriteLine(arg);
        }
    }
}
