/*
 * Collects the methods to compile from the root assemblies, and optionally from every assembly
 * they reference, and groups them by the compiler options that their BurstCompile attribute sets.
 * Types are scanned through a work queue that starts with every loaded type, so generic jobs are
 * reached only through their closed instances found in method bodies. Methods whose attributes
 * give the same option values share one cloned options object, and each method is handed to
 * AddMethodToGroup under a link name built from the method prefix and its hash.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using Unity.Burst;
using Burst.Compiler.IL;

namespace Burst.Bcl
{
    public partial class BclApp
    {
        /// <summary>
        /// Finds the methods to compile in the root assemblies (and their references when asked):
        /// the static methods that carry the BurstCompile attribute in a type that carries it, and,
        /// unless only static methods are asked for, the producer's Execute method of each job struct
        /// that carries it. A generic job is compiled for each closed instance that a visited method
        /// body uses.
        /// </summary>
        private List<LibraryCompilationRequest> FindExecuteMethods(List<string> rootAssemblies, bool includeReferences)
        {
            var assemblies = new List<AssemblyDefinition>();
            foreach (var rootAssembly in rootAssemblies)
            {
                LoadAssembly(rootAssembly, assemblies);
            }

            if (includeReferences)
            {
                // Keyed by simple assembly name; ToDictionary throws ArgumentException if two root
                // assemblies share one.
                var visited = assemblies.ToDictionary(x => x.Name.Name);
                foreach (var assembly in assemblies)
                {
                    LoadAllAssemblyReferences(assembly, visited);
                }

                // The map's values, which hold the roots and any entries added while loading
                // references; their order is not specified.
                assemblies = visited.Values.ToList();
            }

            // Every type of every module, nested types included, starts with CollectStaticMethods
            // set to true; only the generic instances queued later have it false.
            var typesToVisit = new Queue<TypeToVisit>(assemblies.SelectMany(x => x.Modules).SelectMany(x => x.GetAllTypes()).Select(x => new TypeToVisit(x, true)));
            // Deduplicates by full name, so List<int> used in many bodies is queued once, and the
            // loop does not revisit an instance.
            var genericInstancesSeen = new HashSet<string>();
            // Cache of option sets keyed by the four attribute values, so equal attributes yield
            // the same BclOptions object.
            var optionsByAttributeValues = new Dictionary<(FloatMode?, FloatPrecision?, bool?, OptimizeFor?), BclOptions>();
            var libraryCompilationRequests = new List<LibraryCompilationRequestBuilder>();

            void AddMethod(MethodReference method, TypeReference jobType, CustomAttribute attribute)
            {
                // Each null value keeps the global option: an attribute that sets only FloatMode =
                // Fast gives a clone of Options with only FloatMode changed.
                var values = GetOptionsFromAttributeHelper(attribute);
                if (!optionsByAttributeValues.TryGetValue(values, out var options))
                {
                    options = (BclOptions)Options.Clone();
                    options.FloatMode = values.Item1 ?? options.FloatMode;
                    options.FloatPrecision = values.Item2 ?? options.FloatPrecision;
                    options.Debug = values.Item3 ?? options.Debug;
                    options.OptimizeFor = values.Item4 ?? options.OptimizeFor;
                    optionsByAttributeValues.Add(values, options);
                }

                // The job type is null for static methods and is the job struct for producer
                // Execute methods.
                AddMethodToGroup(libraryCompilationRequests, new MethodReferenceWithLinkName(method, Options.MethodPrefix + HashMethod(method), jobType), options);
            }

            while (typesToVisit.Count > 0)
            {
                var typeToVisit = typesToVisit.Dequeue();
                var type = typeToVisit.Type;
                // For a generic instance this gives the open definition, so its attributes and
                // methods are read from that definition.
                var typeDefinition = type.Resolve();
                var typeAttribute = GetBurstCompileAttribute(typeDefinition.CustomAttributes);

                if (typeToVisit.CollectStaticMethods)
                {
                    foreach (var method in typeDefinition.Methods)
                    {
                        // A method is collected only when it is static and both it and its
                        // declaring type carry the attribute.
                        var methodAttribute = typeAttribute != null && method.IsStatic ? GetBurstCompileAttribute(method.CustomAttributes) : null;
                        if (methodAttribute != null)
                        {
                            AddMethod(method, null, methodAttribute);
                        }

                        // The body scan runs for every method, attributed or not, except in
                        // static-only mode or when the method has no body.
                        if (Options.OnlyStaticMethods || !method.HasBody) continue;

                        // Queue the closed generic instances that the body uses, as they may be jobs
                        var usedTypes = method.Body.Variables.Select(x => x.VariableType)
                            .Concat(method.Body.Instructions.Select(x => x.Operand switch
                            {
                                TypeReference operandType => operandType,
                                MemberReference member => member.DeclaringType,
                                _ => null,
                            }));
                        // The operand switch takes a type operand itself and the declaring type of
                        // a field or method operand; OfType then drops nulls and non-generic
                        // types. An instance that still holds open parameters, such as FillJob<T>
                        // inside a generic method, is skipped.
                        foreach (var usedType in usedTypes.OfType<GenericInstanceType>())
                        {
                            if (!usedType.ContainsGenericParameter && genericInstancesSeen.Add(usedType.FullName))
                            {
                                // Queued with CollectStaticMethods false, so its static methods
                                // are not collected again and its bodies are not scanned; only its
                                // job interfaces are checked.
                                typesToVisit.Enqueue(new TypeToVisit(usedType, false));
                            }
                        }
                    }
                }

                // Only attributed value types become jobs here; a definition with generic
                // parameters is skipped, and its closed instances come through the queue instead.
                if (Options.OnlyStaticMethods || typeAttribute == null || !typeDefinition.IsValueType || type.ContainsGenericParameter || type.HasGenericParameters)
                {
                    continue;
                }

                foreach (var jobInterface in typeDefinition.Interfaces)
                {
                    // An interface is a job interface when its definition carries
                    // JobProducerTypeAttribute, compared by full name; an interface that cannot be
                    // resolved gives null and is skipped.
                    var producerAttribute = jobInterface.InterfaceType.Resolve()?.CustomAttributes.FirstOrDefault(x => x.AttributeType.FullName == "Unity.Jobs.JobProducerTypeAttribute");
                    if (producerAttribute == null) continue;

                    // The producer is an open generic type: its Execute is compiled on Producer<ThisJob>
                    var producer = ((TypeReference)producerAttribute.ConstructorArguments[0].Value).Resolve();
                    // First throws if the producer has no Execute; when there are overloads, the
                    // first one in metadata order is taken.
                    var executeDefinition = producer.Methods.First(x => x.Name == "Execute");
                    // Built by hand on Producer<Job>: for SumJob, the declaring type is the
                    // producer instantiated with SumJob. HasThis is copied so that the calling
                    // convention matches.
                    var execute = new MethodReference(executeDefinition.Name, executeDefinition.ReturnType, producer.MakeGenericInstanceType(type)) { HasThis = executeDefinition.HasThis };
                    foreach (var parameter in executeDefinition.Parameters)
                    {
                        // Only the parameter types are copied, so any type that mentions the
                        // producer's type parameter stays generic and is bound by the instance's
                        // argument.
                        execute.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
                    }

                    // The options come from the job type's attribute, not from the producer's.
                    AddMethod(execute, type, typeAttribute);
                }
            }

            // One request per builder, named by its suffix and holding that builder's method
            // groups.
            return libraryCompilationRequests.Select(x =>
            {
                var request = new LibraryCompilationRequest(x.NameSuffix);
                request.MethodGroups.AddRange(x.MethodGroups.Values);
                return request;
            }).ToList();
        }
    }
}
