/*
 * Runs bcl with various command lines and checks its output and exit code. --help prints the usage
 * and each listed option. Each bad command line exits with 255 and prints its message before the
 * usage text. +burstc passes every later argument through without parsing it.
 */
using Xunit;

namespace Bcl.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsUsageAndEveryOption()
        {
            var bcl = new Bcl().Run("--help", "--target=X64_SSE4");

            Assert.Equal(0, bcl.ExitCode);
            Assert.StartsWith("Usage: bcl.exe [options]", bcl.Out);
            foreach (var option in new[] { "--platform=", "--target=", "--output=", "--cache-directory=", "--dump=", "--method=", "--root-assembly=", "--output-mode=", "--help" })
            {
                Assert.Contains(option, bcl.Out);
            }
        }

        [Theory]
        [InlineData("Default --target=auto is not supported", "--platform=Linux")]
        [InlineData("Default --target=auto is not supported", "--target=auto")]
        [InlineData("you must set --root-assembly", "--target=X64_SSE4", "--output-mode=LibraryPerJob")]
        [InlineData("you must set --include-root-assembly-references=false", "--target=X64_SSE4", "--output-mode=LibraryPerJob", "--root-assembly=Game.dll")]
        [InlineData("you must only set one --target", "--target=X64_SSE2;AVX2", "--cache-directory=cache")]
        [InlineData("you must set --output-mode=LibraryPerJob", "--target=X64_SSE4", "--cache-directory=cache")]
        [InlineData("Invalid value `Nope` for option --output-mode=", "--target=X64_SSE4", "--output-mode=Nope")]
        [InlineData("Unknown argument `--no-such-option`", "--target=X64_SSE4", "--no-such-option")]
        public void BadCommandLinePrintsItsMessageAndUsage(string message, params string[] args)
        {
            var bcl = new Bcl().Run(args);

            Assert.Equal(255, bcl.ExitCode);
            // If the message is absent, IndexOf gives -1 and slicing from it throws, which fails
            // the test. Otherwise this checks that the message text is present in full.
            Assert.StartsWith(message, bcl.Out[bcl.Out.IndexOf(message)..]);
            // The message must come before the usage. If the usage is missing, the right side is
            // -1 and the assertion fails.
            Assert.True(bcl.Out.IndexOf(message) < bcl.Out.IndexOf("Usage: bcl.exe"));
        }

        [Fact]
        public void BurstcTakesTheRestOfTheArguments()
        {
            var bcl = new Bcl().Run("+burstc", "a", "--no-such-option");

            Assert.Equal(0, bcl.ExitCode);
            Assert.Equal(new[] { "burstc:", "a", "--no-such-option" }, bcl.OutLines);
        }
    }
}
