/*
 * Tests for --root-assembly, which picks methods from an assembly instead of by name. The expected
 * listing is Game's attributed static methods plus job entry points, each being Execute of the
 * engine's JobProducer closed over a job type. The tests cover listing, grouping by the options an
 * attribute carries, an assembly reference that can't be resolved, one library per job, the debug
 * log, and the refusal to mix roots with explicit methods or types.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace Bcl.Tests
{
    public class RootAssemblyTests
    {
        /// <summary>
        /// Fill is absent here although the type listing in MethodSelectionTests includes it.
        /// </summary>
        private static readonly string[] StaticMethods =
        {
            "Game.dll, [Game]Game.MathFunctions::Add(System.Int32,System.Int32)",
            "Game.dll, [Game]Game.MathFunctions::Add(System.Single,System.Single)",
            "Game.dll, [Game]Game.MathFunctions::Root(System.Double)",
            "Game.dll, [Game]Game.MathFunctions::Scale(System.Single)",
        };

        /// <summary>
        /// Jobs appear through JobProducer`1 instantiated with the job type. FillJob`1 is listed
        /// only closed over Int32, with the nested type written after /.
        /// </summary>
        private static readonly string[] Jobs =
        {
            "Game.dll, [Engine]Unity.Jobs.JobProducer`1<[Game]Game.SumJob>::Execute(T&)",
            "Game.dll, [Engine]Unity.Jobs.JobProducer`1<[Game]Game.MathFunctions/FillJob`1<[System.Private.CoreLib]System.Int32>>::Execute(T&)",
        };

        [Fact]
        public void ListsAttributedStaticMethodsAndJobs()
        {
            var all = new Bcl().Compile("--root-assembly=" + Bcl.Game, "--only-list-methods");
            var onlyStatic = new Bcl().Compile("--root-assembly=" + Bcl.Game, "--only-list-methods", "--only-static-methods");

            Assert.Equal(0, all.ExitCode);
            // Neither the unattributed method, the unattributed class or job, nor the open generic job
            Assert.Equal(StaticMethods.Concat(Jobs).OrderBy(x => x), all.OutLines.OrderBy(x => x));
            // --only-static-methods drops the two job entries.
            Assert.Equal(StaticMethods.OrderBy(x => x), onlyStatic.OutLines.OrderBy(x => x));
        }

        [Fact]
        public void CompilesOneLibraryWithAGroupPerAttributeOptions()
        {
            var bcl = new Bcl().Compile("--root-assembly=" + Bcl.Game);

            Assert.Equal(0, bcl.ExitCode);
            // The 4 static methods plus 2 jobs give the 6 methods in the summary.
            Assert.StartsWith("Compiled 1 library, containing 6 methods", bcl.OutLines.Single());
            var groups = bcl.Read("game.txt").Split("--target=").Skip(1).ToArray();
            Assert.Equal(2, groups.Length);
            // Scale carries the Fast float mode, so it forms a group by itself and the other five
            // methods share the remaining group.
            var fast = groups.Single(g => g.Contains("--float-mode=Fast\n"));
            Assert.Single(fast.Split('\n'), l => l.StartsWith("--method="));
            Assert.Contains("--method=[Game]Game.MathFunctions::Scale(System.Single)--", fast);
            Assert.Equal(5, groups.Single(g => g != fast).Split('\n').Count(l => l.StartsWith("--method=")));
        }

        [Fact]
        public void UnresolvedReferenceWarnsAndTheRunGoesOn()
        {
            var bcl = new Bcl();
            var game = Path.Combine(bcl.Folder, "Game.dll");
            // Writes a copy of Game.dll into this run's folder with an added reference to an
            // assembly named Missing, which cannot be resolved.
            using (var module = ModuleDefinition.ReadModule(Bcl.Game))
            {
                module.AssemblyReferences.Add(new AssemblyNameReference("Missing", new System.Version(1, 0)));
                module.Write(game);
            }

            // The run uses the same Bcl instance whose folder holds the modified copy.
            bcl.Compile("--root-assembly=" + game, "--only-list-methods");
            var rootAlone = new Bcl().Compile("--root-assembly=" + game, "--include-root-assembly-references=false", "--only-list-methods");

            Assert.Equal(0, bcl.ExitCode);
            // The warning is the first output line, and the listing after it is unchanged.
            Assert.StartsWith("Warning: Failed to resolve assembly: 'Missing", bcl.OutLines[0]);
            Assert.Equal(StaticMethods.Concat(Jobs).OrderBy(x => x), bcl.OutLines.Skip(1).OrderBy(x => x));
            Assert.Equal(0, rootAlone.ExitCode);
            // With references not followed, Missing is never looked up, so no warning appears.
            Assert.DoesNotContain(rootAlone.OutLines, l => l.StartsWith("Warning"));
        }

        [Fact]
        public void LibraryPerJobMakesOneLibraryPerMethod()
        {
            var bcl = new Bcl().Compile("--output-mode=LibraryPerJob", "--include-root-assembly-references=false", "--root-assembly=" + Bcl.Game);

            Assert.Equal(0, bcl.ExitCode);
            Assert.StartsWith("Compiled 6 libraries, containing 6 methods", bcl.OutLines.Single());
            // The third --separated part of each --method line is the link name, which each
            // library file name carries after game_.
            var linkNames = bcl.Read("game.txt").Split('\n').Where(l => l.StartsWith("--method=")).Select(l => l.Split("--")[2]).ToList();
            Assert.Equal(6, linkNames.Distinct().Count());
            Assert.All(linkNames, name => Assert.True(File.Exists(Path.Combine(bcl.Folder, $"game_{name}.so"))));
        }

        [Fact]
        public void DebugVariableWritesTheLog()
        {
            // With UNITY_BURST_DEBUG set to 1, the run writes Logs/burst_bcl.log in its folder,
            // holding the arguments and the resolved methods.
            var bcl = new Bcl().RunWith(new Dictionary<string, string> { ["UNITY_BURST_DEBUG"] = "1" },
                "--platform=Linux", "--target=X64_SSE4", "--root-assembly=" + Bcl.Game, "--only-list-methods");

            var log = bcl.Read(Path.Combine("Logs", "burst_bcl.log"));
            Assert.Contains("--root-assembly=" + Bcl.Game + "\n", log);
            Assert.Contains("Resolved methods:\n[Engine]Unity.Jobs.JobProducer`1<[Game]Game.MathFunctions/FillJob`1<", log);
            // Six lines start with [, one for each of the 4 static methods and 2 jobs.
            Assert.Equal(6, log.Split('\n').Count(l => l.StartsWith("[")));
        }

        [Fact]
        public void RootAssemblyWithTypeIsRefused()
        {
            // Combining --root-assembly with --assembly and --type ends the run with exit code 1.
            var bcl = new Bcl().Compile("--root-assembly=" + Bcl.Game, "--assembly=" + Bcl.Game, "--type=Game.MathFunctions");

            Assert.Equal(1, bcl.ExitCode);
            Assert.Contains("Specifying both assembly roots and explicit methods/types at the same time is not allowed.", bcl.Out);
        }
    }
}
