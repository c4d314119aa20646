namespace DiffDesk.Core.Diff;

public enum ChangeKind { Equal, Added, Removed, Changed }

/// <summary>Which way a word-level change goes within a <see cref="ChangeKind.Changed"/>
/// line. "Modified" is just both at once, which is
/// how most lines are.</summary>
public enum WordKind { Equal, Deleted, Inserted }
