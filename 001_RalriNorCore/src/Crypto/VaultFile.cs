/*
 * Encodes and decodes a base64 vault container, checks its header, and wraps or unwraps the vault
 * key (VK) that encrypts the body with AES-GCM. The layout is: 4-byte magic, a KEK header tag with
 * optional Argon2 parameters, a 16-byte salt, 1 to 64 keyring entries, a 12-byte body IV, then the
 * body. Each keyring entry holds the VK either wrapped by a KEK derived from the master password
 * and salt, or sealed to a device public key. To open a vault, a caller runs Parse, then
 * UnwrapWithMaster or UnwrapVkWithDevice, then DecryptBody. VaultSession keeps the VK, spec, salt
 * and keyring so that Repack can write new contents, and WithEntry and WithoutDevice return edited
 * keyring lists for Build or Rebuild.
 */
using System.Security.Cryptography;
using System.Text;
using RalriNor.Core.Util;

namespace RalriNor.Core.Crypto;

public sealed class KeyringEntry(int type, string? id, byte[]? ephPub, byte[] iv, byte[] wrapped)
{
	public int Type { get; } = type;
	public string? Id { get; } = id;
	public byte[]? EphPub { get; } = ephPub;
	public byte[] Iv { get; } = iv;
	public byte[] Wrapped { get; } = wrapped;
	/// <summary>
	/// Password entries all share the slot "pwd", so WithEntry keeps at most one of them; device
	/// entries get one slot per id.
	/// </summary>
	public string SlotKey => Type == VaultFileFormat.EntryDevice ? "dev:" + Id : "pwd";
}

public sealed class ParsedVaultFile(KekSpec kekSpec, byte[] salt, List<KeyringEntry> entries, byte[] bodyIv, byte[] body)
{
	public KekSpec KekSpec { get; } = kekSpec;
	public byte[] Salt { get; } = salt;
	public List<KeyringEntry> Entries { get; } = entries;
	public byte[] BodyIv { get; } = bodyIv;
	public byte[] Body { get; } = body;
}

/// <summary>Unlocked state held in memory: VK, KEK spec + salt, keyring.</summary>
public sealed class VaultSession(byte[] vk, KekSpec kekSpec, byte[] salt, List<KeyringEntry> entries, byte[]? passwordKek = null)
{
	/// <summary>
	/// The VK is copied, so zeroing or changing the caller's array leaves the session's key intact.
	/// </summary>
	public byte[] Vk { get; } = (byte[])vk.Clone();
	public KekSpec KekSpec { get; } = kekSpec;
	public byte[] Salt { get; } = salt;
	public List<KeyringEntry> Entries { get; } = entries;
	/// <summary>
	/// KEK of the master-password entry, if supplied.
	/// </summary>
	public byte[]? PasswordKek { get; } = passwordKek;
}

/// <summary>Vault VK plus the master-password KEK that wrapped it.</summary>
public sealed record Unwrapped(byte[] Vk, byte[] Kek);

/// <summary>
/// PMV2 container codec: magic + KEK params + salt + keyring entries + encrypted
/// body.
/// </summary>
public static class VaultFileFormat
{
	private static readonly byte[] MagicV2 = [(byte)'P', (byte)'M', (byte)'V', 2];

	public const int EntryPassword = 0;
	public const int EntryDevice = 1;

	private static bool HasMagic(byte[] raw, byte[] magic)
	{
		// Blobs of 26 bytes or fewer are rejected before the magic bytes are compared.
		if (raw.Length <= 26) return false;
		for (var i = 0; i < magic.Length; i++)
			if (raw[i] != magic[i]) return false;
		return true;
	}

	public static bool IsVaultV2(string blob)
	{
		var raw = Primitives.Unb64(blob);
		return raw != null && HasMagic(raw, MagicV2);
	}

