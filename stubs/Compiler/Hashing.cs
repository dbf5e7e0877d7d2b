// Stand-in for the compiler library's hashing: xxHash64 for method link names and 128-bit hashes
// of methods and assemblies for the cache, both computed by System.IO.Hashing.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Hashing;
using System.Text;

namespace Smash
{
    public sealed class xxHash
    {
        private readonly XxHash64 _hash;

        private xxHash(long seed)
        {
            _hash = new XxHash64(seed);
        }

        public static xxHash Create64(long seed) => new xxHash(seed);

        public void Write(string text) => _hash.Append(Encoding.UTF8.GetBytes(text));

        public ulong Compute() => _hash.GetCurrentHashAsUInt64();
    }
}

namespace Burst.Compiler.IL.Hashing.CacheRuntime
{
    public readonly record struct Hash128(UInt128 Value)
    {
        public override string ToString() => Value.ToString("x32");
    }

    public sealed class Hash128Builder
    {
        private readonly XxHash128 _hash = new XxHash128();

        public void Write(string text) => _hash.Append(Encoding.UTF8.GetBytes(text));

        public void Write(Hash128 hash) => Write(hash.ToString());

        public void Write(byte[] bytes) => _hash.Append(bytes);

        public Hash128 Build() => new Hash128(_hash.GetCurrentHashAsUInt128());
    }

    /// <summary>Computes the hash of an assembly file's contents.</summary>
    public sealed class HashCacheLoader
    {
        public HashCacheLoader(string directory, string targetFramework)
        {
            Directory = directory;
            TargetFramework = targetFramework;
        }

        public string Directory { get; }

        public string TargetFramework { get; }

        public Hash128 ComputeAssemblyHash(string assemblyPath)
        {
            var builder = new Hash128Builder();
            builder.Write(File.ReadAllBytes(assemblyPath));
            return builder.Build();
        }
    }

    /// <summary>The hash of each assembly file, computed once; the given function may know one already.</summary>
    public sealed class HashCacheAssemblyStore : IDisposable
    {
        private readonly HashCacheLoader _loader;
        private readonly Func<string, Hash128?> _knownHash;
        private readonly ConcurrentDictionary<string, Hash128> _hashes = new ConcurrentDictionary<string, Hash128>();

        public HashCacheAssemblyStore(HashCacheLoader loader, Func<string, Hash128?> knownHash)
        {
            _loader = loader;
            _knownHash = knownHash;
        }

        public Hash128 GetAssemblyHash(string assemblyPath)
        {
            return _hashes.GetOrAdd(assemblyPath, path => _knownHash(path) ?? _loader.ComputeAssemblyHash(path));
        }

        public void Dispose()
        {
            _hashes.Clear();
        }
    }
}
