/*
 * Parses the command line into options, rejects invalid option combinations, and then either
 * validates the external tool chain or compiles the selected methods into native libraries. If the
 * first argument is "+burstc", Main hands the remaining arguments to BurstcApp instead.
 * BuildTheThing runs once for a normal build, or twice when a warmup pass is requested. It takes
 * the method list from BclApp and then either prints that list or compiles and links it. On the
 * real pass it prints a summary, writes an info text file and can write a linker XML file.
 * Compiler diagnostics go through a DiagnosticPrinterTask that prints them on one background task.
 * Exit codes are 0 for success or help, -1 for bad options and 1 for build failures.
 */
using Burst.Backend;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Aot;
using Burst.Compiler.IL.Helpers;
using Burst.Options;
using Mono.Cecil;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Burst.Burstc;
using Unity.Burst;

namespace Burst.Bcl
{
    internal class Program
    {
        /// <summary>
        /// Prints the fixed usage lines, then the description of every option registered in the
        /// set. Main calls it after an option error and for --help.
        /// </summary>
        private static void PrintUsage(OptionSet optionSet)
        {
            Console.WriteLine("Usage: bcl.exe [options]");
            Console.WriteLine("       bcl.exe --platform=<platform> --assembly=<PathToAssembly.dll_or_exe> --type=<TypeName>");
            Console.WriteLine("       bcl.exe --platform=<platform> --assembly-folder=<path1;path2> --method=<FullMethodName[--MethodHash];method2>");
            Console.WriteLine("       bcl.exe --validate-external-tool-chain --platform=<platform>");
            optionSet.WriteOptionDescriptions(Console.Out);
        }

