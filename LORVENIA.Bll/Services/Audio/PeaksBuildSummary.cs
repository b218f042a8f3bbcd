/*
 * Immutable positional record holding five counts: candidates, updated, two skip kinds, failures.
 */
namespace LORVENIA.Bll.Services.Audio;

public sealed record PeaksBuildSummary(
    int TotalCandidates,
    int Updated,
    int SkippedAlreadyUpToDate,
    int SkippedNotFound,
    int Failed);
