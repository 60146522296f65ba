namespace FerramentaSuporte.Services;

/// <summary>Tri-state result returned by the duplication-cleanup and multi-license
/// services. <see cref="NothingToDo"/> intentionally distinguishes "the scan ran
/// cleanly but found nothing" from <see cref="Failure"/>, which means the scan
/// itself was interrupted (file locked, permissions error, etc.) and we cannot
/// trust the absence of finds.</summary>
public enum Outcome
{
    /// <summary>
    /// Use NothingToDo for a clean scan with no finds, and Failure only when the scan itself was
    /// interrupted.
    /// </summary>
    Success,
    Failure,
    NothingToDo
}