        private static void Main(string[] args)
        {
            // The "+burstc" marker is stripped before the remaining arguments are handed on, and
            // this path skips all of the option handling below.
            if (args.Length > 0 && args[0] == "+burstc")
            {
                BurstcApp.Start(args.Skip(1).ToArray());
                return;
            }
            var timer = Stopwatch.StartNew();

            // Auto is only the initial target: the check after Configure rejects it if it is still
            // among the targets. DynamicDump prints a header line naming the flags, followed by
            // the dumped text.
            var options = new BclOptions()
            {
                Target = TargetCpu.Auto,
                FloatPrecision = FloatPrecision.Standard,
                DynamicDump = (flags, s) =>
                {
                    Console.WriteLine($"------- {flags}\n{s}");
                },
            };

            bool showHelp = false;
            var optionSet = new OptionSet();
            options.ConfigureOption(optionSet);
            // The callback gets a non-null value when the flag is present. Help is acted on only
            // after parsing and validation succeed, because any failure exits with -1 first.
            optionSet.Add("help", "Show Help", help =>
            {
                showHelp = help != null;
            });

            try
            {
                // Configure and every check below share the catch block. Any exception prints its
                // message in red, then the usage text, then exits with -1.
                options.Configure(args);

                if (options.LogTimings)
                {
                    // The format {,7:0} right-aligns the millisecond count in seven characters, so
                    // 42 prints as five spaces followed by 42. A fresh stopwatch is then started,
                    // so the next step is timed on its own.
                    Console.WriteLine($"Options processed in:           {timer.ElapsedMilliseconds,7:0}ms");
                    timer = Stopwatch.StartNew();
                }

                // Auto is refused even when other targets are also given, and so is an empty
                // target list.
                if (options.Targets.Count == 0 || options.Targets.Contains(TargetCpu.Auto))
                {
                    throw new OptionException("Default --target=auto is not supported. You must specify a valid CPU target", "--target");
                }

                // Validate --root-assembly is set if --output-mode=LibraryPerJob is
                if (options.OutputMode == BclOutputMode.LibraryPerJob && options.RootAssemblies.Count == 0)
                {
                    throw new OptionException("If --output-mode=LibraryPerJob then you must set --root-assembly", "--root-assembly");
                }

                // In LibraryPerJob mode, root assembly references must be explicitly turned off.
                // The default value of IncludeRootAssemblyReferences is not visible here.
                if (options.OutputMode == BclOutputMode.LibraryPerJob && options.IncludeRootAssemblyReferences)
                {
                    throw new OptionException("If --output-mode=LibraryPerJob then you must set --include-root-assembly-references=false", "--include-root-assembly-references");
                }

                // The cache requires a single target and one library per job
                if (options.CacheDirectory != null)
                {
                    // For example, two --target values together with --cache-directory fail here,
                    // before the output mode is even checked.
                    if (options.Targets.Count > 1)
                    {
                        throw new OptionException("If --cache-directory is set then you must only set one --target", "--target");
                    }

                    if (options.OutputMode != BclOutputMode.LibraryPerJob)
                    {
                        throw new OptionException("If --cache-directory is set then you must set --output-mode=LibraryPerJob", "--output-mode");
                    }
                }
            }
            catch (Exception e)
            {
                WriteColor(ConsoleColor.Red, () => Console.WriteLine(e.Message));
                  
                PrintUsage(optionSet);
                Environment.Exit(-1);
            }

            // Because of this ordering, --help combined with an invalid option combination still
            // reports the error and exits with -1.
            if (showHelp)
            {
                PrintUsage(optionSet);
                Environment.Exit(0);
            }
            // This warning is disabled after parsing, whatever the command line says.
            options.DisableWarnings.Add(DiagnosticId.WRN_ExceptionThrownInNonSafetyCheckGuardedFunction);
            // These two calls run after Configure so they see the parsed platform.
            options.UpdateObjectFormatFromPlatform();
            options.UpdateDebugInfoFromPlatform();

            if (options.LogTimings)
            {
                Console.WriteLine($"UpdateObjectFormatFromPlatform: {timer.ElapsedMilliseconds,7:0}ms");
                timer = Stopwatch.StartNew();
            }

            // Tool-chain validation is a standalone mode. It exits with 0 on success, or prints
            // the message in red and exits with 1, and never reaches compilation.
            if (options.ValidateExternalToolChain)
            {
                using (var bclApp = new BclApp(options))
                {
                    try
                    {
                        bclApp.ValidateExternalToolChain();
                    }
                    catch (Exception e)
                    {
                        WriteColor(ConsoleColor.Red, () => Console.WriteLine(e.Message));
                        Environment.Exit(1);
                    }

                    Environment.Exit(0);
                }
            }

            // create the new group, if we were grouping in the commandline
            if (options.Groups.Count > 0)
            {
                options.PushGroup();
            }

            try
            {
                // Leaving this using block disposes the printer, which cancels it, prints any
                // queued messages and waits. Because of this, diagnostics appear before the catch
                // handlers below write their own error.
                using (var diagnosticPrinterTask = DiagnosticPrinterTask.Create())
                {
                    // Every field of the struct is a reference, so the copy captured by this
                    // delegate shares the same queue as the printer that is disposed.
                    options.DynamicDiagnostic = diagnosticPrinterTask.Add;
                    // The groups were cloned before the printer existed, and compile with their own options.
                    options.Groups.ForEach(group => group.DynamicDiagnostic = diagnosticPrinterTask.Add);

                    // Warmup, compile once but ignore any timings/results
                    if (options.Warmup)
                    {
                        // The warmup pass runs with timing logs turned off. Warmup is then
                        // cleared, so the second pass prints the summary and writes the output
                        // files.
                        var oldLogTimings = options.LogTimings;
                        options.LogTimings = false;

                        BuildTheThing(options, ref timer);

                        options.LogTimings = oldLogTimings;
                        options.Warmup = false;
                        // Restart so the first step timing of the real pass counts from here.
                        timer.Restart();
                    }

                    BuildTheThing(options, ref timer);
                }
            }
            catch (AotLinkerException linkerException)
            {
                WriteColor(ConsoleColor.Red, () => Console.WriteLine(linkerException.Message));
                Environment.Exit(1);
            }
            catch (CompilerAbortException)
            {
                // The errors have already been printed
                Environment.Exit(1);
            }
            catch (Exception exception)
            {
                string errorMessage;
                string errorDetail;

                // A BclAppException shows its own message, plus its inner exception's details on
                // stderr when one exists. Any other exception gets a generic header, followed by
                // its full text including the stack trace.
                if (exception is BclAppException)
                {
                    errorMessage = exception.Message;
                    errorDetail = exception.InnerException?.ToString();
                }
                else
                {
                    errorMessage = "An unexpected exception occurred: ";
                    errorDetail = exception.ToString();
                }
                WriteColor(ConsoleColor.Red, () => Console.WriteLine(errorMessage));
                if (errorDetail != null)
                {
                    Console.Error.WriteLine(errorDetail);
                }
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Unless linking is disabled, asks BclApp which backend the platform requires. The backend
        /// is overridden, with a green notice, only when that name is non-empty and differs from
        /// the current one. A new BclApp is built on each call, so the warmup pass and the real
        /// pass each get their own.
        /// </summary>
        private static BclApp GetApp(BclOptions options)
        {
            if (!options.NoLink)
            {
                var newBackendName = BclApp.DetermineLLVMBackend(options);
                if (!string.IsNullOrEmpty(newBackendName) && newBackendName != options.BackendName)
                {
                    options.BackendName = newBackendName;
                    WriteColor(ConsoleColor.Green, () => Console.WriteLine("Overriding backend due to platform constraints : '" + options.BackendName + "'"));
                }
            }

            return new BclApp(options);
        }

        /// <summary>
        /// Run the Burst compiler.
        /// </summary>
        private static void BuildTheThing(BclOptions options, ref Stopwatch individualTimer)
        {
            // The clock times the whole build for the Total line and the summary. individualTimer
            // belongs to the caller and is restarted after each logged step.
            var clock = Stopwatch.StartNew();

            using (var bclApp = GetApp(options))
            {
                if (options.LogTimings)
                {
                    Console.WriteLine($"new BclApp:                     {individualTimer.ElapsedMilliseconds,7:0}ms");
                    individualTimer.Restart();
                }

                if (options.LogTimings)
                {
                    Console.WriteLine($"Backend Reload:                 {individualTimer.ElapsedMilliseconds,7:0}ms");
                    individualTimer.Restart();
                }

                // The same request list is used for listing, compiling, the info file and the link
                // XML.
                var libraryCompilationRequests = bclApp.GetMethodsToCompile();

                // Listing mode prints one "module, encoded method" line per method and returns
                // before compiling. The module is taken from the method's TypeReference when one
                // is set, otherwise from the resolved method.
                if (options.OnlyListMethods)
                {
                    foreach (var libreq in libraryCompilationRequests)
                    {
                        foreach (var methodGroup in libreq.MethodGroups)
                        {
                            foreach (var method in methodGroup.Methods)
                            {
                                var resolved = method.MethodReference.FullyResolve();
                                if (method.TypeReference != null)
                                {
                                    Console.WriteLine($"{method.TypeReference.Module.Name}, {resolved.EncodeMethodToString()}");
                                }
                                else
                                {
                                    Console.WriteLine($"{resolved.Module.Name}, {resolved.EncodeMethodToString()}");
                                }
                            }
                        }
                    }
                    return;
                }

                if (options.LogTimings)
                {
                    Console.WriteLine($"Methods to compile:             {individualTimer.ElapsedMilliseconds,7:0}ms");
                    individualTimer.Restart();
                }


                var bclLibraryResult = bclApp.CompileAndLink(libraryCompilationRequests);

                if (options.LogTimings)
                {
                    Console.WriteLine($"Compile and Link:               {individualTimer.ElapsedMilliseconds,7:0}ms");
                    individualTimer.Restart();
                }

                if (options.LogTimings)
                {
                    Console.WriteLine($"Total:                          {clock.ElapsedMilliseconds,7:0}ms");
                    Console.WriteLine();
                }

                // With no results the process exits with 0 at once, so no summary is printed and
                // no info or XML file is written.
                if (bclLibraryResult.LibraryResults.Count == 0)
                {
                    WriteColor(ConsoleColor.Green, () => Console.WriteLine("No libraries compiled."));
                    Environment.Exit(0);
                    return;
                }

                // Do not output the summary when we are just warming up.
                if (!options.Warmup)
                {
                    var numLibraries = bclLibraryResult.LibraryResults.Count;
                    // Cached libraries count too. For example, one library with groups of 3 and 2
                    // methods plus a cached library with 4 methods gives 9.
                    var numMethodsCompiled = bclLibraryResult.LibraryResults.Sum(x => x.LibraryCompilationRequest.MethodGroups.Sum(y => y.Methods.Count));
                    var numFromCache = bclLibraryResult.LibraryResults.Count(x => x.FromCache);
                    WriteColor(ConsoleColor.Green, () =>
                    {
                        // For example "Compiled 1 library" or "Compiled 3 libraries (2 from
                        // cache)".
                        Console.Write($"Compiled {numLibraries} {(numLibraries > 1 ? "libraries" : "library")}");
                        if (numFromCache > 0)
                        {
                            Console.Write($" ({numFromCache} from cache)");
                        }
                        Console.Write($", containing {numMethodsCompiled} methods, in {clock.ElapsedMilliseconds}ms using {bclLibraryResult.UsedThreads} threads");
                        if (numLibraries == 1)
                        {
                            // Output paths are printed only when exactly one library was produced.
                            Console.Write(": " + string.Join(",", bclLibraryResult.LibraryResults[0].Outputs.Select(x => x.Path)));
                        }
                        Console.WriteLine();
                    });

                    // Display timing only if CompilerOptions.LogTimings
                    if (numLibraries == 1 && options.LogTimings)
                    {
                        // When there are no formatted timings, an empty line is printed instead.
                        WriteColor(ConsoleColor.Yellow, () => Console.WriteLine(bclLibraryResult.LibraryResults[0].GetFormattedTimings() ?? ""));
                    }

                    GenerateInfoTextFile(options, libraryCompilationRequests);

                    if (!string.IsNullOrEmpty(options.GenerateLinkXml))
                    {
                        GenerateLinkXML(options, libraryCompilationRequests);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a .txt file beside the object output path. For each library it writes a
        /// "Library:" line made of the output's base name plus the request's suffix, then each
        /// group's options dump. For each exported function it then writes a --method= line holding
        /// the encoded method and its link name, joined by "--" as in the usage text. A blank line
        /// separates libraries.
        /// </summary>
        private static void GenerateInfoTextFile(BclOptions options, List<BclApp.LibraryCompilationRequest> libraryCompilationRequests)
        {
            using (var infoWriter = new StreamWriter(Path.ChangeExtension(options.GetObjectOutputPath(), ".txt")))
            {
                foreach (var libreq in libraryCompilationRequests)
                {
                    infoWriter.WriteLine("Library: " + Path.GetFileNameWithoutExtension(options.GetObjectOutputPath()) +
                                         libreq.NameSuffix);
                    foreach (var methodGroup in libreq.MethodGroups)
                    {
                        methodGroup.Options.DumpTo(infoWriter);
                        foreach (var method in methodGroup.ExportedFunctions)
                        {
                            var methodWithGenericsResolved = method.Method.FullyResolve();
                            infoWriter.WriteLine("--method=" + methodWithGenericsResolved.EncodeMethodToString() + "--" + method.LinkName);
                            // Verbose mode also echoes each method in color: its display form, its
                            // encoded name and its link name.
                            if (options.Verbose)
                            {
                                Console.Write("Method: ");
                                WriteColor(ConsoleColor.Yellow,
                                    () => Console.Write($"{methodWithGenericsResolved}"));
                                Console.Write(" Fullname: ");
                                WriteColor(ConsoleColor.Blue,
                                    () => Console.Write(methodWithGenericsResolved.EncodeMethodToString()));
                                Console.Write("--");
                                WriteColor(ConsoleColor.Cyan,
                                    () => Console.Write(method.LinkName));
                                Console.WriteLine();
                            }
                        }
                    }
                    infoWriter.WriteLine();
                }
            }
        }

        /// <summary>
        /// Gathers the imported functions of every method group into one set, so an import repeated
        /// across groups or libraries is written once (duplicates are decided by FunctionImport's
        /// own equality). It then writes them as linker XML grouped by assembly.
        /// </summary>
        private static void GenerateLinkXML(BclOptions options, List<BclApp.LibraryCompilationRequest> libraryCompilationRequests)
        {
            var allImportedFunctions = new HashSet<FunctionImport>();
            foreach (var libreq in libraryCompilationRequests)
            {
                foreach (var methodGroup in libreq.MethodGroups)
                {
                    allImportedFunctions.UnionWith(methodGroup.ImportedFunctions);
                }
            }

            using (var writer = new StreamWriter(options.GenerateLinkXml))
            {
                writer.WriteLine("<linker>");
                string currAssemblyName = "";
                // Sorting by assembly name puts each assembly's imports next to each other, so
                // each assembly element is opened once and closed when the name changes. For
                // example, the order A, A, B gives an A element with two type entries, then a B
                // element with one.
                foreach (var funcImport in allImportedFunctions.OrderBy(a => a.AssemblyName))
                {
                    if (currAssemblyName != funcImport.AssemblyName)
                    {
                        if (currAssemblyName != "")
                        {
                            writer.WriteLine(" </assembly>");
                        }

                        writer.WriteLine(" <assembly fullname=\"" + funcImport.AssemblyName + "\">");
                        currAssemblyName = funcImport.AssemblyName;
                    }

                    // The nested-type separator '/' becomes '.', and XText escapes the type name
                    // as XML text before it is written into the attribute.
                    writer.WriteLine($"  <type fullname=\"{new XText(funcImport.FullTypePath.Replace('/', '.'))}\">");
                    writer.WriteLine("   <method name=\"" + funcImport.MethodName + "\"/>");
                    writer.WriteLine("  </type>");
                }

                // With no imports, no assembly element was ever opened, so only the linker tags
                // are written.
                if (allImportedFunctions.Count > 0)
                    writer.WriteLine(" </assembly>");
                writer.WriteLine("</linker>");
            }
        }

        /// <summary>
        /// Lets compile threads queue diagnostics, which a single background task prints in the
        /// order they arrive. Create must be used to build it, and Dispose must run to flush the
        /// queue.
        /// </summary>
        private struct DiagnosticPrinterTask : IDisposable
        {
            private readonly BlockingCollection<DiagnosticMessage> _backgroundTaskDiagnosticQueue;
            private readonly CancellationTokenSource _backgroundTaskCancellationTokenSource;
            private readonly Task _task;

            private DiagnosticPrinterTask(BlockingCollection<DiagnosticMessage> backgroundTaskDiagnosticQueue,
                CancellationTokenSource backgroundTaskCancellationTokenSource, Task task)
            {
                _backgroundTaskDiagnosticQueue = backgroundTaskDiagnosticQueue;
                _backgroundTaskCancellationTokenSource = backgroundTaskCancellationTokenSource;
                _task = task;
            }

            public static DiagnosticPrinterTask Create()
            {
                var backgroundTaskDiagnosticQueue = new BlockingCollection<DiagnosticMessage>();
                var backgroundTaskCancellationToken = new CancellationTokenSource();
                // Take blocks until a message arrives or the token is cancelled. Cancellation
                // moves on to the drain loop, so messages queued before Dispose are still printed.
                var task = new Task(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var message =
                                backgroundTaskDiagnosticQueue.Take(backgroundTaskCancellationToken.Token);
                            PrintMessage(message);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // keep going to drain
                    }

                    // Checking Count before each Take without a token keeps the loop from
                    // blocking. Once CompleteAdding has run, no new messages can arrive.
                    while (backgroundTaskDiagnosticQueue.Count > 0)
                    {
                        var message = backgroundTaskDiagnosticQueue.Take();
                        PrintMessage(message);
                    }
                });
                task.Start();
                return new DiagnosticPrinterTask(backgroundTaskDiagnosticQueue, backgroundTaskCancellationToken, task);
            }

            public void Add(DiagnosticMessage message)
            {
                _backgroundTaskDiagnosticQueue.Add(message);
            }

            /// <summary>
            /// The order matters. Cancel wakes a Take that is blocked, CompleteAdding makes any
            /// later Add throw, and Wait returns only after the drain has finished.
            /// </summary>
            public void Dispose()
            {
                _backgroundTaskCancellationTokenSource.Cancel();
                _backgroundTaskDiagnosticQueue.CompleteAdding();
                _task.Wait();
            }

            /// <summary>
            /// Errors print in red and every other message type in yellow, both to standard error.
            /// </summary>
            internal static void PrintMessage(DiagnosticMessage message)
            {
                if (message.Descriptor.Type == LogMessageType.Error)
                {
                    WriteColor(ConsoleColor.Red, () => Console.Error.WriteLine(message));
                }
                else
                {
                    WriteColor(ConsoleColor.Yellow, () => Console.Error.WriteLine(message));
                }
            }
        }

        /// <summary>
        /// The previous foreground color is restored in a finally block, even if the write throws.
        /// </summary>
        private static void WriteColor(ConsoleColor color, Action write)
        {
            var current = Console.ForegroundColor;
            Console.ForegroundColor = color;
            try
            {
                write();
            }
            finally
            {
                Console.ForegroundColor = current;
            }
        }
    }
}
