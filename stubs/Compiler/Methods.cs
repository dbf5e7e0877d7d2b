// Stand-in for the compiler library's method handling: methods encoded as one line and back, the
// assembly loader that resolves them, and small helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Burst.Compiler.IL.Helpers;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Burst.Compiler.IL
{
    public class MethodReferenceWithLinkName
    {
        public MethodReferenceWithLinkName(MethodReference methodReference, string linkName, TypeReference typeReference)
        {
            MethodReference = methodReference;
            LinkName = linkName;
            TypeReference = typeReference;
        }

        public MethodReference MethodReference { get; }

        public string LinkName { get; }

        /// <summary>The job type a producer method was found for, or null.</summary>
        public TypeReference TypeReference { get; }
    }

    public class PortablePdbCache
    {
        public PortablePdbCache(IEnumerable<string> searchPaths)
        {
            SearchPaths = searchPaths.ToList();
        }

        public IReadOnlyList<string> SearchPaths { get; }
    }

    public abstract class MustDispose : IDisposable
    {
        public virtual void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>Cecil's resolver, which also resolves an encoded method into the methods of its assemblies.</summary>
    public class AssemblyLoader : DefaultAssemblyResolver
    {
        public AssemblyLoader(PortablePdbCache pdbCache)
        {
            PdbCacheReference = pdbCache;
        }

        public PortablePdbCache PdbCacheReference { get; }

        public bool LoadDebugSymbols { get; set; }

        public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            parameters.ReadSymbols = LoadDebugSymbols;
            parameters.SymbolReaderProvider = new DefaultSymbolReaderProvider(false);
            return base.Resolve(name, parameters);
        }

        public MethodReference Resolve(MethodReference reference)
        {
            var instance = reference as GenericInstanceMethod;
            var element = instance?.ElementMethod ?? reference;
            var declaringType = ResolveType(element.DeclaringType);
            var parameters = element.Parameters.Select(p => p.ParameterType.FullName).ToList();
            var definition = declaringType.Resolve().Methods.FirstOrDefault(m => m.Name == element.Name &&
                m.GenericParameters.Count == (instance?.GenericArguments.Count ?? 0) &&
                m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(parameters))
                ?? throw new InvalidOperationException($"The method `{reference.EncodeMethodToString()}` was not found");
            var method = declaringType is GenericInstanceType ? definition.OnType(declaringType) : definition;
            if (instance == null) return method;
            var result = new GenericInstanceMethod(method);
            foreach (var argument in instance.GenericArguments) result.GenericArguments.Add(ResolveType(argument));
            return result;
        }

        private TypeReference ResolveType(TypeReference type)
        {
            if (type is GenericInstanceType genericInstance)
            {
                var result = new GenericInstanceType(ResolveType(genericInstance.ElementType));
                foreach (var argument in genericInstance.GenericArguments) result.GenericArguments.Add(ResolveType(argument));
                return result;
            }

            if (type.DeclaringType != null) return ((TypeDefinition)ResolveType(type.DeclaringType)).NestedTypes.First(n => n.Name == type.Name);
            var assembly = Resolve((AssemblyNameReference)type.Scope);
            return assembly.MainModule.GetType(type.FullName)
                   ?? throw new InvalidOperationException($"The type `{type.FullName}` was not found in `{assembly.FullName}`");
        }
    }
}

namespace Burst.Compiler.IL.Helpers
{
    public static class MethodEncoding
    {
        private static readonly TypeReference Unresolved = new TypeReference("", "?", null, null);

        /// <summary>Encodes as <c>[Assembly]Namespace.Type/Nested&lt;[Asm]Arg,…&gt;::Method&lt;[Asm]Arg,…&gt;(ParamType,…)</c>.</summary>
        public static string EncodeMethodToString(this MethodReference method)
        {
            var element = (method as GenericInstanceMethod)?.ElementMethod ?? method;
            var builder = new StringBuilder();
            AppendType(builder, method.DeclaringType);
            builder.Append("::").Append(element.Name);
            if (method is GenericInstanceMethod instance) AppendArguments(builder, instance.GenericArguments);
            builder.Append('(').Append(string.Join(",", element.Parameters.Select(p => p.ParameterType.FullName))).Append(')');
            return builder.ToString();
        }

        /// <summary>An unresolved reference: <see cref="AssemblyLoader.Resolve(MethodReference)"/> finds its method.</summary>
        public static MethodReference DecodeMethodFromString(this string text)
        {
            int position = 0;
            var type = ReadType(text, ref position);
            Expect(text, ref position, "::");
            var nameEnd = text.IndexOfAny(new[] { '<', '(' }, position);
            if (nameEnd < 0 || !text.EndsWith(')')) throw InvalidMethod(text);
            var method = new MethodReference(text.Substring(position, nameEnd - position), Unresolved, type);
            position = nameEnd;
            var arguments = text[position] == '<' ? ReadArguments(text, ref position) : null;
            Expect(text, ref position, "(");
            foreach (var parameter in SplitTopLevel(text.Substring(position, text.Length - position - 1)))
            {
                method.Parameters.Add(new ParameterDefinition(new TypeReference("", parameter, null, null)));
            }

            if (arguments == null) return method;
            var instance = new GenericInstanceMethod(method);
            foreach (var argument in arguments) instance.GenericArguments.Add(argument);
            return instance;
        }

