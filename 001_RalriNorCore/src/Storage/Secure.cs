/*
 * String constants naming each stored secret: master password, WebDAV password, device key pair,
 * vault key, pepper, PIN salt, wrapped PIN and length, and pending recovery.
 */
namespace RalriNor.Core.Storage;

/// <summary>Well-known secret keys.</summary>
public static class Secure
{
	public const string Master = "master";

	public const string WebdavPass = "webdav_pass";

	public const string DevicePriv = "device_priv";
	public const string DevicePub = "device_pub";

	public const string VaultKey = "vault_key";
	public const string Pepper = "user_pepper";

	public const string PinSalt = "pin_salt";
	public const string PinWrapped = "pin_wrapped";
	public const string PinLen = "pin_len";

	public const string PendingRecovery = "pending_recovery";
}
