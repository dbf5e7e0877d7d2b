/*
 * Checks bcl's cache of per-job libraries by compiling the example game more than once with one
 * Bcl, so its folder and cache folder persist between runs. An unchanged assembly takes all six
 * libraries from the cache, with the same contents as before. A one-instruction change to the
 * assembly makes all six compile again. Another target or optimization option does not take the
 * cached libraries.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace Bcl.Tests
{
    public class CacheTests
    {
        private static Bcl CompilePerJob(Bcl bcl, string game, params string[] args)
        {
            // The given arguments replace the default --target=X64_SSE4 rather than adding to it.
            // That is why the call with --optimize-for=Size repeats that target.
            return bcl.Run(new[] { "--platform=Linux", "--output=out/game", "--cache-directory=cache", "--output-mode=LibraryPerJob", "--include-root-assembly-references=false", "--root-assembly=" + game }
                .Concat(args.Length == 0 ? new[] { "--target=X64_SSE4" } : args).ToArray());
        }

        private static string[] ReadLibraries(Bcl bcl) => Directory.GetFiles(Path.Combine(bcl.Folder, "out"), "*.so").OrderBy(f => f).Select(File.ReadAllText).ToArray();

        [Fact]
        public void SecondRunTakesTheLibrariesFromTheCache()
        {
            var bcl = CompilePerJob(new Bcl(), Bcl.Game);
            var first = ReadLibraries(bcl);
            Directory.Delete(Path.Combine(bcl.Folder, "out"), true);
            CompilePerJob(bcl, Bcl.Game);

            Assert.Equal(0, bcl.ExitCode);
            Assert.StartsWith("Compiled 6 libraries (6 from cache), containing 6 methods", bcl.OutLines.Single());
            // Counts cache entries named as exactly 32 lowercase hex digits plus .so. Six are
            // expected, one per library.
            Assert.Equal(6, Directory.GetFiles(Path.Combine(bcl.Folder, "cache")).Count(f => System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(f), "^[0-9a-f]{32}\\.so$")));
            Assert.Equal(first, ReadLibraries(bcl));
        }

        [Fact]
        public void ChangedAssemblyCompilesAgain()
        {
            var bcl = new Bcl();
            var game = Path.Combine(bcl.Folder, "Game.dll");
            File.Copy(Bcl.Game, game);
            CompilePerJob(bcl, game);
            // The module is read from an in-memory copy of the bytes, so the file is not held open
            // when module.Write overwrites the same path.
            using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(game))))
            {
                var add = module.GetType("Game.SumJob").Methods.Single(m => m.Name == "Execute");
                // Single requires Execute to have exactly one Add. Turning it into Sub changes the
                // assembly's contents, so its cached libraries no longer match.
                add.Body.Instructions.Single(i => i.OpCode == OpCodes.Add).OpCode = OpCodes.Sub;
                module.Write(game);
            }

            CompilePerJob(bcl, game);

            Assert.Equal(0, bcl.ExitCode);
            Assert.StartsWith("Compiled 6 libraries, containing 6 methods", bcl.OutLines.Single());
        }

        [Fact]
        public void OtherTargetOrOptimizationDoesNotTakeTheCachedLibraries()
        {
            var bcl = CompilePerJob(new Bcl(), Bcl.Game);
            var otherTarget = CompilePerJob(bcl, Bcl.Game, "--target=AVX2").OutLines.Single();
            var otherOptimization = CompilePerJob(bcl, Bcl.Game, "--target=X64_SSE4", "--optimize-for=Size").OutLines.Single();

            Assert.StartsWith("Compiled 6 libraries, containing", otherTarget);
            Assert.StartsWith("Compiled 6 libraries, containing", otherOptimization);
        }
    }
}
