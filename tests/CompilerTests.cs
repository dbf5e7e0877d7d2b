/*
 * End-to-end tests that run the compiler through a Bcl instance and check its exit code, console
 * output and the files written into its folder. Most tests use CompileMethods, which picks methods
 * by full name from the Game assembly folder, while others pass whole types or explicit platform
 * and target options. The info file game.txt is checked as text, holding one option per line,
 * groups split by --group or --target= lines, and --method=NAME--LINKNAME entries. The library
 * game.so is also read as a string, so tests can match its module, dispatch and method lines.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Bcl.Tests
{
    public class CompilerTests
    {
        /// <summary>
        /// Full names have the form [assembly]Namespace.Type::Method(parameter types). In a
        /// --method option, a suffix --NAME sets the link name and ; separates methods.
        /// </summary>
        private const string Add = "[Game]Game.MathFunctions::Add(System.Int32,System.Int32)";
        private const string Root = "[Game]Game.MathFunctions::Root(System.Double)";
        private const string Scale = "[Game]Game.MathFunctions::Scale(System.Single)";

        /// <summary>
        /// Puts the assembly folder option in front so that --method names resolve by assembly
        /// name, then appends the test's arguments unchanged.
        /// </summary>
        private static Bcl CompileMethods(params string[] args) => new Bcl().Compile(new[] { "--assembly-folder=" + Bcl.GameFolder }.Concat(args).ToArray());

        [Fact]
        public void TypeIsCompiledIntoOneLibraryWithItsInfoFile()
        {
            var bcl = new Bcl().Compile("--assembly=" + Bcl.Game, "--type=Game.MathFunctions");

            Assert.Equal(0, bcl.ExitCode);
            // The whole console output is one summary line, and 5 matches the public static
            // methods of Game.MathFunctions listed in MethodSelectionTests.
            Assert.Matches(@"^Compiled 1 library, containing 5 methods, in \d+ms using \d+ threads: .*game\.so$", bcl.OutLines.Single());
            var info = bcl.Read("game.txt").Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("Library: game", info[0]);
            Assert.Contains("--target=X64_SSE4", info);
            // Substring(9) drops the nine characters of --method=, and splitting on -- gives the
            // full name and the link name.
            var methods = info.Where(l => l.StartsWith("--method=")).Select(l => l.Substring(9).Split("--")).ToList();
            Assert.Equal(5, methods.Count);
            var library = bcl.Read("game.so");
            // Each method must start a library line, written as its link name, then its full name
            // and a space.
            Assert.All(methods, m => Assert.Contains($"\n{m[1]} {m[0]} ", library));
            Assert.Contains("global System.Single Game.MathFunctions::Factor", library);
        }

        [Fact]
        public void MethodWithoutLinkNameGetsPrefixAndHash()
        {
            // Add gets the explicit link name MyAdd and Root gets none.
            var bcl = CompileMethods("--method-prefix=pre_", $"--method={Add}--MyAdd;{Root}");

            Assert.Equal(0, bcl.ExitCode);
            var info = bcl.Read("game.txt");
            Assert.Contains($"--method={Add}--MyAdd\n", info);
            // Without a link name, the name is the --method-prefix followed by 16 uppercase hex
            // digits. The doubled braces keep the regex quantifier intact inside the interpolated
            // string.
            Assert.Matches($@"--method={Regex.Escape(Root)}--pre_[0-9A-F]{{16}}\n", info);
        }

        [Fact]
        public void GroupsKeepTheirOwnOptions()
        {
            // There are three groups split by --group: Fast float mode with Scale, then Add alone,
            // then the whole type.
            var bcl = CompileMethods("--float-mode=Fast", "--method=" + Scale, "--group", "--method=" + Add, "--group", "--assembly=" + Bcl.Game, "--type=Game.MathFunctions");

            Assert.Equal(0, bcl.ExitCode);
            // Skipping the text before the first --group line leaves one entry per group, in
            // order.
            var groups = bcl.Read("game.txt").Split("--group\n").Skip(1).ToArray();
            Assert.Equal(3, groups.Length);
            Assert.Contains("--type=Game.MathFunctions\n", groups[2]);
            Assert.Contains("--float-mode=Fast\n", groups[0]);
            Assert.Contains(Scale + "--", groups[0]);
            // An option given for one group does not carry over to the next.
            Assert.DoesNotContain("--float-mode", groups[1]);
            Assert.Contains(Add + "--", groups[1]);
            // The first group's float mode shows on its module line, whose name starts with 0_.
            Assert.Contains("float-mode=Fast", bcl.Read("game.so").Split('\n').Single(l => l.StartsWith("module 0_")));
        }

        [Fact]
        public void SeveralTargetsMakeOneLibraryThatDispatchesByCpu()
        {
            // Two targets joined by ; each get their own copy of every method.
            var bcl = new Bcl().Run("--platform=Linux", "--target=X64_SSE2;AVX2", "--output=game", "--assembly-folder=" + Bcl.GameFolder, $"--method={Add}--MyAdd;{Root}--MyRoot");

            Assert.Equal(0, bcl.ExitCode);
            var library = bcl.Read("game.so").Split('\n');
            Assert.Contains($"MyAdd_X64_SSE2 {Add} 4", library);
            Assert.Contains($"MyAdd_AVX2 {Add} 4", library);
            // There is one dispatch line per link name, listing its per-target copies (link name,
            // _, target) in the order the targets were given.
            Assert.Equal(new[] { "dispatch MyAdd MyAdd_X64_SSE2 MyAdd_AVX2", "dispatch MyRoot MyRoot_X64_SSE2 MyRoot_AVX2" }, library.Where(l => l.StartsWith("dispatch")));
            // Each --target= line opens a group in the info file, and both groups repeat the same
            // method entries.
            var groups = bcl.Read("game.txt").Split("--target=").Skip(1).ToArray();
            Assert.Equal(new[] { "X64_SSE2", "AVX2" }, groups.Select(g => g.Split('\n')[0]));
            Assert.All(groups, g => Assert.Contains($"--method={Add}--MyAdd\n", g));
        }

        [Fact]
        public void LinkXmlNamesEachImportOnce()
        {
            // Root calls the native sqrt import and Add calls nothing native, so one run yields
            // one linker entry and the other an empty linker element.
            var imports = CompileMethods("--target=AVX2", $"--method={Root};{Add}", "--generate-link-xml=link.xml");
            var none = CompileMethods("--method=" + Add, "--generate-link-xml=link.xml");

            Assert.Equal(0, imports.ExitCode);
            Assert.Equal("<linker>\n <assembly fullname=\"Game\">\n  <type fullname=\"Game.MathFunctions.Native\">\n   <method name=\"sqrt\"/>\n  </type>\n </assembly>\n</linker>\n", imports.Read("link.xml"));
            Assert.Equal("<linker>\n</linker>\n", none.Read("link.xml"));
        }

        [Fact]
        public void TimingsAndWarmupPrintTheSummaryOnce()
        {
            // Using both options together must still print the Compiled summary only once.
            var bcl = CompileMethods("--method=" + Add, "--log-timings", "--warmup");

            Assert.Equal(0, bcl.ExitCode);
            Assert.Single(bcl.OutLines, l => l.StartsWith("Compiled 1 library"));
            foreach (var timing in new[] { "Options processed in:", "Methods to compile:", "Compile and Link:", "CompileAndWrite:", "Link:", "Compile:" })
            {
                // Each label is followed by whitespace and a millisecond value with at most one
                // decimal digit.
                Assert.Contains(bcl.OutLines, l => Regex.IsMatch(l, $@"^{timing}\s+\d+(\.\d)?ms$"));
            }
        }

        [Fact]
        public void VerbosePrintsEachFunction()
        {
            var bcl = CompileMethods($"--method={Add}--MyAdd", "--verbose");

            // The verbose line gives the return type and method name, then the full --method value
            // including its link name.
            Assert.Contains($"Method: System.Int32 Game.MathFunctions::Add(System.Int32,System.Int32) Fullname: {Add}--MyAdd", bcl.OutLines);
        }

        [Fact]
        public void ManagedTypeInSignatureFailsTheCompile()
        {
            // Game.Text holds a method that takes System.String.
            var bcl = new Bcl().Compile("--assembly=" + Bcl.Game, "--type=Game.Text");

            Assert.Equal(1, bcl.ExitCode);
            Assert.Contains("error ERR_ManagedTypeNotSupported: The method `System.Int32 Game.Text::Length(System.String)` uses the managed type `System.String`", bcl.Err);
            // A failed compile leaves no library behind.
            Assert.False(File.Exists(Path.Combine(bcl.Folder, "game.so")));
        }

        [Fact]
        public void ErrorInOneGroupIsReported()
        {
            // The failing method is in the first group and Add is in the second, and the whole run
            // still ends with exit code 1.
            var bcl = CompileMethods("--method=[Game]Game.Text::Length(System.String)", "--group", "--method=" + Add);

            Assert.Equal(1, bcl.ExitCode);
            Assert.Contains("`System.String`", bcl.Err);
        }

        [Fact]
        public void DumpsPrintIlAndBackendBlocks()
        {
            // --dump takes stage names joined by ;, and each stage prints under a ------- header.
            var bcl = CompileMethods($"--method={Root}--MyRoot", "--dump=IL;Backend");

            Assert.Equal(0, bcl.ExitCode);
            Assert.Contains("------- IL\nSystem.Double Game.MathFunctions::Root(System.Double)\nIL_0000: ldarg.0\nIL_0001: call System.Double Game.MathFunctions/Native::sqrt(System.Double)\nIL_0006: ret\n", bcl.Out);
            // The Backend dump opens with the module line, which shows this run's defaults of
            // target X64_SSE4, platform Linux and the text backend.
            Assert.Contains($"------- Backend\nmodule 0_X64_SSE4 cpu=X64_SSE4 platform=Linux backend=text float-precision=Standard float-mode=Default optimize-for=Default debug=False\nMyRoot {Root} 7\n", bcl.Out);
        }

        [Fact]
        public void AndroidNeedsTheNdk()
        {
            // The two Android runs get ANDROID_NDK_ROOT mapped to null. Both the tool-chain check
            // and a real compile must fail with the NDK message, while the Linux check passes.
            var noNdk = new Dictionary<string, string> { ["ANDROID_NDK_ROOT"] = null };
            var linux = new Bcl().Run("--validate-external-tool-chain", "--platform=Linux", "--target=X64_SSE4");
            var android = new Bcl().RunWith(noNdk, "--validate-external-tool-chain", "--platform=Android", "--target=ARMV8A_AARCH64");
            var compile = new Bcl().RunWith(noNdk, "--platform=Android", "--target=ARMV8A_AARCH64", "--assembly-folder=" + Bcl.GameFolder, "--method=" + Add);

            Assert.Equal(0, linux.ExitCode);
            Assert.Equal(1, android.ExitCode);
            Assert.Contains("Android NDK was not found", android.Out);
            Assert.Equal(1, compile.ExitCode);
            Assert.Contains("Android NDK was not found", compile.Out);
        }

        [Fact]
        public void OtherBackendIsOverriddenUnlessNotLinking()
        {
            // On a linked build, backend other is replaced by text with a message. With --nolink
            // the choice stands, and game_0.o is written instead of game.so.
            var linked = CompileMethods("--method=" + Add, "--backend=other");
            var notLinked = CompileMethods("--method=" + Add, "--backend=other", "--nolink");

            Assert.Contains("Overriding backend due to platform constraints : 'text'", linked.Out);
            Assert.Contains("backend=text", linked.Read("game.so"));
            Assert.DoesNotContain("Overriding backend", notLinked.Out);
            Assert.Contains("backend=other", notLinked.Read("game_0.o"));
            Assert.False(File.Exists(Path.Combine(notLinked.Folder, "game.so")));
        }
    }
}
