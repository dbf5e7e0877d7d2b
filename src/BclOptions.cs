/*
 * Holds the command-line settings for a compile run and fills them from parsed options.
 * ConfigureOption registers one callback per option, and most callbacks set a flag or append to a
 * list. The "group" option calls PushGroup, which moves the methods and types gathered so far into
 * a cloned BclOptions kept in Groups. The root instance keeps the shared settings and any entries
 * given after the last group. DumpTo writes the root and then each group back out as option lines.
 */
using System.Collections.Generic;
using System.IO;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Aot;
using Burst.Compiler.IL.Diagnostics;
using Burst.Options;

namespace Burst.Bcl;

public class BclOptions : AotCompilerOptions
{
    /// <summary>
    /// Set only on clones made by PushGroup; it makes DumpTo write a "--group" marker and skip the
    /// settings that only the root prints.
    /// </summary>
    private bool isGroup;
    /// <summary>
    /// A backing field is needed so the chunk-size callback can pass it straight to int.TryParse as
    /// an out argument.
    /// </summary>
    private int _chunkSize;

    public BclOptions()
    {
        Methods = new List<string>();
        AssemblyFolders = new List<string>();
        RootAssemblies = new List<string>();
        Assemblies = new List<string>();
        Types = new List<string>();
        Groups = new List<BclOptions>();
        // The chunk-size help text reads this default when ConfigureOption builds it, so it shows
        // 64 unless ChunkSize is changed first.
        ChunkSize = 64;
    }
    
    public List<string> Methods { get; private set; }

    public List<string> AssemblyFolders { get; private set; }
    
    public List<string> RootAssemblies { get; }
    
    public List<string> Types { get; private set; }

    public List<string> Assemblies { get; private set; }

    public List<BclOptions> Groups { get; private set; }

    public string MethodPrefix { get; private set; } = "";
    
    public string PatchedAssembliesOutputFolder { get; private set; }
    
    public string PinvokeNameToPatch { get; private set; }

    public bool OnlyStaticMethods { get; private set; }

    public bool Verbose { get; set; }

    public bool ValidateExternalToolChain { get; set; }

    public bool Warmup { get; set; }
    
    public int ChunkSize
    {
        get => _chunkSize;
        set => _chunkSize = value;
    }

    public bool EnableGuardAsserts { get; set; }

    public bool OnlyListMethods { get; set; }

    public BclOutputMode OutputMode { get; set; }

    /// <summary>
    /// Methods, AssemblyFolders, Types and Assemblies are copied into new lists, so a group keeps
    /// its entries when PushGroup later clears the originals. Groups starts empty, so a group never
    /// holds the groups gathered before it.
    /// </summary>
    public override NativeCompilerOptions Clone()
    {
        var options = (BclOptions)base.Clone();
        options.Methods = new List<string>(Methods);
        options.AssemblyFolders = new List<string>(AssemblyFolders);
        options.Types = new List<string>(Types);
        options.Assemblies = new List<string>(Assemblies);
        options.Groups = new List<BclOptions>();
        return options;
    }

