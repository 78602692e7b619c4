/*
 * Two result records, each pairing a success flag with an error text that defaults to empty.
 */
namespace RalriNor.Core.State;

public sealed record UnlockResult(bool Ok, bool NeedMaster = false, string Error = "");
public sealed record PinResult(bool Ok, string Error = "");