        /// <summary>The method with its declaring type and generic arguments resolved to their definitions.</summary>
        public static MethodReference FullyResolve(this MethodReference method)
        {
            if (method is GenericInstanceMethod instance)
            {
                var result = new GenericInstanceMethod(instance.ElementMethod.FullyResolve());
                foreach (var argument in instance.GenericArguments) result.GenericArguments.Add(argument.FullyResolve());
                return result;
            }

            var declaringType = method.DeclaringType.FullyResolve();
            return declaringType is GenericInstanceType ? method.Resolve().OnType(declaringType) : method.Resolve();
        }

        internal static TypeReference FullyResolve(this TypeReference type)
        {
            if (type is not GenericInstanceType genericInstance) return type.Resolve() ?? type;
            var result = new GenericInstanceType(genericInstance.ElementType.Resolve());
            foreach (var argument in genericInstance.GenericArguments) result.GenericArguments.Add(argument.FullyResolve());
            return result;
        }

        /// <summary>The method definition as a member of a generic instance of its type.</summary>
        internal static MethodReference OnType(this MethodDefinition definition, TypeReference declaringType)
        {
            var method = new MethodReference(definition.Name, definition.ReturnType, declaringType)
            {
                HasThis = definition.HasThis,
                ExplicitThis = definition.ExplicitThis,
                CallingConvention = definition.CallingConvention,
            };
            foreach (var parameter in definition.GenericParameters) method.GenericParameters.Add(new GenericParameter(parameter.Name, method));
            foreach (var parameter in definition.Parameters) method.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
            return method;
        }

        private static void AppendType(StringBuilder builder, TypeReference type)
        {
            var element = type.GetElementType();
            var assembly = element.Scope is AssemblyNameReference name ? name.Name : element.Module.Assembly.Name.Name;
            builder.Append('[').Append(assembly).Append(']').Append(element.FullName);
            if (type is GenericInstanceType instance) AppendArguments(builder, instance.GenericArguments);
        }

        private static void AppendArguments(StringBuilder builder, IEnumerable<TypeReference> arguments)
        {
            builder.Append('<');
            var first = true;
            foreach (var argument in arguments)
            {
                if (!first) builder.Append(',');
                AppendType(builder, argument);
                first = false;
            }

            builder.Append('>');
        }

        private static TypeReference ReadType(string text, ref int position)
        {
            Expect(text, ref position, "[");
            var close = text.IndexOf(']', position);
            if (close < 0) throw InvalidMethod(text);
            var scope = new AssemblyNameReference(text.Substring(position, close - position), null);
            position = close + 1;
            var end = text.IndexOfAny(new[] { '<', ',', '>', ':' }, position);
            if (end < 0) throw InvalidMethod(text);
            TypeReference type = null;
            foreach (var name in text.Substring(position, end - position).Split('/'))
            {
                var dot = type == null ? name.LastIndexOf('.') : -1;
                type = new TypeReference(dot < 0 ? "" : name.Substring(0, dot), name.Substring(dot + 1), null, scope) { DeclaringType = type };
            }

            position = end;
            if (text[position] != '<') return type;
            var instance = new GenericInstanceType(type);
            foreach (var argument in ReadArguments(text, ref position)) instance.GenericArguments.Add(argument);
            return instance;
        }

        private static List<TypeReference> ReadArguments(string text, ref int position)
        {
            var arguments = new List<TypeReference>();
            do
            {
                position++;
                arguments.Add(ReadType(text, ref position));
            } while (position < text.Length && text[position] == ',');

            Expect(text, ref position, ">");
            return arguments;
        }

        /// <summary>Splits at the commas outside of generic argument lists.</summary>
        private static IEnumerable<string> SplitTopLevel(string text)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<') depth++;
                else if (text[i] == '>') depth--;
                else if (text[i] == ',' && depth == 0)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }

            if (text.Length > 0) yield return text.Substring(start);
        }

        private static void Expect(string text, ref int position, string expected)
        {
            if (string.CompareOrdinal(text, position, expected, 0, expected.Length) != 0) throw InvalidMethod(text);
            position += expected.Length;
        }

        private static FormatException InvalidMethod(string text) => new FormatException($"Invalid encoded method `{text}`");
    }

    public static class DirectoryUtil
    {
        public static string CreateTemporaryDirectory(string parent, string prefix)
        {
            var path = Path.Combine(parent, prefix + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string GetFileNameWithoutDllExeIfPresent(string path)
        {
            var name = Path.GetFileName(path);
            return name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        }
    }

    public static class CollectionExtensions
    {
        public static bool StartsWithFast(this string text, string prefix) => text.StartsWith(prefix, StringComparison.Ordinal);

        public static IEnumerable<List<T>> Chunked<T>(this IEnumerable<T> source, int size)
        {
            return source.Chunk(size).Select(chunk => chunk.ToList());
        }
    }
}