    public override void ConfigureOption(OptionSet options)
    {
        base.ConfigureOption(options);

        options.Add("assembly-folder=", "Assembly folders (specify multiple times for multiple folders)", (s) => { AssemblyFolders.Add(s); });
        // The value goes to OptionUtil.ParseSeparated with ";" as the separator, and every item it
        // returns is appended. One option can therefore add several methods; type= works the same
        // way.
        options.Add("method=", "Full methodname with optional hash (separated by --)", (s) => { Methods.AddRange(OptionUtil.ParseSeparated("method=", s, ";")); });
        options.Add("type=", "A type to decompile all static public methods from. A hash will be generated for each method", (s) => { Types.AddRange(OptionUtil.ParseSeparated("type=", s, ";")); });
        options.Add("assembly=", "An assembly path to look for the type (specify multiple times for multiple paths)", (s) => { Assemblies.Add(s); });
        // Takes no value; each occurrence closes the current group through PushGroup.
        options.Add("group", "Start a new group of methods", (s) => { PushGroup(); });
        options.Add("verbose", "Display methods being compiled. Default: false", (s) => { Verbose = true; });
        options.Add("root-assembly=", "Root assembly for finding compile target methods (specify multiple times for multiple roots)", (s) => { RootAssemblies.Add(s); });
        options.Add("validate-external-tool-chain", "Don't attempt to build anything, just check that the current target and host are correctly configured for linking", (s) => { ValidateExternalToolChain = true; });
        options.Add("only-static-methods", "Compile only static methods and not Execute methods of job producer interfaces", (s) => { OnlyStaticMethods = true; });
        options.Add("method-prefix=", "Add a prefix to the names of generated methods", (s) => { MethodPrefix = s; });
        options.Add("chunk-size=", $"Number of methods to compile per threads working concurrently. Default is {ChunkSize}", (s) =>
        {
            // A failed parse leaves 0, and zero or negative values are raised to 1. For example,
            // "abc" and "-5" both give 1, while "128" gives 128.
            int.TryParse(s, out _chunkSize);
            if (_chunkSize < 1) _chunkSize = 1;
        });
        options.Add("enable-guard", $"Enable guard asserts. Default {EnableGuardAsserts}",
            (s) =>
            {
                EnableGuardAsserts = true;
                // These set static Guard state, so the effect reaches beyond this options object.
                Guard.EnableOnReleaseBuild = EnableGuardAsserts;
                Guard.Initialize();
            });
        
        // OptionUtil.ParseEnum turns the text into a BclOutputMode value.
        options.Add("output-mode=", $"Output mode <{OptionUtil.EnumToString<BclOutputMode>()}> Default: {OutputMode}", (s) => { OutputMode = OptionUtil.ParseEnum<BclOutputMode>("output-mode=", s); });
        options.Add("only-list-methods", $"Only list the methods to compile. Outputs like 'assembly.dll, method'. Default {OnlyListMethods}", (s) => { OnlyListMethods = true; });
        options.Add("warmup", $"Run a warmup pass of the compile to amortize the cost of the JIT Compile. Default {Warmup}", (s) => { Warmup = true; });
    }

    /// <summary>
    /// Snapshots the current Methods and Types into a new group, then clears them so later options
    /// start a fresh set. If both lists are empty it does nothing, so a leading or repeated
    /// "--group" adds no empty group. Cloning has to come before clearing, because Clone copies the
    /// lists the group keeps. For example, "--method=a --group --method=b" puts a in Groups[0] and
    /// leaves b on this instance.
    /// </summary>
    public void PushGroup()
    {
        if (Methods.Count == 0 && Types.Count == 0) return;
        var newGroup = (BclOptions)Clone();
        newGroup.isGroup = true;
        Groups.Add(newGroup);
        Methods.Clear();
        Types.Clear();
        ResetOptimizations();
    }

    /// <summary>
    /// Writes the options as command-line lines. A group writes "--group", then the base settings
    /// and its own methods and types. The root writes its own set, then its root-only settings,
    /// then each group in the order it was pushed.
    /// </summary>
    public override void DumpTo(TextWriter debugWriter)
    {
        if (isGroup) debugWriter.WriteLine("--group");
        
        base.DumpTo(debugWriter);
        
        foreach (var method in Methods)
        {
            debugWriter.WriteLine("--method=" + method);
        }

        foreach (var type in Types)
        {
            debugWriter.WriteLine("--type=" + type);
        }

        // The settings below are written for the root only; groups skip them even though Clone
        // copied some of them.
        if (!isGroup)
        {
            foreach (var item in RootAssemblies)
            {
                debugWriter.WriteLine("--root-assembly=" + item);
            }

            foreach (var folder in AssemblyFolders)
            {
                debugWriter.WriteLine("--assembly-folder=" + folder);
            }

            foreach (var asm in Assemblies)
            {
                debugWriter.WriteLine("--assembly=" + asm);
            }

            if (!string.IsNullOrEmpty(PatchedAssembliesOutputFolder))
                debugWriter.WriteLine("--patched-assemblies-output-folder=" + PatchedAssembliesOutputFolder);
            if (!string.IsNullOrEmpty(PinvokeNameToPatch))
                debugWriter.WriteLine("--pinvoke-name-to-patch=" + PinvokeNameToPatch);

            if (Verbose)
                debugWriter.WriteLine("--verbose");

            if (ValidateExternalToolChain)
                debugWriter.WriteLine("--validate-external-tool-chain");

            if (OnlyStaticMethods)
                debugWriter.WriteLine("--only-static-methods");
            if (MethodPrefix != "")
                debugWriter.WriteLine("--method-prefix=" + MethodPrefix);

            // The default mode is left out, so a mode is written only when it was chosen.
            if (OutputMode != BclOutputMode.Default)
                debugWriter.WriteLine("--output-mode=" + OutputMode);

            foreach (var group in Groups)
            {
                group.DumpTo(debugWriter);
            }
        }
    }
}
