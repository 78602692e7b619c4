namespace RalriNor.Core.State;

/// <summary>
/// Result of registration: Ok flag, recovery code, error message.
/// </summary>
public sealed record RegisterResult(bool Ok, string RecoveryCode = "", string Error = "");
