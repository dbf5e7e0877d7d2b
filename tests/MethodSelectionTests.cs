/*
 * Tests for choosing which methods to compile, using --only-list-methods so that each selected
 * method is printed as the assembly file name, a comma and the full name. Selection by type and by
 * explicit --method names is checked, and names from a root-assembly listing are fed back through
 * --method to show they resolve to the same methods.
 */
using System.Linq;
using Xunit;

namespace Bcl.Tests
{
    public class MethodSelectionTests
    {
        /// <summary>
        /// The public static methods of Game.MathFunctions, including both Add overloads, in the
        /// order the listing prints them.
        /// </summary>
        private static readonly string[] MathFunctions =
        {
            "[Game]Game.MathFunctions::Add(System.Int32,System.Int32)",
            "[Game]Game.MathFunctions::Add(System.Single,System.Single)",
            "[Game]Game.MathFunctions::Scale(System.Single)",
            "[Game]Game.MathFunctions::Root(System.Double)",
            "[Game]Game.MathFunctions::Fill(System.Int32)",
        };

        [Fact]
        public void TypeListsEveryPublicStaticMethodAndCompilesNothing()
        {
            var bcl = new Bcl().Compile("--assembly=" + Bcl.Game, "--type=Game.MathFunctions", "--only-list-methods");

            Assert.Equal(0, bcl.ExitCode);
            Assert.Equal(MathFunctions.Select(m => "Game.dll, " + m), bcl.OutLines);
            // Listing only writes nothing into the run's folder.
            Assert.Empty(System.IO.Directory.GetFileSystemEntries(bcl.Folder));
        }

        [Fact]
        public void MethodListsTheGivenMethods()
        {
            // The --MyName link name after the second method leaves the listing unchanged.
            var bcl = new Bcl().Compile("--assembly-folder=" + Bcl.GameFolder, $"--method={MathFunctions[0]};{MathFunctions[1]}--MyName", "--only-list-methods");

            Assert.Equal(0, bcl.ExitCode);
            Assert.Equal(MathFunctions.Take(2).Select(m => "Game.dll, " + m), bcl.OutLines);
        }

        [Fact]
        public void ListedMethodsAreTakenBackByMethod()
        {
            // Nested types, generic instance types and overloads
            var listed = new Bcl().Compile("--root-assembly=" + Bcl.Game, "--include-root-assembly-references=false", "--only-list-methods").OutLines.Select(l => l.Split(", ")[1]).ToArray();
            var bcl = new Bcl().Compile("--assembly-folder=" + Bcl.GameFolder, "--method=" + string.Join(";", listed), "--only-list-methods");

            Assert.Equal(0, bcl.ExitCode);
            Assert.Contains(listed, m => m.Contains("/FillJob`1<"));
            // The round trip must give the same names in the same order.
            Assert.Equal(listed, bcl.OutLines.Select(l => l.Split(", ")[1]));
        }

        [Fact]
        public void UnknownTypeFailsAndTypeWithoutStaticMethodsWarns()
        {
            var unknown = new Bcl().Compile("--assembly=" + Bcl.Game, "--type=Game.Nope");
            // Game.SumJob only draws a warning and exit code 0, while an unknown type ends the run
            // with 1.
            var noMethods = new Bcl().Compile("--assembly=" + Bcl.Game, "--type=Game.SumJob", "--only-list-methods");

            Assert.Equal(1, unknown.ExitCode);
            Assert.Contains("The type `Game.Nope` was not found in assemblies `(Game, ", unknown.Out);
            Assert.Equal(0, noMethods.ExitCode);
            Assert.Contains("Warning, The type `Game.SumJob` does not contain any static methods that can be compiled", noMethods.Out);
        }
    }
}
