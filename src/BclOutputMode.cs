using Burst.Compiler.IL;

namespace Burst.Bcl
{
    /// <summary>
    /// Chooses whether all compiled methods go into one native library or into one library per root
    /// job.
    /// </summary>
    public enum BclOutputMode
    {
        /// <summary>
        /// Just a single library will be output
        /// </summary>
        SingleLibrary,

        /// <summary>
        /// Each root job and their reachable methods gets compiled into a distinct native library
        /// </summary>
        LibraryPerJob,

        /// <summary>
        /// The mode used when none is given
        /// </summary>
        Default = SingleLibrary,
    }
}
