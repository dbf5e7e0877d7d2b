// Stand-in for the compiler library's code generator: no real code is generated. The backend
// module is text that records, for each method, its symbol, its encoded name and its IL size.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Burst.Backend;
using Burst.Compiler.IL.Aot;
using Burst.Compiler.IL.Hashing.CacheRuntime;
using Burst.Compiler.IL.Helpers;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Burst.Backend
{
    public abstract class ExtendedCompilerBackend
    {
        protected ExtendedCompilerBackend(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>A backend of the same name for one more thread.</summary>
        public abstract ExtendedCompilerBackend NextBackend { get; }
    }

    public sealed class StandardCompilerBackend : ExtendedCompilerBackend
    {
        /// <summary>The one backend that the stand-in linker takes.</summary>
        public const string DefaultName = "text";

        private static readonly ConcurrentDictionary<string, StandardCompilerBackend> Singletons = new ConcurrentDictionary<string, StandardCompilerBackend>();

        private StandardCompilerBackend(string name) : base(name)
        {
        }

        public static StandardCompilerBackend GetSingleton(string name) => Singletons.GetOrAdd(name, n => new StandardCompilerBackend(n));

        public override ExtendedCompilerBackend NextBackend => new StandardCompilerBackend(Name);
    }

    public sealed class BackendFunction
    {
        public BackendFunction(string symbol, string method, int ilSize)
        {
            Symbol = symbol;
            Method = method;
            ILSize = ilSize;
        }

        public string Symbol { get; set; }

        public string Method { get; }

        public int ILSize { get; }

        public override string ToString() => $"{Symbol} {Method} {ILSize}";
    }

    public sealed class BackendModule
    {
        public BackendModule(string header)
        {
            Header = header;
        }

        public string Header { get; }

        public List<BackendFunction> Functions { get; } = new List<BackendFunction>();

        public override string ToString() => string.Join("\n", Functions.Select(f => f.ToString()).Prepend(Header));
    }
}

namespace Burst.Compiler.IL
{
    public class CompilerAbortException : Exception
    {
        public CompilerAbortException(string message) : base(message)
        {
        }
    }

    /// <summary>The time spent in each named phase.</summary>
    public sealed class CompilerStatistics
    {
        private readonly Dictionary<string, TimeSpan> _phases = new Dictionary<string, TimeSpan>();
        private readonly string _name;
        private readonly CompilerStatistics _parent;

        /// <param name="name">Printed above the phases, when given.</param>
        /// <param name="parent">Also receives every phase recorded here, when given.</param>
        public CompilerStatistics(string name, CompilerStatistics parent)
        {
            _name = name;
            _parent = parent;
        }

        public void Record(string phase, TimeSpan time)
        {
            lock (_phases)
            {
                _phases[phase] = _phases.GetValueOrDefault(phase) + time;
            }

            _parent?.Record(phase, time);
        }

        public void MergeOtherIntoUs(CompilerStatistics other)
        {
            if (other == null) return;
            foreach (var phase in other._phases) Record(phase.Key, phase.Value);
        }

        public override string ToString()
        {
            var lines = _phases.Select(p => $"{p.Key + ":",-17}{Math.Round(p.Value.TotalMilliseconds, 1),27:0.0}ms\n");
            return (_name == null ? "" : _name + "\n") + string.Concat(lines);
        }
    }

    public readonly record struct NativeCompilerHash(Hash128 Hash);

    /// <summary>
    /// Compiles methods into one backend module. A method whose signature has a managed type is
    /// refused; the functions it calls that have no body are its imports.
    /// </summary>
    public sealed class NativeCompiler : IDisposable
    {
        private readonly MethodReferenceWithLinkName[] _methods;
        private readonly AotCompilerOptions _options;
        private readonly string _outputObjectFile;
        private readonly HashCacheAssemblyStore _hashCacheAssemblyStore;
        private readonly bool _exportMethods;

        public NativeCompiler(MethodReferenceWithLinkName[] methods, AotCompilerOptions options, string outputObjectFile, HashCacheAssemblyStore hashCacheAssemblyStore,
            AssemblyLoader assemblyLoader, ExtendedCompilerBackend backend, bool exportMethods)
        {
            _methods = methods;
            _options = options;
            _outputObjectFile = outputObjectFile;
            _hashCacheAssemblyStore = hashCacheAssemblyStore;
            _exportMethods = exportMethods;
            Backend = backend;
            TargetMachine = $"{options.Target}-{options.Platform}";
        }

        public ExtendedCompilerBackend Backend { get; }

        public string TargetMachine { get; }

        public List<FunctionExport> ExportedFunctions { get; } = new List<FunctionExport>();

        public HashSet<FunctionImport> ImportedFunctions { get; } = new HashSet<FunctionImport>();

        /// <summary>The hash of everything that changes the generated code.</summary>
        public NativeCompilerHash ComputeHash()
        {
            var builder = new Hash128Builder();
            builder.Write($"{_options.Platform} {_options.Target} {Backend.Name} {_options.FloatPrecision} {_options.FloatMode} {_options.OptimizeFor} {_options.Debug}");
            foreach (var method in _methods)
            {
                builder.Write(method.MethodReference.FullyResolve().EncodeMethodToString() + "--" + method.LinkName);
                foreach (var assembly in AssemblyFiles(method.MethodReference).Distinct())
                {
                    builder.Write(_hashCacheAssemblyStore.GetAssemblyHash(assembly));
                }
            }

            return new NativeCompilerHash(builder.Build());
        }

        public (BackendModule backendModule, List<string> globals) Compile(CompilerStatistics statistics)
        {
            var clock = Stopwatch.StartNew();
            var module = new BackendModule($"module {System.IO.Path.GetFileNameWithoutExtension(_outputObjectFile)} cpu={_options.Target} platform={_options.Platform} backend={Backend.Name} " +
                $"float-precision={_options.FloatPrecision} float-mode={_options.FloatMode} optimize-for={_options.OptimizeFor} debug={_options.Debug}" +
                (_options.Debug ? $" debug-info={_options.DebugInfo}" : ""));
            var globals = new List<string>();
            var errors = 0;
            foreach (var method in _methods)
            {
                var reference = method.MethodReference;
                var definition = reference.Resolve();
                foreach (var type in definition.Parameters.Select(p => p.ParameterType).Prepend(definition.ReturnType).Where(t => IsManaged(t, reference)))
                {
                    errors++;
                    _options.DynamicDiagnostic?.Invoke(new DiagnosticMessage(new DiagnosticDescriptor(DiagnosticId.ERR_ManagedTypeNotSupported, LogMessageType.Error),
                        $"The method `{reference.FullName}` uses the managed type `{type.FullName}`, which is not supported in native code"));
                }

                var instructions = definition.HasBody ? definition.Body.Instructions : new Mono.Collections.Generic.Collection<Instruction>();
                foreach (var instruction in instructions)
                {
                    if (instruction.Operand is FieldReference field && (instruction.OpCode == OpCodes.Ldsfld || instruction.OpCode == OpCodes.Ldsflda || instruction.OpCode == OpCodes.Stsfld))
                    {
                        if (!globals.Contains(field.FullName)) globals.Add(field.FullName);
                    }
                    else if (instruction.Operand is MethodReference callee && callee.Resolve() is { HasBody: false } target && (target.IsPInvokeImpl || target.IsInternalCall))
                    {
                        ImportedFunctions.Add(new FunctionImport(target.Module.Assembly.Name.Name, target.DeclaringType.FullName, target.Name));
                    }
                }

                if (_options.DumpFlags.HasFlag(DumpFlags.IL))
                {
                    _options.DynamicDump?.Invoke(DumpFlags.IL, reference.FullName + "\n" + string.Join("\n", instructions));
                }

                module.Functions.Add(new BackendFunction(method.LinkName, reference.FullyResolve().EncodeMethodToString(), definition.HasBody ? definition.Body.CodeSize : 0));
                if (_exportMethods) ExportedFunctions.Add(new FunctionExport(method.LinkName, reference));
            }

            statistics.Record("Compile", clock.Elapsed);
            if (errors > 0) throw new CompilerAbortException($"{errors} error(s) while compiling");
            if (_options.DumpFlags.HasFlag(DumpFlags.Backend)) _options.DynamicDump?.Invoke(DumpFlags.Backend, module.ToString());
            return (module, globals);
        }

        public void Dispose()
        {
        }

        /// <summary>The files of the method's assembly and of the assemblies of its generic arguments.</summary>
        private static IEnumerable<string> AssemblyFiles(MethodReference method)
        {
            var types = new List<TypeReference> { method.DeclaringType };
            if (method is GenericInstanceMethod instance) types.AddRange(instance.GenericArguments);
            for (int i = 0; i < types.Count; i++)
            {
                if (types[i] is GenericInstanceType genericInstance) types.AddRange(genericInstance.GenericArguments);
                if (types[i].Resolve() is { } definition) yield return definition.Module.FileName;
            }
        }

        /// <summary>A class, string, array or object, once a generic parameter is replaced by its argument; a by-reference type is judged by what it refers to.</summary>
        private static bool IsManaged(TypeReference type, MethodReference method)
        {
            if (type is ByReferenceType byReference) type = byReference.ElementType;
            if (type is GenericParameter parameter)
            {
                var arguments = parameter.Type == GenericParameterType.Method
                    ? (method as GenericInstanceMethod)?.GenericArguments
                    : ((method as GenericInstanceMethod)?.ElementMethod.DeclaringType ?? method.DeclaringType) is GenericInstanceType declaring ? declaring.GenericArguments : null;
                if (arguments == null) return false;
                type = arguments[parameter.Position];
            }

            return type is ArrayType || !(type.IsValueType || type.IsPointer || type.MetadataType == MetadataType.Void);
        }
    }
}
