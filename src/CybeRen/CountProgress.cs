using System.Collections.Generic;
using CybeRen.Core;

namespace CybeRen;

/// <summary>Progress and tallies for a recording being counted.</summary>
/// <param name="Recording">The recording the counts belong to.</param>
/// <param name="Frame">Frames processed so far.</param>
/// <param name="Frames">Total frames in the recording.</param>
/// <param name="Rate">Processing rate.</param>
/// <param name="Counts">Tally per vehicle type.</param>
/// <param name="Backend">Backend in use.</param>
/// <param name="Workers">Number of workers.</param>
/// <param name="Total">Overall total, when known.</param>
public sealed record CountProgress(Recording Recording, long Frame, long Frames,
    double Rate, IReadOnlyDictionary<string, int> Counts, string Backend, int Workers, int? Total = null);