	public static ParsedVaultFile? Parse(string blob)
	{
		var raw = Primitives.Unb64(blob);
		// A blob under 50 bytes fails. This covers the fixed header reads below: with Argon2 the
		// salt ends at 30 and the count at 32, otherwise at 24 and 26.
		if (raw == null || raw.Length < 50) return null;
		for (var i = 0; i < MagicV2.Length; i++) if (raw[i] != MagicV2[i]) return null;
		var o = MagicV2.Length;
		var tag = Bits.ReadInt(raw, o); o += 4;
		int m = 0, t = 0, p = 0;
		// Only the Argon2 tag carries 6 parameter bytes: 4 for memory, then 1 each for iterations
		// and parallelism. Other tags leave m, t and p at 0, and FromHeader decides whether the
		// tag is accepted.
		if (tag == KekSpec.Argon2Tag)
		{
			if (o + 6 > raw.Length) return null;
			m = Bits.ReadInt(raw, o); o += 4;
			t = raw[o]; o += 1;
			p = raw[o]; o += 1;
		}
		var spec = KekSpec.FromHeader(tag, m, t, p);
		if (spec == null) return null;
		var salt = Bits.Slice(raw, o, o + 16); o += 16;
		var count = Bits.ReadShort(raw, o); o += 2;
		// A keyring with 0 entries or more than 64 makes the whole file unreadable.
		if (count is < 1 or > 64) return null;
		var entries = new List<KeyringEntry>(count);
		for (var i = 0; i < count; i++)
		{
			if (o >= raw.Length) return null;
			var type = raw[o]; o += 1;
			string? id = null;
			byte[]? eph = null;
			// A device entry adds an id (1-byte length, UTF-8) and an ephemeral public key (2-byte
			// length) before the IV and wrapped key that every entry has.
			if (type == EntryDevice)
			{
				if (o >= raw.Length) return null;
				var idLen = raw[o]; o += 1;
				// The extra 2 bytes ensure the ephemeral key length can be read.
				if (o + idLen + 2 > raw.Length) return null;
				id = Encoding.UTF8.GetString(Bits.Slice(raw, o, o + idLen)); o += idLen;
				var ephLen = Bits.ReadShort(raw, o); o += 2;
				if (o + ephLen > raw.Length) return null;
				eph = Bits.Slice(raw, o, o + ephLen); o += ephLen;
			}
			if (o + 12 + 2 > raw.Length) return null;
			var iv = Bits.Slice(raw, o, o + 12); o += 12;
			var wLen = Bits.ReadShort(raw, o); o += 2;
			if (o + wLen > raw.Length) return null;
			var wrapped = Bits.Slice(raw, o, o + wLen); o += wLen;
			entries.Add(new KeyringEntry(type, id, eph, iv, wrapped));
		}
		// The body IV must be present, but the body itself may be empty.
		if (o + 12 > raw.Length) return null;
		var bodyIv = Bits.Slice(raw, o, o + 12); o += 12;
		var body = Bits.Slice(raw, o, raw.Length);
		return new ParsedVaultFile(spec, salt, entries, bodyIv, body);
	}

	/// <summary>
	/// Writes fields in the order Parse reads them. Since Parse accepts only 1 to 64 entries, the
	/// keyring passed here has to stay in that range.
	/// </summary>
	public static string Build(KekSpec kekSpec, byte[] salt, List<KeyringEntry> entries, byte[] bodyIv, byte[] body)
	{
		var b = new List<byte[]>
		{
			MagicV2,
			Bits.IntBytes(kekSpec.HeaderTag()),
		};
		// The six parameter bytes are written only for Argon2id, which matches Parse reading them
		// only for the Argon2 tag.
		if (kekSpec is KekSpec.Argon2id a)
		{
			b.Add(Bits.Concat([Bits.IntBytes(a.MemoryKb), [(byte)a.Iterations, (byte)a.Parallelism]]));
		}
		b.Add(salt);
		b.Add(Bits.ShortBytes(entries.Count));
		foreach (var e in entries)
		{
			b.Add([(byte)e.Type]);
			if (e.Type == EntryDevice)
			{
				// A null id is written as a zero-length id.
				var idBytes = Encoding.UTF8.GetBytes(e.Id ?? "");
				var ephBytes = e.EphPub ?? [];
				b.Add([(byte)idBytes.Length]);
				b.Add(idBytes);
				b.Add(Bits.ShortBytes(ephBytes.Length));
				b.Add(ephBytes);
			}
			b.Add(e.Iv);
			b.Add(Bits.ShortBytes(e.Wrapped.Length));
			b.Add(e.Wrapped);
		}
		b.Add(bodyIv);
		b.Add(body);
		return Primitives.B64(Bits.Concat([.. b]));
	}

	/// <summary>
	/// Derives the KEK from the master password and salt, wraps the VK under a fresh 12-byte IV,
	/// then zeroes the KEK.
	/// </summary>
	public static KeyringEntry PasswordEntry(byte[] vk, string master, byte[] salt, KekSpec spec)
	{
		var kek = spec.Derive(master, salt);
		var iv = Primitives.RandomBytes(12);
		var wrapped = Primitives.AesGcmEncrypt(kek, iv, vk);
		CryptographicOperations.ZeroMemory(kek);
		return new KeyringEntry(EntryPassword, null, null, iv, wrapped);
	}

	/// <summary>
	/// Skips derivation by using a KEK the caller already holds. The caller keeps that array, and
	/// it is not zeroed here.
	/// </summary>
	public static KeyringEntry PasswordEntryWithKek(byte[] vk, byte[] kek)
	{
		var iv = Primitives.RandomBytes(12);
		return new KeyringEntry(EntryPassword, null, null, iv, Primitives.AesGcmEncrypt(kek, iv, vk));
	}

