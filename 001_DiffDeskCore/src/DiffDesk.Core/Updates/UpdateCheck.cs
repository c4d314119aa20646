namespace DiffDesk.Core.Updates;

/// <summary>What kind of news an update notice carries: a newer release, or
/// releases that have shipped past a published ratchet.</summary>
public enum UpdateNoticeKind
{
    NewVersion,
    /// <summary>A ratchet for this version family has shipped since this build.</summary>
    Ratchet,
}
