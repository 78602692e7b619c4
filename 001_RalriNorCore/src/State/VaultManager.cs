/*
 * Enum values for app lock status, device-revoke outcomes and strength grades.
 */
namespace RalriNor.Core.State;

public enum AppStatus
{
	NeedSetup, Locked, Unlocked, NeedReauth
}

public enum RevokeResult
{
	Ok, NeedMaster, Failed
}

public enum Strength
{
	WEAK, FAIR, GOOD, STRONG
}
