// Stand-in for the compiler library's options: the base command-line options that bcl's own
// options build on, and the option parsing helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Burst.Backend;
using Burst.Compiler.IL.DebugInfo;
using Burst.Options;
using Unity.Burst;

namespace Burst.Options
{
    public static class OptionUtil
    {
        public static List<string> ParseSeparated(string name, string value, string separator)
        {
            var values = value.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (values.Count == 0) throw new OptionException($"Missing value for option --{name}", name);
            return values;
        }

        public static T ParseEnum<T>(string name, string value) where T : struct, Enum
        {
            if (Enum.TryParse(value, true, out T result) && Enum.IsDefined(result)) return result;
            throw new OptionException($"Invalid value `{value}` for option --{name} Expecting <{EnumToString<T>()}>", name);
        }

        public static string EnumToString<T>() where T : struct, Enum => string.Join("|", Enum.GetNames<T>());
    }
}

namespace Burst.Compiler.IL.DebugInfo
{
    public enum DebugInfoFormat
    {
        CodeView,
        Dwarf,
    }
}

namespace Burst.Compiler.IL
{
    public enum TargetPlatform
    {
        Windows,
        MacOS,
        Linux,
        Android,
    }

    /// <summary>The CPUs in the order of their features: a later one of a family runs the code of an earlier one.</summary>
    public enum TargetCpu
    {
        Auto,
        X86_SSE2,
        X86_SSE4,
        X64_SSE2,
        X64_SSE4,
        AVX,
        AVX2,
        ARMV7A_NEON32,
        ARMV8A_AARCH64,
    }

    public enum ObjectFormat
    {
        COFF,
        MachO,
        ELF,
    }

    [Flags]
    public enum DumpFlags
    {
        None = 0,
        IL = 1,
        Backend = 2,
    }

    public static class TargetCpuExtensions
    {
        public static bool IsCompatibleWithCompilationTarget(this TargetCpu cpu, TargetCpu target)
        {
            return Family(cpu) == Family(target) && cpu <= target;
        }

        private static TargetCpu Family(TargetCpu cpu) => cpu switch
        {
            TargetCpu.X86_SSE2 or TargetCpu.X86_SSE4 => TargetCpu.X86_SSE2,
            TargetCpu.X64_SSE2 or TargetCpu.X64_SSE4 or TargetCpu.AVX or TargetCpu.AVX2 => TargetCpu.X64_SSE2,
            _ => cpu,
        };
    }

    public class AssemblyDefinesDict : Dictionary<string, List<string>>
    {
    }

    public class NativeCompilerOptions
    {
        private OptionSet _optionSet;
        private AssemblyDefinesDict _assemblyDefines = new AssemblyDefinesDict();

        public TargetPlatform Platform { get; set; } = OperatingSystem.IsWindows() ? TargetPlatform.Windows : OperatingSystem.IsMacOS() ? TargetPlatform.MacOS : TargetPlatform.Linux;

        public List<TargetCpu> Targets { get; private set; } = new List<TargetCpu>();

        public TargetCpu Target { get; set; }

        public string BackendName { get; set; } = StandardCompilerBackend.DefaultName;

        public int Threads { get; set; }

        public int ActualThreads => Threads > 0 ? Threads : Environment.ProcessorCount;

        public bool LogTimings { get; set; }

        public FloatPrecision FloatPrecision { get; set; }

        public FloatMode FloatMode { get; set; }

        public OptimizeFor OptimizeFor { get; set; }

        public bool Debug { get; set; }

        public DebugInfoFormat DebugInfo { get; private set; }

        public DumpFlags DumpFlags { get; set; }

        public HashSet<DiagnosticId> DisableWarnings { get; private set; } = new HashSet<DiagnosticId>();

        public Action<DumpFlags, string> DynamicDump { get; set; }

        public Action<DiagnosticMessage> DynamicDiagnostic { get; set; }

        public List<string> PdbSearchPaths { get; private set; } = new List<string>();

        public string TargetFramework { get; set; }

        public AssemblyDefinesDict TakeAssemblyDefines()
        {
            var defines = _assemblyDefines;
            _assemblyDefines = new AssemblyDefinesDict();
            return defines;
        }

        public void UpdateDebugInfoFromPlatform()
        {
            DebugInfo = Platform == TargetPlatform.Windows ? DebugInfoFormat.CodeView : DebugInfoFormat.Dwarf;
        }

        public void ResetOptimizations()
        {
            FloatPrecision = default;
            FloatMode = default;
            OptimizeFor = default;
            Debug = false;
        }

        public virtual NativeCompilerOptions Clone()
        {
            var options = (NativeCompilerOptions)MemberwiseClone();
            options.Targets = new List<TargetCpu>(Targets);
            options.DisableWarnings = new HashSet<DiagnosticId>(DisableWarnings);
            options.PdbSearchPaths = new List<string>(PdbSearchPaths);
            return options;
        }