	/// <summary>
	/// The ECIES result maps onto the entry: ephemeral public key to EphPub, IV to Iv, ciphertext
	/// to Wrapped.
	/// </summary>
	public static KeyringEntry DeviceEntry(byte[] vk, string deviceId, byte[] devicePublicKey)
	{
		var s = Ecies.SealToPublicKey(vk, devicePublicKey);
		return new KeyringEntry(EntryDevice, deviceId, s.EphPublicKey, s.Iv, s.Ciphertext);
	}

	/// <summary>
	/// Derives the KEK once and tries it on each password entry in turn; the first one that
	/// authenticates wins. It returns null for a wrong password or when there is no password entry.
	/// The returned Kek is a clone because the local KEK is zeroed.
	/// </summary>
	public static Unwrapped? UnwrapWithMaster(ParsedVaultFile parsed, string master)
	{
		var kek = parsed.KekSpec.Derive(master, parsed.Salt);
		Unwrapped? result = null;
		foreach (var e in parsed.Entries)
		{
			if (e.Type != EntryPassword) continue;
			var vk = Primitives.AesGcmDecrypt(kek, e.Iv, e.Wrapped);
			if (vk != null)
			{
				result = new Unwrapped(vk, (byte[])kek.Clone());
				break;
			}
		}
		CryptographicOperations.ZeroMemory(kek);
		return result;
	}

	public static byte[]? UnwrapVkWithMaster(ParsedVaultFile parsed, string master)
		=> UnwrapWithMaster(parsed, master)?.Vk;

	public static byte[]? UnwrapVkWithDevice(ParsedVaultFile parsed, string deviceId, byte[] devicePrivateKey)
	{
		// Only the first device entry with this id is tried, and an entry without an ephemeral key
		// yields null.
		var entry = parsed.Entries.FirstOrDefault(x => x.Type == EntryDevice && x.Id == deviceId);
		if (entry?.EphPub == null) return null;
		return Ecies.OpenSealed(new Sealed(entry.EphPub, entry.Iv, entry.Wrapped), devicePrivateKey);
	}

	public static bool HasDeviceEntry(ParsedVaultFile parsed, string deviceId)
		=> parsed.Entries.Any(e => e.Type == EntryDevice && e.Id == deviceId);

	/// <summary>
	/// Returns a new list and leaves the input unchanged. For example, [pwd, dev:A] plus a new
	/// dev:A gives [pwd, dev:A(new)], and the replaced slot moves to the end.
	/// </summary>
	public static List<KeyringEntry> WithEntry(List<KeyringEntry> entries, KeyringEntry entry)
	{
		var l = entries.Where(e => e.SlotKey != entry.SlotKey).ToList();
		l.Add(entry);
		return l;
	}

	/// <summary>
	/// Password entries and other devices are kept; only device entries with this id are dropped.
	/// </summary>
	public static List<KeyringEntry> WithoutDevice(List<KeyringEntry> entries, string deviceId)
		=> entries.Where(e => e.Type != EntryDevice || e.Id != deviceId).ToList();

	public static (byte[] iv, byte[] ct) EncryptBody(string json, byte[] vk)
	{
		// A fresh IV is drawn on every call, because reusing an IV under the same VK breaks
		// AES-GCM.
		var iv = Primitives.RandomBytes(12);
		return (iv, Primitives.AesGcmEncrypt(vk, iv, Encoding.UTF8.GetBytes(json)));
	}

	public static string? DecryptBody(ParsedVaultFile parsed, byte[] vk)
	{
		// A wrong VK or a tampered body gives null. The plaintext bytes are zeroed once they have
		// been decoded to a string.
		var pt = Primitives.AesGcmDecrypt(vk, parsed.BodyIv, parsed.Body);
		if (pt == null) return null;
		var s = Encoding.UTF8.GetString(pt);
		CryptographicOperations.ZeroMemory(pt);
		return s;
	}

	/// <summary>
	/// Keeps the existing body IV and ciphertext, so the new keyring must still wrap the same VK.
	/// </summary>
	public static string Rebuild(ParsedVaultFile parsed, KekSpec kekSpec, byte[] salt, List<KeyringEntry> entries)
		=> Build(kekSpec, salt, entries, parsed.BodyIv, parsed.Body);

	/// <summary>
	/// Re-encrypts new contents under the session VK and writes the session's header and keyring
	/// around them.
	/// </summary>
	public static string Repack(VaultSession session, string json)
	{
		var (iv, ct) = EncryptBody(json, session.Vk);
		return Build(session.KekSpec, session.Salt, session.Entries, iv, ct);
	}
}
