/*
 * Drives ahead-of-time compilation of .NET methods into native libraries. The constructor loads
 * the input assemblies and opens a hash cache. GetMethodsToCompile turns the options into library
 * requests, each holding method groups split by target CPU. CompileAndLink hands these requests to
 * library threads. Each library thread splits its request into chunked compiler requests for its
 * own compiler threads, gathers the compiled modules or cache hits, and links them. Requests and
 * results pass between threads through BlockingCollection queues, and exceptions raised on worker
 * threads come back inside result objects to be rethrown on the caller's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Burst.Backend;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using Smash;
using Unity.Burst;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Aot;
using Burst.Compiler.IL.DebugInfo;
using Burst.Compiler.IL.Diagnostics;
using Burst.Compiler.IL.Helpers;
using Burst.Compiler.IL.Hashing.CacheRuntime;

namespace Burst.Bcl
{
    public partial class BclApp : MustDispose
    {
        /// <summary>
        /// Root loader. It holds the search directories from the options and from each loaded
        /// assembly. Compiler threads copy these directories into their own loaders, and lock on
        /// this loader when they re-resolve exported methods.
        /// </summary>
        private readonly AssemblyLoader _assemblyLoader;
        /// <summary>
        /// Built last in the constructor over the Hashes subfolder of the cache directory. It is
        /// handed to every compiler thread and disposed in Dispose.
        /// </summary>
        private readonly HashCacheAssemblyStore _hashCacheAssemblyStore;
        /// <summary>
        /// Assemblies named in Options.Assemblies, kept in option order; FindMethods searches them
        /// in that order and stops at the first one that defines a requested type.
        /// </summary>
        private readonly List<AssemblyDefinition> _loadedAssemblies;
        /// <summary>
        /// Obtained from the singleton keyed by the backend name. Library and compiler threads
        /// build their own AotCompiler instances from its NextBackend chain.
        /// </summary>
        private readonly StandardCompilerBackend _backend;
        private readonly AotCompiler _aotCompiler;
        private readonly PortablePdbCache _pdbCache;
        private AssemblyDefinesDict _assemblyDefines;

        /// <summary>
        /// The order of the steps matters. Search folders are added before any assembly is
        /// resolved. Assemblies are loaded before the object format is derived. The hash cache is
        /// opened last, over a cache directory that exists by then.
        /// </summary>
        public BclApp(BclOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));

            Options = options;
            _assemblyDefines = Options.TakeAssemblyDefines();
            // We should already have validated the compiler options before, so we can safely call
            // here the singleton instance
            _backend = StandardCompilerBackend.GetSingleton(options.BackendName);
            _aotCompiler = new AotCompiler(_backend, options);
            _pdbCache = new PortablePdbCache(options.PdbSearchPaths);
            _assemblyLoader = new AssemblyLoader(_pdbCache);
            _loadedAssemblies = new List<AssemblyDefinition>();

            // We need to load debug symbols if we patch method bodies
            if (Options.PatchedAssembliesOutputFolder != null) _assemblyLoader.LoadDebugSymbols = true;

            foreach (var folder in Options.AssemblyFolders)
            {
                // Each folder is resolved against the current directory. Path.Combine returns the
                // second path unchanged when it is rooted, so absolute folders pass through as
                // given.
                var path = Path.GetFullPath(SafePathCombine(Environment.CurrentDirectory, folder));
                _assemblyLoader.AddSearchDirectory(path);
            }

            foreach (var assembly in Options.Assemblies)
            {
                // Each assembly also contributes its own directory as a search path, so later
                // assemblies and references can resolve from the folders of earlier ones.
                LoadAssembly(assembly, _loadedAssemblies);
            }

            Options.UpdateObjectFormatFromPlatform();

            // With no cache directory in the options, a new temporary directory under the system
            // temp path is used for the hashes.
            var cacheDirectory = Options.CacheDirectory ?? DirectoryUtil.CreateTemporaryDirectory(Path.GetTempPath(), "cache");

            var cacheHashDirectory = Path.Combine(cacheDirectory, "Hashes");

            var hashCacheLoader = new HashCacheLoader(cacheHashDirectory, options.TargetFramework);

            _hashCacheAssemblyStore = new HashCacheAssemblyStore(hashCacheLoader, assemblyState => null);
        }

        public sealed override void Dispose()
        {
            // Null-conditional, so disposal still reaches the base class if construction threw
            // before the store was assigned.
            _hashCacheAssemblyStore?.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// Resolves by assembly name rather than by opening the file directly. Adding the file's
        /// directory first makes that lookup find it. The definition is appended to the given list
        /// and also returned.
        /// </summary>
        private AssemblyDefinition LoadAssembly(string assembly, List<AssemblyDefinition> destination)
        {
            var fullPathAssembly = Path.GetFullPath(SafePathCombine(Environment.CurrentDirectory, assembly));
            var directory = Path.GetDirectoryName(fullPathAssembly);
            _assemblyLoader.AddSearchDirectory(directory);

            // Only the file name is kept: an input such as Lib/Foo.dll becomes the name Foo, and
            // an extension other than .dll or .exe stays part of the name.
            var name = AssemblyNameReference.Parse(DirectoryUtil.GetFileNameWithoutDllExeIfPresent(assembly));
            var definition = _assemblyLoader.Resolve(name);

            destination.Add(definition);

            return definition;
        }

        /// <summary>
        /// Depth-first walk over every module's references, keyed by simple assembly name, so two
        /// references to Foo with different versions share one loaded definition.
        /// </summary>
        private void LoadAllAssemblyReferences(AssemblyDefinition asmDef, Dictionary<string, AssemblyDefinition> visited)
        {

            foreach (var module in asmDef.Modules)
            {
                if (!module.HasAssemblyReferences) continue;
                foreach (var reference in module.AssemblyReferences)
                {
                    // Windows Runtime references are skipped and never resolved.
                    if (reference.IsWindowsRuntime) continue;

                    // If we have already visited this assembly, then we don't try to reload it
                    // Fix the version instead with the one we already loaded
                    if (visited.TryGetValue(reference.Name, out AssemblyDefinition alreadyVisited))
                    {
                        // The reference is rewritten in place, so later lookups through it ask for
                        // the version that was actually loaded.
                        reference.Version = alreadyVisited.Name.Version;
                        continue;
                    }

                    try
                    {
                        var referenceAsmDef = _assemblyLoader.Resolve(reference);
                        // Recorded before recursing, so a cycle such as A referencing B and B
                        // referencing A stops at the visited check instead of recursing forever.
                        visited.Add(reference.Name, referenceAsmDef);

                        LoadAllAssemblyReferences(referenceAsmDef, visited);
                    }
                    catch (AssemblyResolutionException ex)
                    {
                        // Otherwise don't try to compile ref assemblies
                        Console.WriteLine("Warning: " + ex.Message);
                    }
                }
            }
        }

        public BclOptions Options { get; }

        /// <summary>
        /// Builds the requests in one of two modes. Root-assembly mode delegates to
        /// FindExecuteMethods and may return several libraries. Explicit mode returns one library
        /// whose groups come from the option groups, or from the top-level options when there are
        /// no groups.
        /// </summary>
        private List<LibraryCompilationRequest> GetMethodsToCompileBeforeDynamicDispatch()
        {
            if (Options.RootAssemblies.Count > 0)
            {
                // Root assemblies exclude every explicit selector. Setting any of groups,
                // assemblies, methods or types together with roots throws before any search
                // happens.
                if (Options.Groups.Count > 0 || Options.Assemblies.Count > 0 || Options.Methods.Count > 0 ||
                    Options.Types.Count > 0)
                {
                    throw new BclAppException(
                        "Specifying both assembly roots and explicit methods/types at the same time is not allowed.");
                }

                var requests = FindExecuteMethods(Options.RootAssemblies, Options.IncludeRootAssemblyReferences);

                // Log the methods to compile and to witch hash name
                try
                {
                    // Logging is on when the UNITY_BURST_DEBUG variable exists at all, whatever
                    // its value, even empty. The file goes to Logs/burst_bcl.log under the current
                    // directory and is overwritten on each run.
                    bool isLogEnabled = Environment.GetEnvironmentVariable("UNITY_BURST_DEBUG") != null;

                    if (isLogEnabled)
                    {
                        var logDirectory = Path.Combine(Environment.CurrentDirectory, "Logs");
                        var logFile = Path.Combine(logDirectory, "burst_bcl.log");

                        if (!Directory.Exists(logDirectory))
                        {
                            Directory.CreateDirectory(logDirectory);
                        }

                        var text = new StringWriter();
                        Options.DumpTo(text);

                        text.WriteLine();
                        text.WriteLine("Resolved methods:");
                        // Each line joins the encoded method and its link name with "--", the same
                        // form DecodeMethod splits. The lines are sorted so the log does not
                        // depend on discovery order.
                        foreach (var method in requests.SelectMany(l => l.MethodGroups).SelectMany(g => g.Methods).Select(m => m.MethodReference.FullyResolve().EncodeMethodToString() + "--" + m.LinkName).OrderBy(x => x))
                        {
                            text.WriteLine(method);
                        }
                        
                        File.WriteAllText(logFile, text.ToString());
                    }
                }
                catch (Exception)
                {
                    // We cannot fail if we can't log
                }

                return requests;
            }

            // Create a request for this BCL compilation
            var libraryCompilationRequest = new LibraryCompilationRequest();

            // Each option group becomes one MethodGroup carrying its own options. Duplicate link
            // names within a group are dropped by AddMethods.
            var optionsGroup = Options.Groups.Count > 0 ? new List<BclOptions>(Options.Groups) : new List<BclOptions>() {Options};

            foreach (var options in optionsGroup)
            {
                var methods = FindMethods(options);
                var group = new MethodGroup(options);
                group.AddMethods(methods);
                libraryCompilationRequest.MethodGroups.Add(group);
            }
            return new List<LibraryCompilationRequest>() {libraryCompilationRequest};
        }

        /// <summary>
        /// Expands every method group into one cloned group per target CPU. For example, a request
        /// with two groups and targets X and Y leaves this method with four groups. Test methods
        /// whose TestCpu attributes match none of a clone's CPUs are left out of that clone. Name
        /// suffixes carry over, but each library gets a fresh request object.
        /// </summary>
        public List<LibraryCompilationRequest> GetMethodsToCompile()
        {
            var methodsToCompile = GetMethodsToCompileBeforeDynamicDispatch();

            var libraryCompilationRequests = new List<LibraryCompilationRequest>();
            foreach (var libraryRequest in methodsToCompile)
            {
                var request = new LibraryCompilationRequest(libraryRequest.NameSuffix);
                libraryCompilationRequests.Add(request);
                foreach (var group in libraryRequest.MethodGroups)
                {
                    // GetTargetCpus is an iterator, so its platform check runs, and may throw,
                    // only when this foreach starts enumerating, not at the call.
                    var targetCpus = GetTargetCpus(group.Options);

                    foreach (var targetCpu in targetCpus)
                    {
                        // The options are cloned so that setting Target affects only this clone's
                        // group, not the original group or the other CPUs.
                        var groupOptionsClone = (BclOptions)group.Options.Clone();
                        groupOptionsClone.Target = targetCpu;

                        var groupClone = new MethodGroup(groupOptionsClone);

                        foreach (var method in group.Methods)
                        {
                            bool addMethod = true;


                            // Only types whose full name starts with this test namespace are
                            // filtered. For any other method, addMethod stays true.
                            if (method.MethodReference.DeclaringType.FullName.StartsWithFast("Burst.Compiler.IL.Tests."))
                            {
                                var resolvedMethodDefinition = method.MethodReference.Resolve();

                                var hasTestCpuAttribute = false;
                                var foundMatch = false;
                                var testCpuAttributes = resolvedMethodDefinition.CustomAttributes.Where(a => a.AttributeType.FullName == "Burst.Compiler.IL.Tests.TestCpuAttribute");
                                foreach (var attribute in testCpuAttributes)
                                {
                                    hasTestCpuAttribute = true;
                                    foreach (var property in attribute.Fields)
                                    {
                                        if (property.Name == "TargetCpu")
                                        {
                                            var value = property.Argument;
                                            var cpu = (TargetCpu)value.Value;
                                            // The break leaves only the field loop of the current
                                            // attribute; the remaining TestCpu attributes are
                                            // still scanned, and the flags keep their values.
                                            if (cpu.IsCompatibleWithCompilationTarget(targetCpu))
                                            {
                                                foundMatch = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                // A method with no TestCpu attribute is kept for every CPU. A
                                // method with such attributes is kept only for CPUs that at least
                                // one of them is compatible with.
                                if (hasTestCpuAttribute && !foundMatch)
                                {
                                    addMethod = false;
                                }
                            }

                            if (addMethod)
                            {
                                groupClone.AddMethod(method);
                            }
                        }

                        request.MethodGroups.Add(groupClone);
                    }
                }
            }

            return libraryCompilationRequests;
        }

        /// <summary>
        /// Yields the targets as listed. On Windows, macOS and Linux it throws first if the list is
        /// empty or contains Auto. On other platforms an empty list yields nothing, and the group
        /// then produces no clones.
        /// </summary>
        private static IEnumerable<TargetCpu> GetTargetCpus(BclOptions options)
        {
            {
                switch (options.Platform)
                {
                    case TargetPlatform.Windows:
                    case TargetPlatform.MacOS:
                    case TargetPlatform.Linux:
                        if (options.Targets.Count == 0 || options.Targets.Contains(TargetCpu.Auto))
                        {
                            throw new InvalidOperationException("The CPU option --target=auto is not supported for Windows/macOS/Linux platforms");
                        }

                        break;
                }
            }

            foreach (var targetCpu in options.Targets)
            {
                yield return targetCpu;
            }
        }

        /// <summary>
        /// Pairs a type with a flag saying whether its static methods should be collected.
        /// </summary>
        private struct TypeToVisit
        {
            public readonly TypeReference Type;
            public readonly bool CollectStaticMethods;

            public TypeToVisit(TypeReference type, bool collectStaticMethods)
            {
                Type = type;
                CollectStaticMethods = collectStaticMethods;
            }
        }

        /// <summary>
        /// Gathers explicit methods first, in option order, then the public static methods of each
        /// listed type.
        /// </summary>
        private List<MethodReferenceWithLinkName> FindMethods(BclOptions options)
        {
            var methodsToCompile = new List<MethodReferenceWithLinkName>();

            // Add explicitly defined methods
            foreach (var method in options.Methods)
            {
                // DecodeMethod resolves through the root loader, so a method that cannot be
                // resolved fails here, before any compilation.
                methodsToCompile.Add(DecodeMethod(method));
            }

            foreach (var type in options.Types)
            {
                bool foundType = false;
                bool foundMethodsInType = false;

                foreach (var assemblyDef in _loadedAssemblies)
                {
                    // Option type names use '+' for nesting while Cecil uses '/', so Outer+Inner
                    // is looked up as Outer/Inner in each assembly's main module.
                    var typeDef = assemblyDef.MainModule.GetType(type.Replace('+', '/'));
                    if (typeDef == null) continue;

                    foundType = true;
                    // Only public static methods qualify; instance methods and non-public statics
                    // are ignored.
                    var methods = typeDef.GetMethods().Where(m => m.IsStatic && m.IsPublic);
                    foreach (var method in methods)
                    {
                        // The link name is the app-level Options.MethodPrefix, not the prefix of
                        // the options passed in, followed by the 128-bit hash that HashMethod
                        // builds from the fully resolved method.
                        methodsToCompile.Add(new MethodReferenceWithLinkName(method, Options.MethodPrefix + HashMethod(method), null));
                        foundMethodsInType = true;
                    }

                    // skip other assembly-runs, we found it
                    break;
                }

                // A type that no loaded assembly defines throws and lists every loaded assembly. A
                // type that exists but has no public static methods only prints a warning.
                if (!foundType)
                {
                    throw new BclAppException($"The type `{type}` was not found in assemblies `{string.Join(", ", _loadedAssemblies.Select(x => $"({x.FullName})"))}`");
                }

                if (!foundMethodsInType)
                {
                    Console.WriteLine($"Warning, The type `{type}` does not contain any static methods that can be compiled");
                }
            }

            return methodsToCompile;
        }


        /// <summary>
        /// Returns four nullable settings, all null unless the attribute is BurstCompileAttribute.
        /// A null therefore means the attribute left that setting unspecified.
        /// </summary>
        private static (FloatMode?, FloatPrecision?, bool?, OptimizeFor?) GetOptionsFromAttributeHelper(CustomAttribute attr)
        {
            FloatMode? floatMode = null;
            FloatPrecision? floatPrecision = null;
            bool? debug = null;
            OptimizeFor? optimizeFor = null;

            if (attr != null && attr.AttributeType.FullName == "Unity.Burst.BurstCompileAttribute")
            {
                // Constructor argument 0 is read as the float precision and argument 1 as the
                // float mode.
                if (attr.HasConstructorArguments)
                {
                    floatPrecision = (FloatPrecision)attr.ConstructorArguments[0].Value;
                    floatMode = (FloatMode)attr.ConstructorArguments[1].Value;
                }

                // Named properties are applied after the constructor arguments, so a FloatMode
                // property overrides the mode given positionally. Unrecognised property names are
                // ignored.
                foreach (var prop in attr.Properties)
                {
                    switch (prop.Name)
                    {
                        case nameof(BurstCompileAttribute.FloatMode):
                            floatMode = (FloatMode)prop.Argument.Value;
                            break;
                        case nameof(BurstCompileAttribute.FloatPrecision):
                            floatPrecision = (FloatPrecision)prop.Argument.Value;
                            break;
                        case nameof(BurstCompileAttribute.Debug):
                            debug = (bool)prop.Argument.Value;
                            break;
                        case nameof(BurstCompileAttribute.OptimizeFor):
                            optimizeFor = (OptimizeFor)prop.Argument.Value;
                            break;
                    }
                }
            }

            return (floatMode, floatPrecision, debug, optimizeFor);
        }

        /// <summary>
        /// Mutable counterpart of LibraryCompilationRequest. Groups are looked up by their options
        /// object, so methods that share options land in one group.
        /// </summary>
        private sealed class LibraryCompilationRequestBuilder
        {
            public readonly string NameSuffix;
            public readonly Dictionary<BclOptions, MethodGroup> MethodGroups;

            public LibraryCompilationRequestBuilder(string nameSuffix = null)
            {
                NameSuffix = nameSuffix;
                MethodGroups = new Dictionary<BclOptions, MethodGroup>();
            }
        }

        /// <summary>
        /// Places a method into a library builder according to the app-level output mode. Any mode
        /// other than SingleLibrary and LibraryPerJob throws.
        /// </summary>
        private void AddMethodToGroup(List<LibraryCompilationRequestBuilder> libraryCompilationRequests, MethodReferenceWithLinkName method, BclOptions opts)
        {
            LibraryCompilationRequestBuilder libraryRequest;
            switch (Options.OutputMode)
            {
                case BclOutputMode.SingleLibrary:
                    // In single-library mode the first call creates the only builder, and every
                    // later call reuses it.
                    if (libraryCompilationRequests.Count == 0)
                    {
                        libraryRequest = new LibraryCompilationRequestBuilder();
                        libraryCompilationRequests.Add(libraryRequest);
                    }
                    else
                    {
                        libraryRequest = libraryCompilationRequests[0];
                    }

                    break;
                case BclOutputMode.LibraryPerJob:
                    // Each link name gets its own library, with suffix "_" plus the link name. A
                    // link name already present in the first group of any builder is skipped
                    // entirely, even if it comes with different options.
                    if (libraryCompilationRequests.Any(x => x.MethodGroups.First().Value.Methods.Any(y => y.LinkName == method.LinkName)))
                    {
                        return;
                    }

                    libraryRequest = new LibraryCompilationRequestBuilder("_" + method.LinkName);
                    libraryCompilationRequests.Add(libraryRequest);
                    break;
                default:
                    throw new InvalidOperationException();
            }

            MethodGroup optionsGroup;
            // Within the chosen library, methods are grouped by their options, so one library can
            // hold several differently compiled groups.
            if (!libraryRequest.MethodGroups.TryGetValue(opts, out optionsGroup))
            {
                optionsGroup = new MethodGroup(opts);
                libraryRequest.MethodGroups.Add(opts, optionsGroup);
            }

            optionsGroup.AddMethod(method);
        }

        /// <summary>
        /// One native library to build. NameSuffix distinguishes output files when there are
        /// several libraries, and it is null for the single default library.
        /// </summary>
        public sealed class LibraryCompilationRequest
        {
            public readonly string NameSuffix;
            public readonly List<MethodGroup> MethodGroups;

            public LibraryCompilationRequest(string nameSuffix = null)
            {
                NameSuffix = nameSuffix;
                MethodGroups = new List<MethodGroup>();
            }
        }

        /// <summary>
        /// Methods that share one set of options. Methods are unique by link name, and the first
        /// one added wins. Export and import lists are filled by the library thread after
        /// compilation.
        /// </summary>
        public class MethodGroup
        {
            private readonly List<MethodReferenceWithLinkName> _methods;
            private readonly HashSet<string> _hashMethods;

            public MethodGroup(BclOptions options)
            {
                Options = options;
                _methods = new List<MethodReferenceWithLinkName>();
                _hashMethods = new HashSet<string>();
                Methods = _methods;
                ExportedFunctions = new List<FunctionExport>();
                ImportedFunctions = new HashSet<FunctionImport>();
            }

            public readonly BclOptions Options;

            /// <summary>
            /// Read-only view over the same list AddMethod appends to, so it reflects later
            /// additions.
            /// </summary>
            public readonly IReadOnlyList<MethodReferenceWithLinkName> Methods;

            public readonly List<FunctionExport> ExportedFunctions;

            public readonly HashSet<FunctionImport> ImportedFunctions;

            public void AddMethod(MethodReferenceWithLinkName method)
            {
                Guard.Assert(method.LinkName != null);

                // HashSet.Add returns false for a link name that is already present, so a second
                // method with the same link name is silently dropped.
                if (_hashMethods.Add(method.LinkName))
                {
                    _methods.Add(method);
                }
            }

            public void AddMethods(IEnumerable<MethodReferenceWithLinkName> methods)
            {
                foreach (var method in methods)
                {
                    AddMethod(method);
                }
            }
        }

        /// <summary>
        /// Runs every request in parallel and blocks until each has a result. The first failure is
        /// rethrown here. Whether it succeeds or fails, every library thread is disposed before the
        /// method returns.
        /// </summary>
        public BclResult CompileAndLink(List<LibraryCompilationRequest> libraryCompilationRequests)
        {
            var stopwatch = Stopwatch.StartNew();

            var taskStopwatch = Stopwatch.StartNew();
            if (libraryCompilationRequests == null) throw new ArgumentNullException(nameof(libraryCompilationRequests));

            var requestQueue = new BlockingCollection<LibraryCompilationRequest>();
            var resultQueue = new BlockingCollection<LibraryCompilationResult>();

            // No more library threads than requests. An empty request list starts no threads,
            // skips the wait loop and returns an empty result.
            int numberOfThreads = Math.Min(Options.ActualThreads, libraryCompilationRequests.Count);

            var aotLibraryCompilationThreads = new LibraryThread[numberOfThreads];

            for (int i = 0; i < numberOfThreads; ++i)
            {
                // A single configured thread disables chunking inside each library thread.
                var libraryCompilationThread = new LibraryThread(i, requestQueue, resultQueue, Options, _assemblyLoader, _hashCacheAssemblyStore, _aotCompiler.Backend, Options.ActualThreads == 1);
                libraryCompilationThread.Start();
                aotLibraryCompilationThreads[i] = libraryCompilationThread;
            }

            if (Options.LogTimings)
            {
                Console.WriteLine($"    {"Create Threads:",-40}{taskStopwatch.ElapsedMilliseconds,7:0}ms");
                taskStopwatch = Stopwatch.StartNew();
            }

            var taskList = new HashSet<LibraryCompilationRequest>();

            foreach (var libraryRequest in libraryCompilationRequests)
            {
                taskList.Add(libraryRequest);
                requestQueue.Add(libraryRequest);
            }

            // Closing the queue lets each library thread's consuming loop end once the queue is
            // drained.
            requestQueue.CompleteAdding();

            if (Options.LogTimings)
            {
                Console.WriteLine($"    {"Schedule Compilations:",-40}{taskStopwatch.ElapsedMilliseconds,7:0}ms");
                taskStopwatch = Stopwatch.StartNew();
            }

            // The count covers library threads plus their compiler threads. For example,
            // ActualThreads 4 with two requests in SingleLibrary mode gives 2 + 2×4 = 10.
            var libraryResults = new BclResult(numberOfThreads + aotLibraryCompilationThreads.Sum(x => x.NumCompilerThreads));
            try
            {
                while (taskList.Count > 0)
                {
                    var result = resultQueue.Take();
                    // Results arrive in completion order, not request order. They are matched back
                    // to their request by reference.
                    taskList.Remove(result.Request);

                    // The first failing result is thrown right away; results still pending are not
                    // collected.
                    if (result.CompilerException != null) throw result.CompilerException;
                    libraryResults.LibraryResults.Add(result.LibraryResult);
                }
            }
            finally
            {
                // Disposal closes each thread's compiler queue, so its compiler threads stop after
                // their current work.
                foreach (var aotLibraryCompilationThread in aotLibraryCompilationThreads)
                {
                    aotLibraryCompilationThread.Dispose();
                }
            }

            if (Options.LogTimings)
            {
                Console.WriteLine($"    {"Received Results:",-40}{taskStopwatch.ElapsedMilliseconds,7:0}ms");

                Console.WriteLine($"    {"Total:",-40}{stopwatch.ElapsedMilliseconds,7:0}ms");
            }

            return libraryResults;
        }

        /// <summary>
        /// Consumes library requests from the shared queue. It owns its own compiler queues and
        /// compiler threads, compiles each request in chunks, then links the resulting modules. Its
        /// compiler threads are created and started in the constructor, before Start.
        /// </summary>
        private sealed class LibraryThread : IDisposable
        {
            private readonly BlockingCollection<LibraryCompilationRequest> _input;
            private readonly BlockingCollection<LibraryCompilationResult> _results;
            private readonly BlockingCollection<CompilerRequest> _compilerInput;
            private readonly BlockingCollection<CompilerResult> _compilerResults;
            private readonly int _threadId;

            private readonly Thread _thread;
            private readonly BclOptions _options;
            private readonly AssemblyLoader _assemblyLoader;
            private readonly AotCompiler _aotCompiler;
            private readonly bool _disableChunk;
            private readonly CompilerThread[] _compilerThreads;
            public readonly int NumCompilerThreads;

            public LibraryThread(int id, BlockingCollection<LibraryCompilationRequest> input, BlockingCollection<LibraryCompilationResult> results,
                BclOptions options, AssemblyLoader rootAssemblyLoader, HashCacheAssemblyStore hashCacheAssemblyStore, ExtendedCompilerBackend sharedBackend, bool disableChunk)
            {
                // Set up variables
                _threadId = id;
                _options = options;
                _assemblyLoader = rootAssemblyLoader;
                _disableChunk = disableChunk;

                // Set up message-passing
                _input = input;
                _results = results;
                _compilerInput = new BlockingCollection<CompilerRequest>();
                _compilerResults = new BlockingCollection<CompilerResult>();

                // Set up AOT compiler
                // Create the new custom options. We don't need to use a per-thread clone of the options because AotCompiler
                // only uses options for serialization of initial value. The AotModule.Group is where the per-group options are stored/used.
                _aotCompiler = new AotCompiler((StandardCompilerBackend)sharedBackend.NextBackend, options);

                // Background thread, so it does not keep the process alive if the queues are never
                // closed.
                _thread = new Thread(Run) { IsBackground = true, Name = $"Burst AOT Compiler Thread #{_threadId}" };

                // Single-library mode gets ActualThreads compiler threads, because one library
                // holds all the work. Other modes get one compiler thread per library thread,
                // because those threads already run in parallel.
                NumCompilerThreads = _options.OutputMode == BclOutputMode.SingleLibrary ? _options.ActualThreads : 1;
                _compilerThreads = new CompilerThread[NumCompilerThreads];

                for (int i = 0; i < NumCompilerThreads; ++i)
                {
                    // Every compiler thread of this library thread shares the same input and
                    // result queues, so chunks go to whichever thread is free.
                    var compilerThread = new CompilerThread($"{_threadId}_{i}", _aotCompiler.Backend, _assemblyLoader, hashCacheAssemblyStore, _compilerInput, 
                        _compilerResults, _options, _aotCompiler.IntermediateOutputFolder);
                    compilerThread.Start();
                    _compilerThreads[i] = compilerThread;
                }
            }


            public void Start()
            {
                _thread.Start();
            }

            /// <summary>
            /// Runs until the request queue is completed and empty. Any exception from Process
            /// becomes a failed result, so the loop goes on to the next request.
            /// </summary>
            private void Run()
            {
                foreach (var request in _input.GetConsumingEnumerable())
                {
                    LibraryCompilationResult result;
                    try
                    {
                        result = Process(request);
                    }
                    catch (Exception e)
                    {
                        // A link failure is handed on like a compile failure, to be thrown on the main thread
                        result = new LibraryCompilationResult(request, null) { CompilerException = e };
                    }
                    _results.Add(result);
                }
            }

            /// <summary>
            /// Turns the groups into chunked compiler requests and waits for all of them. On the
            /// first cache hit it returns the copied cache files. Otherwise it links every compiled
            /// module and stores the link outputs in the cache under the module hash.
            /// </summary>
            private LibraryCompilationResult Process(LibraryCompilationRequest libraryRequest)
            {
                var stopwatch = Stopwatch.StartNew();

                var compilerTasks = new HashSet<CompilerRequest>();

                int chunkSize = _options.ChunkSize;
                // Windows keeps the configured chunk size as given.
                if (_options.Platform != TargetPlatform.Windows)
                {
                    int maxMethods = 0;
                    foreach (var group in libraryRequest.MethodGroups)
                    {
                        if (group.Methods.Count > maxMethods)
                        {
                            maxMethods = group.Methods.Count;
                        }
                    }

                    // Elsewhere the size grows with the largest group. With ChunkSize 10 and 250
                    // methods, 250 / 10 = 25, so chunks of 25. With 50 methods, 50 / 10 = 5, so
                    // the size stays at 10.
                    chunkSize = Math.Max(maxMethods / chunkSize, chunkSize);
                }

                // The cache is consulted only when the whole library compiles a single distinct
                // link name, as in one-library-per-job output.
                var distinctLinkNames = libraryRequest.MethodGroups.SelectMany(x => x.Methods.Select(y => y.LinkName)).Distinct().Count();
                // Only check the cache if there is a single method to compile
                bool checkCache = distinctLinkNames == 1;

                int compilationRequestId = 0;
                var compilationRequests = new List<CompilerRequest>();

                var aotModules = new List<AotModuleGroup>();

                foreach (var group in libraryRequest.MethodGroups)
                {
                    // With chunking off, each group is sent as one chunk holding all its methods.
                    var methodsChunked = _disableChunk ?
                        new []{group.Methods.ToList()} // If _disableChunk, they methods are allocated ~ once per method, in which case it makes sense to allocate them here on background threads
                        : group.Methods.Chunked(chunkSize).ToArray(); // Otherwise methods are allocated at least once per chunk, and Chunk.ToArray() is slower

                    foreach (var methodsToCompile in methodsChunked)
                    {
                        // One module group per target CPU, shared by every chunk and group that
                        // has that CPU, so the linker sees the modules grouped by CPU.
                        var moduleGroup = aotModules.FirstOrDefault(m => m.TargetCpu == group.Options.Target);
                        if (moduleGroup == null)
                        {
                            moduleGroup = new AotModuleGroup(group.Options.Target);
                            aotModules.Add(moduleGroup);
                        }

                        // Request ids count up across all groups of this library and name each
                        // chunk's object file.
                        var requestToCompile = new CompilerRequest(compilationRequestId, group, moduleGroup, group.Options, checkCache);
                        compilationRequestId++;

                        compilerTasks.Add(requestToCompile); // Keep around a set of tasks we're waiting for

                        foreach (var method in methodsToCompile)
                        {
                            var resolvedMethod = method.MethodReference.FullyResolve();

                            // Methods travel as encoded strings, so each compiler thread resolves
                            // them again with its own loader instead of sharing Cecil objects.
                            requestToCompile.Methods.Add(new MethodReferenceNameWithLinkName(resolvedMethod.EncodeMethodToString(), method.LinkName));
                        }

                        compilationRequests.Add(requestToCompile);
                    }
                }

                // Known only once all groups are chunked, so the flag is set on every request
                // before any is queued.
                bool multiCpu = aotModules.Count > 1;
                foreach (var request in compilationRequests)
                {
                    request.IsMultiCpu = multiCpu;
                    _compilerInput.Add(request);
                }


                string lastHash = null;

                List<CompilerStatistics> compilerStatistics = new List<CompilerStatistics>();

                // Results come back in any order. This thread alone updates the groups and module
                // groups, so no locking is needed here.
                while (compilerTasks.Count > 0) // Wait for all to finish
                {
                    // Combined timings of cache plus compiligtion
                    var task = _compilerResults.Take();
                    if (_options.LogTimings) { compilerStatistics.Add(task.Timings); }

                    compilerTasks.Remove(task.Request);
                    if (task.CompilerException != null)
                    {
                        // A compiler failure ends the wait at once. The library request fails, and
                        // CompileAndLink rethrows the exception.
                        return new LibraryCompilationResult(libraryRequest, null) { CompilerException = task.CompilerException };
                    }

                    // Only cache-checked requests carry a hash; the last hash seen names the cache
                    // entry written after linking.
                    if (task.ModuleHash != null)
                    {
                        lastHash = task.ModuleHash;
                    }

                    var group = task.Request.Group;
                    group.ExportedFunctions.AddRange(task.Exports);
                    if (!string.IsNullOrEmpty(this._options.GenerateLinkXml))
                    {
                        // Imports are merged only when link.xml generation is requested, matching
                        // the condition the compiler thread uses when it fills them.
                        group.ImportedFunctions.UnionWith(task.ImportedFunctions);
                    }

                    // Module already in the cache
                    if (task.CacheEntries.Count > 0)
                    {
                        // We copy the archive to the build folder so that the post-build process is identical for cached and non-cached files
                        var cacheEntriesCopy = new List<AotLinkOutput>();
                        foreach (var cacheEntry in task.CacheEntries)
                        {
                            // Each cached file is copied to the object output path with its own
                            // extension. For example, a cached file named hash.o becomes the
                            // library's output name with extension .o.
                            var localFile = Path.ChangeExtension(_options.GetObjectOutputPath(libraryRequest.NameSuffix), cacheEntry.FileExtension);
                            cacheEntry.CopyTo(localFile);
                            cacheEntriesCopy.Add(new AotLinkOutput(cacheEntry.OutputType, localFile, cacheEntry.PathType));
                        }

                        var cacheEntriesCopyTime = stopwatch.Elapsed;

                        // A cached result reports the copy time as both compile and total time,
                        // with zero link time, and is marked as coming from the cache.
                        return new LibraryCompilationResult(libraryRequest,
                            new BclLibraryResult(libraryRequest, cacheEntriesCopy,
                                cacheEntriesCopyTime, TimeSpan.Zero, cacheEntriesCopyTime, true, new CompilerStatistics(null, null)));
                    }

                    var module = task.AotModule;
                    var cpuGroup = module.Group;
                    // Attaches the module to the CPU group it was created for, so Link receives
                    // every module through aotModules.
                    cpuGroup.AotModules.Add(module);
                }

                var burstCompileTime = stopwatch.Elapsed;

                var linkStopwatch = Stopwatch.StartNew();

                var linkOutputs = _aotCompiler.Link(aotModules, libraryRequest.NameSuffix, _options, Console.Out, Console.Error);
                var linkTime = linkStopwatch.Elapsed;

                // Link outputs are stored as hash plus extension, which is the pattern
                // GetCacheEntries later searches for.
                if (_options.CacheDirectory != null && lastHash != null)
                {
                    foreach (var linkOutput in linkOutputs)
                    {
                        var cacheEntry = Path.Combine(_options.CacheDirectory, lastHash + linkOutput.FileExtension);
                        linkOutput.CopyTo(cacheEntry);
                    }
                }

                var totalTime = stopwatch.Elapsed;

                // Starts from empty statistics and merges each chunk's timings, which were
                // collected only when timing logs are on.
                CompilerStatistics compilerTotalStatistics = new CompilerStatistics(null, null);
                foreach (var stats in compilerStatistics)
                {
                    compilerTotalStatistics.MergeOtherIntoUs(stats);
                }

                var libraryResult = new BclLibraryResult(libraryRequest, linkOutputs, burstCompileTime, linkTime, 
                    totalTime, false, compilerTotalStatistics);
                return new LibraryCompilationResult(libraryRequest, libraryResult);
            }

            /// <summary>
            /// Completing the compiler queue lets this thread's compiler threads finish their
            /// loops. The AOT compiler then cleans up with the shared options.
            /// </summary>
            public void Dispose()
            {
                _compilerInput.CompleteAdding();
                _aotCompiler.Cleanup(_options);
            }
        }

        /// <summary>
        /// Carries either a library result or the exception that replaced it, from a library thread
        /// back to CompileAndLink.
        /// </summary>
        private class LibraryCompilationResult
        {
            public readonly LibraryCompilationRequest Request;
            public readonly BclLibraryResult LibraryResult;

            public LibraryCompilationResult(LibraryCompilationRequest request, BclLibraryResult libraryResult)
            {
                Request = request;
                LibraryResult = libraryResult;
            }

            public Exception CompilerException { get; set; }
        }

        /// <summary>
        /// Method as an encoded string plus its link name, handed across threads in place of Cecil
        /// references.
        /// </summary>
        private struct MethodReferenceNameWithLinkName
        {
            public readonly string EncodedMethodReference;

            public readonly string LinkName;

            public MethodReferenceNameWithLinkName(string encodedMethodReference, string linkName)
            {
                EncodedMethodReference = encodedMethodReference;
                LinkName = linkName;
            }

            public override string ToString()
            {
                return $"EncodedMethodReference: {EncodedMethodReference}, LinkName: {LinkName}";
            }
        }

        /// <summary>
        /// One chunk of methods sent to a compiler thread, together with the group and CPU module
        /// group its results belong to.
        /// </summary>
        private class CompilerRequest
        {
            public CompilerRequest(int id, MethodGroup group, AotModuleGroup moduleGroup, BclOptions options, bool checkCache)
            {
                Id = id;
                Group = group;
                ModuleGroup = moduleGroup;
                Options = options;
                Methods = new List<MethodReferenceNameWithLinkName>();
                this.CheckCache = checkCache;
            }

            public int Id { get; }

            public List<MethodReferenceNameWithLinkName> Methods { get; }

            public MethodGroup Group { get; }

            /// <summary>
            /// Set by the library thread after all chunks are built and before the request is
            /// queued.
            /// </summary>
            public bool IsMultiCpu { get; set; }

            public AotModuleGroup ModuleGroup { get; }
            
            public BclOptions Options { get; }

            public bool CheckCache { get; }
        }

        /// <summary>
        /// What a compiler thread returns. On a cache hit, AotModule stays null and CacheEntries is
        /// filled. On failure, only CompilerException is set.
        /// </summary>
        private class CompilerResult
        {
            public readonly CompilerRequest Request;

            public readonly List<FunctionExport> Exports;

            public readonly HashSet<FunctionImport> ImportedFunctions;

            public CompilerResult(CompilerRequest request)
            {
                Request = request;
                Exports = new List<FunctionExport>();
                ImportedFunctions = new HashSet<FunctionImport>();
                CacheEntries = new List<AotLinkOutput>();
            }

            public AotModule AotModule { get; set; }

            public Exception CompilerException { get; set; }

            public List<AotLinkOutput> CacheEntries { get; }

            /// <summary>
            /// Set only when the cache was checked, whether it hit or missed.
            /// </summary>
            public string ModuleHash { get; set; }
            
            public CompilerStatistics Timings { get; set; }
        }

        /// <summary>
        /// Compiles chunks from its library thread's queue. It resolves methods with its own loader
        /// and compiles while holding the lock on its backend.
        /// </summary>
        private sealed class CompilerThread
        {
            private readonly ExtendedCompilerBackend _sharedBackend;
            private readonly BlockingCollection<CompilerRequest> _input;
            private readonly BlockingCollection<CompilerResult> _results;
            private readonly Thread _thread;
            private readonly AssemblyLoader _rootAssemblyLoader;
            private readonly AssemblyLoader _assemblyLoader;
            private readonly AotCompilerOptions _options;
            private readonly HashCacheAssemblyStore _hashCacheAssemblyStore;

            private AotCompiler _aotCompiler;
            private readonly string _intermediateOutputFolder;


            public CompilerThread(string id, ExtendedCompilerBackend sharedBackend, AssemblyLoader rootAssemblyLoader, HashCacheAssemblyStore hashCacheAssemblyStore, 
                BlockingCollection<CompilerRequest> input, BlockingCollection<CompilerResult> results, AotCompilerOptions sharedOptions, string intermediateOutputFolder)
            {
                _sharedBackend = sharedBackend;
                _input = input;
                _results = results;
                _options = sharedOptions;
                _intermediateOutputFolder = intermediateOutputFolder;

                _rootAssemblyLoader = rootAssemblyLoader;
                // A private loader that shares the root loader's PDB cache and copies its search
                // directories, so resolution on this thread does not go through the shared root
                // loader.
                _assemblyLoader = new AssemblyLoader(rootAssemblyLoader.PdbCacheReference);
                _hashCacheAssemblyStore = hashCacheAssemblyStore;
                foreach (var dir in rootAssemblyLoader.GetSearchDirectories())
                {
                    _assemblyLoader.AddSearchDirectory(dir);
                }

                _thread = new Thread(Run) { IsBackground = true, Name = $"Burst AOT Compiler Thread #{id}" };
            }

            public void Start()
            {
                _thread.Start();
            }

            /// <summary>
            /// Runs until the queue is completed and empty. Compile never throws out of the loop,
            /// because it stores exceptions in the result.
            /// </summary>
            private void Run()
            {
                foreach (var request in _input.GetConsumingEnumerable())
                {
                    var result = Compile(request);
                    _results.Add(result);
                }
            }

            /// <summary>
            /// Checks the cache when asked and returns early on a hit. Otherwise it compiles, wraps
            /// the backend module in an AotModule, writes it to disk, and converts the exports back
            /// to root-loader methods. Any exception, from decoding onwards, is stored in the
            /// result.
            /// </summary>
            private CompilerResult Compile(CompilerRequest request)
            {
                if (_aotCompiler == null)
                {
                    // The AOT compiler is created on the first request, on this compiler thread,
                    // from the next backend after the shared one.
                    _aotCompiler = new AotCompiler((StandardCompilerBackend)_sharedBackend.NextBackend, _options);
                }

                var result = new CompilerResult(request);

                try
                {
                    var methods = new List<MethodReferenceWithLinkName>();
                    foreach (var item in request.Methods)
                    {
                        var methodReference = item.EncodedMethodReference.DecodeMethodFromString();
                        // Each link name is taken from the request, not recomputed, so it matches
                        // what was hashed when the group was built.
                        methods.Add(new MethodReferenceWithLinkName(_assemblyLoader.Resolve(methodReference), item.LinkName, null));
                    }

                    // Compilation runs while holding the lock on this thread's backend object, so
                    // any other thread that locks the same object waits.
                    lock (_aotCompiler.Backend)
                    {
                        var statistics = new CompilerStatistics(null, null);
                        request.Options.UpdateObjectFormatFromPlatform();

                        var compiler = new NativeCompiler(
                            methods.ToArray(),
                            request.Options,
                            AotModule.GetOutputObjectFileName(_intermediateOutputFolder, request.Id.ToString(), request.Options),
                            _hashCacheAssemblyStore,
                            _assemblyLoader,
                            _aotCompiler.Backend,
                            true);

                        try
                        {
                            // Hashing needs both the flag from the library thread and a cache
                            // directory. Without either, the module is compiled every time.
                            if (request.CheckCache && request.Options.CacheDirectory != null)
                            {
                                var moduleHash = compiler.ComputeHash().Hash;

                                result.CacheEntries.AddRange(GetCacheEntries(request.Options, moduleHash));

                                result.ModuleHash = moduleHash.ToString();

                                if (result.CacheEntries.Count > 0)
                                {
                                    // Update exports for lib.xml when method come from the cache
                                    foreach (var method in methods)
                                    {
                                        // On a hit no compiler runs, so the exports are built
                                        // directly from the resolved methods and their link names.
                                        result.Exports.Add(new FunctionExport(method.LinkName, method.MethodReference));
                                    }

                                    return result;
                                }
                            }

                            // The compiler returns the backend module and its globals module. Both
                            // are attached to the AotModule below.
                            var modulePair = compiler.Compile(statistics);

                            result.Exports.AddRange(compiler.ExportedFunctions);
                            if (!string.IsNullOrEmpty(this._options.GenerateLinkXml))
                            {
                                result.ImportedFunctions.UnionWith(compiler.ImportedFunctions);
                            }

                            var aotModule = new AotModule(compiler.Backend, compiler.TargetMachine, modulePair.backendModule, request.Options);
                            aotModule.Methods.AddRange(methods);
                            aotModule.Id = request.Id.ToString();
                            aotModule.Group = request.ModuleGroup;
                            // Depends on IsMultiCpu, which the library thread set before queuing,
                            // and runs before the module is written to disk.
                            aotModule.TransformSingleToMulti(request.IsMultiCpu);
                            aotModule.WriteModuleToDisk(_intermediateOutputFolder);
                            aotModule.GlobalsModule = modulePair.globals;

                            result.AotModule = aotModule;

                            // The root loader is shared by every compiler thread, so re-resolving
                            // into it is serialised with this lock.
                            lock (_rootAssemblyLoader)
                            {
                                // After compilation we re-resolve all the methods (as they are using _assemblyLoader) into _rootAssemblyLoader
                                foreach (var exportedFunction in result.Exports)
                                {
                                    var resolvedMethod = exportedFunction.Method.FullyResolve();
                                    // Round-tripping through the encoded string drops the link to
                                    // this thread's loader, so the root loader resolves a fresh
                                    // reference.
                                    var reference = resolvedMethod.EncodeMethodToString().DecodeMethodFromString();
                                    exportedFunction.Method = _rootAssemblyLoader.Resolve(reference);
                                }
                            }

                            result.Timings = statistics;
                        }
                        finally
                        {
                            if (compiler != null)
                            {
                                compiler.Dispose();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is stored in the result, which the library thread checks and
                    // turns into a failed library.
                    result.CompilerException = e;
                }

                return result;
            }

            /// <summary>
            /// Looks up files and directories named after the module hash with any extension. Files
            /// are returned with absolute paths, directories with the fallback-search path type,
            /// and the list is empty on a miss.
            /// </summary>
            private static List<AotLinkOutput> GetCacheEntries(BclOptions options, Hash128 moduleHash)
            {
                // A relative cache directory is taken from the current directory, and an absolute
                // one is used as is. The directory is created if missing, so the searches below do
                // not throw.
                var cacheDirectory = Path.Combine(Environment.CurrentDirectory, options.CacheDirectory);
                if (!Directory.Exists(cacheDirectory))
                {
                    Directory.CreateDirectory(cacheDirectory);
                }

                var result = new List<AotLinkOutput>();

                // Matches names such as hash.o or hash.pdb, as written by the library thread after
                // linking.
                var moduleFilePattern = moduleHash + ".*";

                var cachedFiles = Directory.GetFiles(cacheDirectory, moduleFilePattern);
                result.AddRange(cachedFiles.Select(x => new AotLinkOutput(AotLinkOutputType.File, x, AotLinkOutputPathType.Absolute)));

                var cachedDirectories = Directory.GetDirectories(cacheDirectory, moduleFilePattern);
                result.AddRange(cachedDirectories.Select(x => new AotLinkOutput(AotLinkOutputType.File, x, AotLinkOutputPathType.FallBackSearch)));

                return result;
            }
        }

        /// <summary>
        /// 64-bit xxHash with seed 0, printed as 16 uppercase hex digits, padded with leading
        /// zeros.
        /// </summary>
        private static string HashMethodName(string methodName)
        {
            var hasher = xxHash.Create64(0L);
            hasher.Write(methodName);
            return hasher.Compute().ToString("X16");
        }

        /// <summary>
        /// Splits at the first "--": "M--name" gives method M and link name "name". Without a
        /// separator, the link name is the prefix plus the xxHash of the method string. The method
        /// is then resolved through the root loader.
        /// </summary>
        private MethodReferenceWithLinkName DecodeMethod(string methodAndHash)
        {
            string method = methodAndHash;
            string linkName = null;
            var index = method.IndexOf("--", StringComparison.Ordinal);
            // Index 0 does not count as a separator, so a string starting with "--" is decoded
            // whole, with a hashed link name.
            if (index > 0)
            {
                method = methodAndHash.Substring(0, index);
                linkName = methodAndHash.Substring(index + 2);
            }
            else
            {
                linkName = Options.MethodPrefix + HashMethodName(method);
            }

            var methodReference = method.DecodeMethodFromString();
            var resolvedMethod = _assemblyLoader.Resolve(methodReference);
            return new MethodReferenceWithLinkName(resolvedMethod, linkName, null);
        }

        /// <summary>
        /// Hashes the encoded fully resolved method with Hash128Builder. Identical generic
        /// instantiations therefore get the same link name.
        /// </summary>
        private string HashMethod(MethodReference methodRef)
        {
            var resolvedMethodInstance = methodRef.FullyResolve();
            var referenceString = resolvedMethodInstance.EncodeMethodToString();

            var hasher = new Hash128Builder();
            hasher.Write(referenceString);
            return hasher.Build().ToString();
        }

        /// <summary>
        /// Turns Path.Combine's exceptions for invalid paths into InvalidOperationException, naming
        /// both parts and keeping the original as the inner exception.
        /// </summary>
        private static string SafePathCombine(string path, string path2)
        {
            try
            {
                return Path.Combine(path, path2);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Unable to combine path `{path}` with `{path2}`. Reason: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns the last BurstCompile or TestCompiler attribute found. It returns null as soon
        /// as it meets an Ignore, TestCpu, LLVMMinimumVersion or OptimizationsOnly attribute,
        /// whatever comes before or after.
        /// </summary>
        private static CustomAttribute GetBurstCompileAttribute(Mono.Collections.Generic.Collection<CustomAttribute> attributes)
        {
            CustomAttribute attribute = null;
            foreach (var attr in attributes)
            {
                var name = attr.AttributeType.FullName;
                switch (name)
                {
                    case "Unity.Burst.BurstCompileAttribute":
                        attribute = attr;
                        break;
                    case "NUnit.Framework.IgnoreAttribute":
                        return null;
                    case "Burst.Compiler.IL.Tests.TestCpuAttribute":
                        return null;
                    case "Burst.Compiler.IL.Tests.TestCompilerAttribute":
                        foreach (var property in attr.Properties)
                        {
                            if (property.Name == "ExpectCompilerException" && ((bool)property.Argument.Value))
                                // Skips methods with an ExpectCompilerException = true, as they are expected to throw an ICE when compiling!
                            {
                                return null;
                            }

                            // Any TargetCpu property excludes the method, whatever its value. The
                            // check is made per property, after the ExpectCompilerException check.
                            if (property.Name == "TargetCpu")
                            {
                                return null;
                            }
                        }

                        attribute = attr;
                        break;
                    case "Burst.Compiler.IL.Tests.LLVMMinimumVersionAttribute":
                        return null;
                    case "Burst.Compiler.IL.Tests.OptimizationsOnlyAttribute":
                        return null;
                }
            }

            return attribute;
        }

        public void ValidateExternalToolChain()
        {
            // Delegates the platform toolchain check to the app's AOT compiler, with the app-level
            // options.
            _aotCompiler.ValidateExternalToolChain(Options);
        }

        public static string DetermineLLVMBackend(AotCompilerOptions options)
        {
            return AotCompiler.DetermineLLVMBackend(options);
        }
    }
}