        public virtual void ConfigureOption(OptionSet options)
        {
            _optionSet = options;
            options.Add("platform=", $"Target platform <{OptionUtil.EnumToString<TargetPlatform>()}> Default: {Platform}", s => { Platform = OptionUtil.ParseEnum<TargetPlatform>("platform=", s); });
            options.Add("target=", $"Target CPUs <{OptionUtil.EnumToString<TargetCpu>()}>, separated by ; (specify multiple times for multiple CPUs)", s =>
            {
                Targets.AddRange(OptionUtil.ParseSeparated("target=", s, ";").Select(cpu => OptionUtil.ParseEnum<TargetCpu>("target=", cpu)));
                Target = Targets[0];
            });
            options.Add("backend=", $"Compiler backend. Default: {BackendName}", s => { BackendName = s; });
            options.Add("threads=", "Number of compiler threads. Default: the processor count", s => { Threads = int.Parse(s); });
            options.Add("log-timings", "Log the time of each compilation step", s => { LogTimings = true; });
            options.Add("float-precision=", $"Float precision <{OptionUtil.EnumToString<FloatPrecision>()}> Default: {FloatPrecision}", s => { FloatPrecision = OptionUtil.ParseEnum<FloatPrecision>("float-precision=", s); });
            options.Add("float-mode=", $"Float mode <{OptionUtil.EnumToString<FloatMode>()}> Default: {FloatMode}", s => { FloatMode = OptionUtil.ParseEnum<FloatMode>("float-mode=", s); });
            options.Add("optimize-for=", $"Optimize for <{OptionUtil.EnumToString<OptimizeFor>()}> Default: {OptimizeFor}", s => { OptimizeFor = OptionUtil.ParseEnum<OptimizeFor>("optimize-for=", s); });
            options.Add("debug", "Generate debug information", s => { Debug = true; });
            options.Add("dump=", $"Print compiler dumps <{OptionUtil.EnumToString<DumpFlags>()}>, separated by ;", s =>
            {
                foreach (var flag in OptionUtil.ParseSeparated("dump=", s, ";")) DumpFlags |= OptionUtil.ParseEnum<DumpFlags>("dump=", flag);
            });
        }

        public void Configure(string[] args)
        {
            if (_optionSet == null) ConfigureOption(new OptionSet());
            var unknown = _optionSet.Parse(args);
            if (unknown.Count > 0) throw new OptionException($"Unknown argument `{unknown[0]}`", unknown[0]);
        }

        public virtual void DumpTo(TextWriter writer)
        {
            var defaults = new NativeCompilerOptions();
            if (Platform != defaults.Platform) writer.WriteLine("--platform=" + Platform);
            if (Target != TargetCpu.Auto) writer.WriteLine("--target=" + Target);
            if (BackendName != defaults.BackendName) writer.WriteLine("--backend=" + BackendName);
            if (Threads != 0) writer.WriteLine("--threads=" + Threads);
            if (LogTimings) writer.WriteLine("--log-timings");
            if (FloatPrecision != default) writer.WriteLine("--float-precision=" + FloatPrecision);
            if (FloatMode != default) writer.WriteLine("--float-mode=" + FloatMode);
            if (OptimizeFor != default) writer.WriteLine("--optimize-for=" + OptimizeFor);
            if (Debug) writer.WriteLine("--debug");
            if (DumpFlags != DumpFlags.None) writer.WriteLine("--dump=" + DumpFlags.ToString().Replace(", ", ";"));
        }
    }
}

namespace Burst.Compiler.IL.Aot
{
    public class AotCompilerOptions : NativeCompilerOptions
    {
        public string Output { get; set; } = "lib_generated";

        public bool NoLink { get; set; }

        public string CacheDirectory { get; set; }

        public string GenerateLinkXml { get; set; }

        public bool IncludeRootAssemblyReferences { get; set; } = true;

        public ObjectFormat ObjectFormat { get; private set; }

        public string LibraryExtension => ObjectFormat switch { ObjectFormat.COFF => ".dll", ObjectFormat.MachO => ".dylib", _ => ".so" };

        public string ObjectExtension => ObjectFormat == ObjectFormat.COFF ? ".obj" : ".o";

        public void UpdateObjectFormatFromPlatform()
        {
            ObjectFormat = Platform switch
            {
                TargetPlatform.Windows => ObjectFormat.COFF,
                TargetPlatform.MacOS => ObjectFormat.MachO,
                _ => ObjectFormat.ELF,
            };
        }

        public string GetObjectOutputPath(string nameSuffix = null)
        {
            var output = Path.GetFullPath(Output);
            return Path.Combine(Path.GetDirectoryName(output), Path.GetFileName(output) + nameSuffix + LibraryExtension);
        }

        public override void ConfigureOption(OptionSet options)
        {
            base.ConfigureOption(options);
            options.Add("output=", "Path of the library to write, without its extension. Default: lib_generated", s => { Output = s; });
            options.Add("nolink", "Write the object files beside the output instead of linking a library", s => { NoLink = true; });
            options.Add("cache-directory=", "Folder of the cache of compiled libraries", s => { CacheDirectory = s; });
            options.Add("generate-link-xml=", "Write a linker XML of the functions that the compiled code imports to this file", s => { GenerateLinkXml = s; });
            options.Add("include-root-assembly-references=", "Also search the references of the root assemblies <true|false>. Default: true", s => { IncludeRootAssemblyReferences = bool.Parse(s); });
        }

        public override void DumpTo(TextWriter writer)
        {
            base.DumpTo(writer);
            if (Output != "lib_generated") writer.WriteLine("--output=" + Output);
            if (NoLink) writer.WriteLine("--nolink");
            if (CacheDirectory != null) writer.WriteLine("--cache-directory=" + CacheDirectory);
            if (GenerateLinkXml != null) writer.WriteLine("--generate-link-xml=" + GenerateLinkXml);
            if (!IncludeRootAssemblyReferences) writer.WriteLine("--include-root-assembly-references=false");
        }
    }
}
