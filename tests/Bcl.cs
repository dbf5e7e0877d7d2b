/*
 * Runs the built bcl.dll through `dotnet` as a child process in a new temporary folder, and
 * records its exit code, standard output and standard error for the tests to check. The paths come
 * from the repository root and the build configuration. The root is found by climbing from the
 * test binary's folder to the folder that holds bcl.slnx. The configuration is the name of the
 * folder above the test binary's folder. Each run returns the same instance, so a test can chain
 * calls and then read the results. Later runs reuse the folder and overwrite the results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Bcl.Tests
{
    /// <summary>Runs bcl as a process, in a new folder, on the example built beside it.</summary>
    public sealed class Bcl
    {
        private static readonly string Root = FindRoot();
        private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        public static readonly string GameFolder = Path.Combine(Root, "example", "Game", "bin", Configuration, "net10.0");
        public static readonly string Game = Path.Combine(GameFolder, "Game.dll");

        public readonly string Folder = Directory.CreateTempSubdirectory("bcl-test-").FullName;

        public int ExitCode { get; private set; }
        public string Out { get; private set; }
        public string Err { get; private set; }

        /// <summary>
        /// Splits only on '\n' and trims each piece, so a '\r' left by Windows line ends is
        /// dropped, and so are blank lines.
        /// </summary>
        public string[] OutLines => Out.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        public Bcl Run(params string[] args) => RunWith(new Dictionary<string, string>(), args);

        /// <summary>A value of null removes the variable.</summary>
        public Bcl RunWith(Dictionary<string, string> environment, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(Root, "src", "bin", Configuration, "net10.0", "bcl.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            foreach (var variable in environment)
            {
                if (variable.Value == null) start.Environment.Remove(variable.Key);
                else start.Environment[variable.Key] = variable.Value;
            }

            using var process = Process.Start(start);
            // Standard error is read asynchronously while standard output is read to its end. If
            // the child filled the error pipe while the test waited on output alone, both
            // processes would block.
            var error = process.StandardError.ReadToEndAsync();
            Out = process.StandardOutput.ReadToEnd();
            Err = error.Result;
            process.WaitForExit();
            ExitCode = process.ExitCode;
            return this;
        }

        /// <summary>Compiles for Linux on one CPU, into the library "game" of this folder.</summary>
        public Bcl Compile(params string[] args) => Run(new[] { "--platform=Linux", "--target=X64_SSE4", "--output=game" }.Concat(args).ToArray());

        public string Read(string name) => File.ReadAllText(Path.Combine(Folder, name));

        private static string FindRoot()
        {
            var folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "bcl.slnx"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
