/*
 * Carries the outcome of a compile run: the thread count used, plus one entry per library with its
 * request, link outputs, durations, cache flag and compiler statistics. GetFormattedTimings
 * renders the durations as aligned text.
 */
using System;
using System.Collections.Generic;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Aot;

namespace Burst.Bcl;

public sealed class BclResult
{
    public BclResult(int usedThreads)
    {
        UsedThreads = usedThreads;
    }

    public readonly int UsedThreads;

    public readonly List<BclLibraryResult> LibraryResults = [];
}

public sealed class BclLibraryResult
{
    public readonly BclApp.LibraryCompilationRequest LibraryCompilationRequest;
    /// <summary>
    /// Keeps a reference to the caller's list, so later changes to that list show through.
    /// </summary>
    public readonly IReadOnlyList<AotLinkOutput> Outputs;
    public readonly TimeSpan CompileAndWrite;
    public readonly TimeSpan Link;
    public readonly TimeSpan Total;
    public readonly bool FromCache;
    public readonly CompilerStatistics Timings;

    public BclLibraryResult(BclApp.LibraryCompilationRequest libraryCompilationRequest, List<AotLinkOutput> outputs, TimeSpan compileAndWrite, TimeSpan link, TimeSpan total, bool fromCache, CompilerStatistics timings)
    {
        LibraryCompilationRequest = libraryCompilationRequest;
        Outputs = outputs;
        CompileAndWrite = compileAndWrite;
        Link = link;
        Total = total;
        FromCache = fromCache;
        Timings = timings;
    }

    public string GetFormattedTimings()
    {
        // Each label is padded to 17 characters and each value is right-aligned in 27 columns, so
        // the numbers line up above the appended Timings text.
        return
            $"{nameof(CompileAndWrite)}: {ToMs(CompileAndWrite),27:0.0}ms\n" +
            $"{nameof(Link)}:            {ToMs(Link),27:0.0}ms\n" +
            $"{nameof(Total)}:           {ToMs(Total),27:0.0}ms\n" +
            Timings.ToString();
    }

    /// <summary>
    /// Rounds to a tenth of a millisecond: 1.23456 s becomes 1234.56 ms, then 1234.6.
    /// </summary>
    private static double ToMs(TimeSpan time) => Math.Round(time.TotalSeconds * 1000, 1);
}
