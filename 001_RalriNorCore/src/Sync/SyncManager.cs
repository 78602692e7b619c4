namespace RalriNor.Core.Sync;

public enum IdentityEvent
{
	/// <summary>
	/// Identity change observed during sync.
	/// </summary>
	None,
	Removed,
	MasterRotated,
}

public enum SyncPhase
{
	Idle, Busy, Ok, Error
}
