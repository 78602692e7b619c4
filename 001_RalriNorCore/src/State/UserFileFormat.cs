/*
 * Reads, writes and signs the binary user file, and unwraps and re-wraps the vault key kept inside
 * it. Parse moves a cursor through the base64 blob and returns a ParsedUserFile. The Open methods
 * then take the 32-byte vault key from a password, recovery or device slot, decrypt the profile
 * body with it, and require the profile's user id to match the header. Create, EnsureDeviceSlot,
 * ChangeMaster, RewrapWithNewVk, RewriteProfile and AdoptUserFile build a slot list and a freshly
 * encrypted profile, then pass them to Build, which serializes them and signs with a device
 * private key. Every rewrite of an existing file stores the parsed or session revision plus one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.Util;

namespace RalriNor.Core.State
{
    public static class UserFileFormat
    {
        /// <summary>
        /// One key slot from the file header. Type is one of the Entry constants. Id and EphPub are
        /// filled only for device slots and are null for password and recovery slots. Iv is the
        /// 12-byte nonce for Wrapped, the encrypted vault key.
        /// </summary>
        public sealed class UserEntry
        {
            public UserEntry(int type, string id, byte[] ephPub, byte[] iv, byte[] wrapped)
            {
                Type = type;
                Id = id;
                EphPub = ephPub;
                Iv = iv;
                Wrapped = wrapped;
            }

            public int Type { get; }
            public string Id { get; }
            public byte[] EphPub { get; }
            public byte[] Iv { get; }
            public byte[] Wrapped { get; }
        }

        /// <summary>
        /// Result of Parse. SignedBytes holds every byte from the magic through the end of the
        /// encrypted body, which is exactly what the signature covers. RawUpToSignature holds the
        /// same range. OriginalBlob relies on these fields to re-emit the file unchanged.
        /// </summary>
        public sealed class ParsedUserFile
        {
            public ParsedUserFile(string userId, long rev, long updatedAt, string writerDeviceId,
                KekSpec kekSpec, byte[] salt, List<UserEntry> entries,
                byte[] bodyIv, byte[] body, byte[] signature, byte[] signedBytes, byte[] rawUpToSignature)
            {
                UserId = userId;
                Rev = rev;
                UpdatedAt = updatedAt;
                WriterDeviceId = writerDeviceId;
                KekSpec = kekSpec;
                Salt = salt;
                Entries = entries;
                BodyIv = bodyIv;
                Body = body;
                Signature = signature;
                SignedBytes = signedBytes;
                RawUpToSignature = rawUpToSignature;
            }

            public string UserId { get; }
            public long Rev { get; }
            public long UpdatedAt { get; }
            public string WriterDeviceId { get; }
            public KekSpec KekSpec { get; }
            public byte[] Salt { get; }
            public List<UserEntry> Entries { get; }
            public byte[] BodyIv { get; }
            public byte[] Body { get; }
            public byte[] Signature { get; }
            public byte[] SignedBytes { get; }
            public byte[] RawUpToSignature { get; }
        }

        /// <summary>
        /// An opened file: the decrypted vault key Vk, the decrypted profile and the header fields
        /// needed to build the next revision. PasswordKek holds a copy of the password-derived key
        /// only when the session came from Create, OpenWithMaster or RewrapWithNewVk. It is null
        /// after a recovery, device or adopt open, and the other rewrites pass the previous
        /// session's value on.
        /// </summary>
        public sealed class UserSession
        {
            public UserSession(string userId, long rev, long updatedAt,
                byte[] vk, byte[] pepper, KekSpec kekSpec, byte[] salt,
                List<UserEntry> entries, UserProfile profile,
                byte[] passwordKek, string writerDeviceId)
            {
                UserId = userId;
                Rev = rev;
                UpdatedAt = updatedAt;
                Vk = vk;
                Pepper = pepper;
                KekSpec = kekSpec;
                Salt = salt;
                Entries = entries;
                Profile = profile;
                PasswordKek = passwordKek;
                WriterDeviceId = writerDeviceId;
            }

            public string UserId { get; }
            public long Rev { get; }
            public long UpdatedAt { get; }
            public byte[] Vk { get; }
            public byte[] Pepper { get; }
            public KekSpec KekSpec { get; }
            public byte[] Salt { get; }
            public List<UserEntry> Entries { get; }
            public UserProfile Profile { get; }
            public byte[] PasswordKek { get; }
            public string WriterDeviceId { get; }
        }

        public sealed record CreatedUser(string Blob, UserSession Session);

        /// <summary>
        /// Four ASCII bytes at the start of every decoded blob. Parse rejects any input whose first
        /// bytes differ.
        /// </summary>
        public const string UserMagic = "PMU1";
        /// <summary>
        /// Entry type codes, written as a single byte per slot. Only EntryDevice carries the extra
        /// id and ephemeral-key fields on the wire.
        /// </summary>
        public const int EntryPassword = 0;
        public const int EntryDevice = 1;
        public const int EntryRecovery = 2;

        /// <summary>
        /// Length in bytes of the vault key and of the pepper. PepperOf, CodeToPepper and
        /// OpenWithDevice all enforce it.
        /// </summary>
        private const int KeyLen = 32;
        private static readonly byte[] MagicBytes = Encoding.UTF8.GetBytes(UserMagic);
        /// <summary>
        /// The RFC 4648 base32 alphabet that PepperToCode and CodeToPepper use for the
        /// human-readable recovery code.
        /// </summary>
        private const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// 16 random bytes rendered as hex give a 32-character id. This is the form Build converts
        /// back with HexToBytes(userId, 16).
        /// </summary>
        public static string RandomUserId()
            => Bits.HexOf(Crypto.Primitives.RandomBytes(16));

        public static byte[] RandomPepper()
            => Crypto.Primitives.RandomBytes(KeyLen);

        /// <summary>
        /// Packs bytes into 5-bit groups by keeping a running bit buffer. Only the low bits of
        /// value are ever read, and the &amp; 31 mask drops whatever the left shifts carry above
        /// them. For a 32-byte pepper: 256 bits give 51 full characters, with 1 bit left over. That
        /// bit is padded with four zero bits into a 52nd character. The 52 characters are then
        /// split into 13 groups of four joined by dashes.
        /// </summary>
        public static string PepperToCode(byte[] pepper)
        {
            var bits = 0;
            var value = 0;
            var output = new StringBuilder();
            foreach (byte b in pepper)
            {
                value = (value << 8) | (b & 0xff);
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    output.Append(B32[(value >> bits) & 31]);
                }
            }
            // Flushes the leftover bits, shifted left so they fill the high end of one final 5-bit
            // character.
            if (bits > 0)
                output.Append(B32[(value << (5 - bits)) & 31]);
            var raw = output.ToString();

            var chunks = new List<string>();
            foreach (var chunk in raw.Chunk(4))
                chunks.Add(new string(chunk));
            return string.Join("-", chunks);
        }

        /// <summary>
        /// Reverses PepperToCode. The input is upper-cased and filtered to alphabet characters, so
        /// dashes, spaces and lower case are all accepted. Exactly 52 characters must remain,
        /// otherwise the result is null. 52 × 5 = 260 bits yield 32 whole bytes. The last 4 bits
        /// are the padding PepperToCode added and are dropped because they never reach 8.
        /// </summary>
        public static byte[] CodeToPepper(string code)
        {
            var clean = new string(code.ToUpperInvariant().Where(B32.Contains).ToArray());
            if (clean.Length != 52)
                return null;

            var bytes = new List<byte>(KeyLen);
            var bits = 0;
            var value = 0;
            foreach (var ch in clean)
            {
                var index = B32.IndexOf(ch);
                if (index < 0)
                    return null;
                value = (value << 5) | index;
                bits += 5;
                // Emits a byte each time at least 8 bits are buffered. The remaining low bits stay
                // in value for the next character.
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes.Add((byte)((value >> bits) & 0xff));
                }
            }
            return bytes.Count == KeyLen ? bytes.ToArray() : null;
        }

        /// <summary>
        /// Derives the key that wraps the vault key in the password slot. The same master, salt and
        /// spec always give the same key, so the salt and spec stored in the header are enough to
        /// reopen.
        /// </summary>
        public static byte[] DeriveUserKek(string master, byte[] salt, KekSpec spec)
            => spec.Derive(master, salt);

        /// <summary>
        /// Uses the same KDF as the password slot, fed with a fixed prefix plus the pepper in
        /// base64. This keeps the recovery key distinct from any master password while sharing the
        /// header salt and spec.
        /// </summary>
        public static byte[] DeriveRecoveryKek(byte[] pepper, byte[] salt, KekSpec spec)
            => spec.Derive("PMU-RECOVERY\0" + Crypto.Primitives.B64(pepper), salt);

        /// <summary>
        /// Decodes a blob written by Build. Layout: magic, 16-byte user id, 8-byte rev, 8-byte
        /// updatedAt, 1-byte writer-id length and writer id, 4-byte KDF tag with optional Argon2
        /// parameters, 16-byte salt, 2-byte slot count and slots, 12-byte body IV, body, signature,
        /// and 2-byte signature length. Every read is bounds-checked, and any malformed input
        /// returns null rather than throwing.
        /// </summary>
        public static ParsedUserFile Parse(string blob)
        {
            var all = Crypto.Primitives.Unb64(blob);
            if (all is null)
                return null;

            // The smallest possible file: 4 + 16 + 8 + 8 + 1 + 4 + 16 + 2 + 12 + 2 = 73 bytes.
            // That is an empty writer id, no Argon2 parameters, no slot bytes, no body and no
            // signature. The later checks then reject zero slots and empty bodies.
            var minLen = MagicBytes.Length + 16 + 8 + 8 + 1 + 4 + 16 + 2 + 12 + 2;
            if (all.Length < minLen)
                return null;

            for (var i = 0; i < MagicBytes.Length; i++)
            if (all[i] != MagicBytes[i])
                return null;

            var c = MagicBytes.Length;
            var userId = Bits.HexOf(Bits.Slice(all, c, c + 16)); c += 16;
            var rev = Bits.ReadLong(all, c); c += 8;
            var updatedAt = Bits.ReadLong(all, c); c += 8;

            // The writer id length is a single byte, so the id can be at most 255 UTF-8 bytes.
            // Build writes its length with the same one-byte cast.
            var midLen = all[c]; c++;
            if (c + midLen > all.Length)
                return null;
            var writer = Encoding.UTF8.GetString(Bits.Slice(all, c, c + midLen)); c += midLen;

            if (c + 4 > all.Length)
                return null;
            var kekTag = Bits.ReadInt(all, c); c += 4;
            var memKb = 0; int iterations = 0, parallelism = 0;
            // Only the Argon2 tag carries 6 extra parameter bytes: 4 for memory in KB, then 1 each
            // for iterations and parallelism. Every other tag passes zeros to FromHeader, which
            // returns null for tags it does not accept.
            if (kekTag == KekSpec.Argon2Tag)
            {
                if (c + 6 > all.Length)
                    return null;
                memKb = Bits.ReadInt(all, c); c += 4;
                iterations = all[c]; c++;
                parallelism = all[c]; c++;
            }
            var kekSpec = KekSpec.FromHeader(kekTag, memKb, iterations, parallelism);
            if (kekSpec is null)
                return null;

            if (c + 16 > all.Length)
                return null;
            var salt = Bits.Slice(all, c, c + 16); c += 16;

            if (c + 2 > all.Length)
                return null;
            var count = Bits.ReadShort(all, c); c += 2;
            // Files with no slots, or with more than 64, are refused before the slot list is
            // allocated.
            if (count < 1 || count > 64)
                return null;

            var entries = new List<UserEntry>(count);
            for (var i = 0; i < count; i++)
            {
                if (c >= all.Length)
                    return null;
                var type = all[c]; c++;
                string id = null;
                byte[]? eph = null;
                // Device slots add a 1-byte id length, the id, and a 2-byte-length ephemeral
                // public key before the shared IV and wrapped fields. The combined check just
                // before this covers the id and the eph length field together.
                if (type == EntryDevice)
                {
                    if (c >= all.Length)
                        return null;
                    var idLen = all[c]; c++;
                    if (c + idLen + 2 > all.Length)
                        return null;
                    id = Encoding.UTF8.GetString(Bits.Slice(all, c, c + idLen));
                    c += idLen;
                    var ephLen = Bits.ReadShort(all, c); c += 2;
                    if (c + ephLen > all.Length)
                        return null;
                    eph = Bits.Slice(all, c, c + ephLen);
                    c += ephLen;
                }
                // Every slot type, device or not, ends with a 12-byte IV, a 2-byte length and the
                // wrapped key.
                if (c + 12 + 2 > all.Length)
                    return null;
                var iv = Bits.Slice(all, c, c + 12); c += 12;
                var wrappedLen = Bits.ReadShort(all, c); c += 2;
                if (c + wrappedLen > all.Length)
                    return null;
                var wrapped = Bits.Slice(all, c, c + wrappedLen); c += wrappedLen;
                entries.Add(new UserEntry(type, id, eph, iv, wrapped));
            }

            // Reserves the body IV and guarantees that the trailing 2-byte signature length
            // exists.
            if (c + 12 + 2 > all.Length)
                return null;
            var bodyIv = Bits.Slice(all, c, c + 12); c += 12;

            // The signature is located from the end of the blob: its length sits in the last two
            // bytes. Whatever lies between the body IV and the signature is the body. The check
            // below requires a non-empty signature and at least one body byte.
            var sigLen = Bits.ReadShort(all, all.Length - 2);
            var sigEnd = all.Length - 2;
            var bodyEnd = sigEnd - sigLen;
            if (sigLen <= 0 || bodyEnd <= c)
                return null;

            var body = Bits.Slice(all, c, bodyEnd);
            var signature = Bits.Slice(all, bodyEnd, sigEnd);
            var signedBytes = Bits.Slice(all, 0, bodyEnd);
            var rawUpToSig = Bits.Slice(all, 0, bodyEnd);

            return new ParsedUserFile(userId, rev, updatedAt, writer, kekSpec, salt,
                entries, bodyIv, body, signature, signedBytes, rawUpToSig);
        }

        /// <summary>
        /// Checks the signature over every byte before it with the writer's public key. Parse
        /// itself never verifies, so callers must choose the writer key and call this before
        /// trusting the contents.
        /// </summary>
        public static bool VerifyWriter(ParsedUserFile parsed, byte[] writerPublicKey)
            => Ec.Verify(writerPublicKey, parsed.SignedBytes, parsed.Signature);

        /// <summary>
        /// Re-emits the parsed bytes in the same signed-bytes, signature, length order that Build
        /// uses. Callers can return an untouched file without re-signing it.
        /// </summary>
        public static string OriginalBlob(ParsedUserFile parsed)
            => Crypto.Primitives.B64(Bits.Concat(parsed.SignedBytes, parsed.Signature, Bits.ShortBytes(parsed.Signature.Length)));

        /// <summary>
        /// Serializes the header, slots and encrypted body in Parse's layout. It then signs the
        /// concatenation and appends the signature and its 2-byte length, giving base64 output. It
        /// throws if userId is not 16 bytes of hex or if signing yields null.
        /// </summary>
        public static string Build(string userId, long rev, long updatedAt, string writerDeviceId,
            KekSpec kekSpec, byte[] salt, List<UserEntry> entries,
            byte[] bodyIv, byte[] body, byte[] signPrivateKey)
        {
            var midBytes = Encoding.UTF8.GetBytes(writerDeviceId);
            var userBytes = Bits.HexToBytes(userId, 16)
                            ?? throw new ArgumentException("userId 不是 32 位小写十六进制");

            var buf = new List<byte[]>
            {
                MagicBytes, userBytes,
                Bits.LongBytes(rev), Bits.LongBytes(updatedAt),
                new[] { (byte)midBytes.Length }, midBytes,
                Bits.IntBytes(kekSpec.HeaderTag())
            };

            // Argon2 parameters are written only for the Argon2id spec, matching Parse, which
            // reads them only after the Argon2 tag.
            if (kekSpec is KekSpec.Argon2id a)
                buf.Add(Bits.Concat(Bits.IntBytes(a.MemoryKb),
                    new[] { (byte)a.Iterations, (byte)a.Parallelism }));

            buf.Add(salt);
            buf.Add(Bits.ShortBytes(entries.Count));
            foreach (var e in entries)
            {
                buf.Add(new[] { (byte)e.Type });
                // A device slot with a null id or ephemeral key is written as zero-length fields
                // rather than failing. OpenWithDevice later refuses it because its key length is
                // zero.
                if (e.Type == EntryDevice)
                {
                    var idBytes = Encoding.UTF8.GetBytes(e.Id ?? "");
                    var ephBytes = e.EphPub ?? [];
                    buf.Add(new[] { (byte)idBytes.Length });
                    buf.Add(idBytes);
                    buf.Add(Bits.ShortBytes(ephBytes.Length));
                    buf.Add(ephBytes);
                }
                buf.Add(e.Iv);
                buf.Add(Bits.ShortBytes(e.Wrapped.Length));
                buf.Add(e.Wrapped);
            }
            buf.Add(bodyIv);
            buf.Add(body);

            var signedBytes = Bits.Concat(buf.ToArray());
            var signature = Ec.Sign(signPrivateKey, signedBytes)
                            ?? throw new InvalidOperationException("签名失败");

            return Crypto.Primitives.B64(Bits.Concat(signedBytes, signature, Bits.ShortBytes(signature.Length)));
        }

        /// <summary>
        /// Wraps the vault key under an already-derived KEK with a fresh 12-byte nonce. The caller
        /// keeps ownership of kek and decides when to clear it.
        /// </summary>
        private static UserEntry PasswordSlotWithKek(byte[] vk, byte[] kek)
        {
            var iv = Crypto.Primitives.RandomBytes(12);
            var wrapped = Crypto.Primitives.AesGcmEncrypt(kek, iv, vk);
            return new UserEntry(EntryPassword, null, null, iv, wrapped);
        }

        /// <summary>
        /// Derives the recovery KEK from the pepper and the current salt, wraps the vault key, and
        /// clears the KEK straight away. The slot therefore has to be rebuilt whenever the salt or
        /// the pepper changes.
        /// </summary>
        private static UserEntry RecoverySlot(byte[] vk, byte[] pepper, byte[] salt, KekSpec spec)
        {
            var kek = DeriveRecoveryKek(pepper, salt, spec);
            var iv = Crypto.Primitives.RandomBytes(12);
            var wrapped = Crypto.Primitives.AesGcmEncrypt(kek, iv, vk);
            CryptographicOperations.ZeroMemory(kek);
            return new UserEntry(EntryRecovery, null, null, iv, wrapped);
        }

        /// <summary>
        /// Seals the vault key to the device's public key, storing the ephemeral key, IV and
        /// ciphertext in the slot. Only the matching private key can open it in OpenWithDevice.
        /// </summary>
        private static UserEntry DeviceSlot(byte[] vk, string deviceId, byte[] devicePublicKey)
        {
            var sealed_ = Ecies.SealToPublicKey(vk, devicePublicKey);
            return new UserEntry(EntryDevice, deviceId, sealed_.EphPublicKey, sealed_.Iv, sealed_.Ciphertext);
        }

        /// <summary>
        /// The profile is JSON encrypted directly under the vault key with a new nonce on every
        /// call. Any slot that yields the vault key can therefore read the body.
        /// </summary>
        private static (byte[] bodyIv, byte[] body) EncryptProfile(byte[] vk, UserProfile profile)
        {
            var bodyIv = Crypto.Primitives.RandomBytes(12);
            var body = Crypto.Primitives.AesGcmEncrypt(vk, bodyIv, Encoding.UTF8.GetBytes(Json.Of(profile)));
            return (bodyIv, body);
        }

        /// <summary>
        /// Prefers a pepper stored in the profile if it decodes to exactly 32 bytes. Otherwise it
        /// returns a copy of the fallback, so the session never shares the caller's array, or null
        /// when neither is available.
        /// </summary>
        private static byte[]? PepperOf(UserProfile profile, byte[]? fallback)
        {
            if (!string.IsNullOrEmpty(profile.Pepper))
            {
                var bytes = Crypto.Primitives.Unb64(profile.Pepper);
                if (bytes is { Length: KeyLen })
                    return bytes;
            }
            return fallback is null ? null : (byte[])fallback.Clone();
        }

        /// <summary>
        /// A null result covers both a failed authenticated decrypt (wrong key or altered body)
        /// and, as the Open methods treat it, a profile that did not parse. The plaintext JSON
        /// bytes are cleared after parsing.
        /// </summary>
        private static UserProfile DecryptProfile(ParsedUserFile parsed, byte[] vk)
        {
            var raw = Crypto.Primitives.AesGcmDecrypt(vk, parsed.BodyIv, parsed.Body);
            if (raw is null)
                return null;
            var profile = Json.Parse<UserProfile>(Encoding.UTF8.GetString(raw));
            CryptographicOperations.ZeroMemory(raw);
            return profile;
        }

        /// <summary>
        /// Creates a fresh account. It draws a random user id, pepper, vault key and salt, and
        /// writes three slots in the order password, recovery, this device. Revision 1 is signed
        /// with the device private key, and this device is both the writer and the only profile
        /// device. The session receives a copy of the KEK.
        /// </summary>
        public static CreatedUser Create(string master, string displayName, string accountCode,
            string deviceId, string deviceName, byte[] devicePublicKey, byte[] devicePrivateKey,
            KekSpec spec = null, long? now = null)
        {
            spec ??= UserKdf.Default;
            var userId = RandomUserId();
            var pepper = RandomPepper();
            var vk = Crypto.Primitives.RandomBytes(KeyLen);
            var salt = Crypto.Primitives.RandomBytes(16);
            var ts = now ?? Time.NowMs();
            var kek = DeriveUserKek(master, salt, spec);

            var entries = new List<UserEntry>
            {
                PasswordSlotWithKek(vk, kek),
                RecoverySlot(vk, pepper, salt, spec),
                DeviceSlot(vk, deviceId, devicePublicKey)
            };

            var profile = new UserProfile
            {
                UserId = userId,
                DisplayName = displayName,
                AccountCode = accountCode,
                Pepper = Crypto.Primitives.B64(pepper),
                CreatedAt = ts,
                Devices = new List<UserDeviceRec>
                {
                    new()
                    {
                        DeviceId = deviceId,
                        Name = deviceName,
                        PubKey = Crypto.Primitives.B64(devicePublicKey),
                        AddedAt = ts,
                        Platform = "windows"
                    }
                }
            };
            var (bodyIv, body) = EncryptProfile(vk, profile);
            var blob = Build(userId, 1, ts, deviceId, spec, salt, entries, bodyIv, body, devicePrivateKey);

            return new CreatedUser(blob, new UserSession(userId, 1, ts, vk, pepper, spec, salt, entries, profile, kek.ToArray(), deviceId));
        }

        /// <summary>
        /// Derives the KEK from the master password and the header salt and spec, then tries every
        /// password slot. The header user id must match the id inside the decrypted profile, so a
        /// body from another account is rejected. The local KEK is cleared on every exit path after
        /// it is derived, and the session keeps its own copy.
        /// </summary>
        public static UserSession OpenWithMaster(ParsedUserFile parsed, string master, byte[] pepper = null)
        {
            var kek = DeriveUserKek(master, parsed.Salt, parsed.KekSpec);
            var vk = DecryptPasswordSlot(parsed, kek);
            if (vk is null)
            {
                CryptographicOperations.ZeroMemory(kek);
                return null;
            }
            var profile = DecryptProfile(parsed, vk);
            if (profile is null || profile.UserId != parsed.UserId)
            {
                CryptographicOperations.ZeroMemory(kek);
                return null;
            }

            var session = new UserSession(parsed.UserId, parsed.Rev, parsed.UpdatedAt, vk,
                PepperOf(profile, pepper), parsed.KekSpec, parsed.Salt, parsed.Entries, profile,
                kek.ToArray(), parsed.WriterDeviceId);
            CryptographicOperations.ZeroMemory(kek);
            return session;
        }

        /// <summary>
        /// Returns the first password slot that authenticates under kek, so files holding several
        /// password slots are tried in order.
        /// </summary>
        private static byte[] DecryptPasswordSlot(ParsedUserFile parsed, byte[] kek)
        {
            foreach (var entry in parsed.Entries)
            {
                if (entry.Type == EntryPassword)
                {
                    var vk = Crypto.Primitives.AesGcmDecrypt(kek, entry.Iv, entry.Wrapped);
                    if (vk is not null)
                        return vk;
                }
            }
            return null;
        }

        /// <summary>
        /// Here recovery is the 32-byte pepper, for example from CodeToPepper. Its KEK is derived
        /// with the header salt and spec, and every recovery slot is tried. The KEK is cleared
        /// before the profile is checked. The session has no PasswordKek, and the supplied recovery
        /// bytes become the pepper fallback.
        /// </summary>
        public static UserSession OpenWithRecovery(ParsedUserFile parsed, byte[] recovery)
        {
            var kek = DeriveRecoveryKek(recovery, parsed.Salt, parsed.KekSpec);
            byte[]? vk = null;
            foreach (var e in parsed.Entries)
            {
                if (e.Type == EntryRecovery)
                {
                    vk = Crypto.Primitives.AesGcmDecrypt(kek, e.Iv, e.Wrapped);
                    if (vk is not null)
                        break;
                }
            }
            CryptographicOperations.ZeroMemory(kek);

            if (vk is null)
                return null;

            var profile = DecryptProfile(parsed, vk);
            if (profile is null || profile.UserId != parsed.UserId)
                return null;

            return new UserSession(parsed.UserId, parsed.Rev, parsed.UpdatedAt, vk,
                PepperOf(profile, recovery), parsed.KekSpec, parsed.Salt, parsed.Entries,
                profile, null, parsed.WriterDeviceId);
        }

        /// <summary>
        /// Uses the first device slot whose id matches. It fails without an ephemeral key, when
        /// ECIES opening fails, or when the result is not exactly 32 bytes. The pepper comes only
        /// from the profile, since there is no fallback here.
        /// </summary>
        public static UserSession OpenWithDevice(ParsedUserFile parsed, string deviceId, byte[] devicePrivateKey)
        {
            var entry = parsed.Entries.FirstOrDefault(x => x.Type == EntryDevice && x.Id == deviceId);
            if (entry?.EphPub is null)
                return null;

            var vk = Ecies.OpenSealed(new Sealed(entry.EphPub, entry.Iv, entry.Wrapped), devicePrivateKey);
            if (vk is null)
                return null;
            if (vk.Length != KeyLen)
                return null;

            var profile = DecryptProfile(parsed, vk);
            if (profile is null || profile.UserId != parsed.UserId)
                return null;

            return new UserSession(parsed.UserId, parsed.Rev, parsed.UpdatedAt, vk,
                PepperOf(profile, null), parsed.KekSpec, parsed.Salt, parsed.Entries,
                profile, null, parsed.WriterDeviceId);
        }

        /// <summary>
        /// Opens the file with this machine's stored device identity to learn the pepper. Any
        /// exception while reading the identity or opening the file returns null.
        /// </summary>
        public static byte[] DevicePepper(ParsedUserFile parsed)
        {
            try
            {
                return OpenWithDevice(parsed, DeviceIdentity.DeviceId(), DeviceIdentity.PrivateKey())?.Pepper;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Makes sure this device has a slot and a complete profile record. If the slot and record
        /// exist, a pepper is known, the trimmed name is unchanged and a platform is set, it
        /// returns the original blob and session untouched. Otherwise it appends a slot only if
        /// none exists and replaces the device record. It then re-signs revision + 1 with this
        /// device as writer.
        /// </summary>
        public static (string Blob, UserSession Session)? EnsureDeviceSlot(
            ParsedUserFile parsed, UserSession session,
            string deviceId, byte[] devicePublicKey, byte[] devicePrivateKey,
            string deviceName = "", long? now = null, byte[] knownPepper = null)
        {
            var hasSlot = session.Entries.Any(e => e.Type == EntryDevice && e.Id == deviceId);
            var rec = session.Profile.Devices.FirstOrDefault(d => d.DeviceId == deviceId);
            // Pepper source order: the profile first, then the session's pepper, then knownPepper.
            // If none of these exists the profile pepper stays empty, and the early return below
            // is skipped.
            string pepperStr = session.Profile.Pepper;
            if (string.IsNullOrEmpty(pepperStr))
            {
                var p = session.Pepper ?? knownPepper;
                if (p is { })
                    pepperStr = Crypto.Primitives.B64(p);
            }

            var nameTrim = (deviceName ?? "").Trim();
            // A blank or whitespace-only name never counts as a change. For example, "  Laptop "
            // trims to "Laptop" and differs from a stored "Desk", while "" against "Desk" does
            // not.
            var profileNameChanged = nameTrim.Length > 0 && rec is not null && rec.Name != nameTrim;
            var platformMissing = rec is not null && string.IsNullOrEmpty(rec.Platform);

            if (hasSlot && rec is not null && !string.IsNullOrEmpty(pepperStr)
                && !profileNameChanged && !platformMissing)
                return (OriginalBlob(parsed), session);

            var ts = now ?? Time.NowMs();

            // The collection initializer copies the existing slots and appends one new device
            // slot, so session.Entries itself is never changed.
            var newEntries = hasSlot ? session.Entries : new List<UserEntry>(session.Entries)
            {
                DeviceSlot(session.Vk, deviceId, devicePublicKey)
            };

            var profile = session.Profile.Clone();
            profile.Pepper = pepperStr;
            profile.Devices.RemoveAll(d => d.DeviceId == deviceId);
            // A blank name keeps the old record's name, and a positive AddedAt is carried over. A
            // first-time record gets the current timestamp.
            profile.Devices.Add(new UserDeviceRec
            {
                DeviceId = deviceId,
                Name = string.IsNullOrWhiteSpace(deviceName) ? (rec?.Name ?? "") : nameTrim,
                PubKey = Crypto.Primitives.B64(devicePublicKey),
                AddedAt = rec is { AddedAt: > 0 } ? rec.AddedAt : ts,
                Platform = "windows"
            });

            var (bodyIv, body) = EncryptProfile(session.Vk, profile);
            var blob = Build(session.UserId, session.Rev + 1, ts, deviceId, session.KekSpec, session.Salt,
                newEntries, bodyIv, body, devicePrivateKey);

            return (blob, new UserSession(session.UserId, session.Rev + 1, ts, session.Vk, session.Pepper,
                session.KekSpec, session.Salt, newEntries, profile, session.PasswordKek, deviceId));
        }

        /// <summary>
        /// Re-keys the file for a new master password. It draws a new salt and pepper (unless
        /// newPepper is given), rebuilds the password and recovery slots, and re-seals a device
        /// slot for each profile device with a decodable key. The vault key is unchanged, so the
        /// body is encrypted under the same key. Only the blob is returned, or null when no private
        /// key is given.
        /// </summary>
        public static string ChangeMaster(UserSession session, string newMaster, byte[] newPepper,
            string myDeviceId, byte[] myDevicePublicKey, byte[] myDevicePrivateKey,
            KekSpec spec = null, long? now = null)
        {
            spec ??= UserKdf.Default;
            var newPepperBytes = newPepper ?? RandomPepper();
            if (myDevicePrivateKey is null)
                return null;

            var ts = now ?? Time.NowMs();
            var newSalt = Crypto.Primitives.RandomBytes(16);
            var newKek = DeriveUserKek(newMaster, newSalt, spec);

            var newEntries = new List<UserEntry>
            {
                PasswordSlotWithKek(session.Vk, newKek),
                RecoverySlot(session.Vk, newPepperBytes, newSalt, spec)
            };

            foreach (var rec in session.Profile.Devices)
            {
                var pub = Crypto.Primitives.Unb64(rec.PubKey);
                if (pub is { })
                    newEntries.Add(DeviceSlot(session.Vk, rec.DeviceId, pub));
            }
            // Adds this device's slot only when the profile did not already list it. This avoids
            // two device slots with the same id.
            if (myDevicePublicKey is { }
                && myDeviceId.Length > 0
                && !newEntries.Any(e => e.Type == EntryDevice && e.Id == myDeviceId))
                newEntries.Add(DeviceSlot(session.Vk, myDeviceId, myDevicePublicKey));

            var profile = session.Profile.Clone();
            profile.Pepper = Crypto.Primitives.B64(newPepperBytes);
            if (myDevicePublicKey is { }
                && myDeviceId.Length > 0
                && !profile.Devices.Any(d => d.DeviceId == myDeviceId))
            {
                profile.Devices.Add(new UserDeviceRec
                {
                    DeviceId = myDeviceId,
                    Name = "",
                    PubKey = Crypto.Primitives.B64(myDevicePublicKey),
                    AddedAt = ts,
                    Platform = "windows"
                });
            }

            var (bodyIv, body) = EncryptProfile(session.Vk, profile);
            CryptographicOperations.ZeroMemory(newKek);
            // An empty device id keeps the previous writer id in the header, while the signature
            // still uses myDevicePrivateKey.
            var writerId = myDeviceId.Length > 0 ? myDeviceId : session.WriterDeviceId;
            return Build(session.UserId, session.Rev + 1, ts, writerId,
                spec, newSalt, newEntries, bodyIv, body, myDevicePrivateKey);
        }

        /// <summary>
        /// Replaces the vault key. Every slot is rebuilt around newVk and the profile is
        /// re-encrypted under it. When kek is supplied, the session salt is kept because that KEK
        /// was derived from it. Otherwise a new salt and KEK come from master. The returned session
        /// holds a copy of the KEK, and the array in use is cleared on return, including one the
        /// caller supplied.
        /// </summary>
        public static (string Blob, UserSession Session) RewrapWithNewVk(UserSession session, byte[] newVk,
            string master, byte[] pepper, string myDeviceId, byte[] myDevicePrivateKey,
            KekSpec spec = null, long? now = null, byte[] kek = null)
        {
            spec ??= UserKdf.Default;
            var ts = now ?? Time.NowMs();
            var salt = kek is { } ? session.Salt : Crypto.Primitives.RandomBytes(16);
            var kekBytes = kek ?? DeriveUserKek(master, salt, spec);

            var entries = new List<UserEntry>
            {
                PasswordSlotWithKek(newVk, kekBytes),
                RecoverySlot(newVk, pepper, salt, spec)
            };
            foreach (var d in session.Profile.Devices)
            {
                var bytes = Crypto.Primitives.Unb64(d.PubKey);
                if (bytes is { })
                    entries.Add(DeviceSlot(newVk, d.DeviceId, bytes));
            }

            var profile = session.Profile.Clone();
            profile.Pepper = Crypto.Primitives.B64(pepper);
            var (bodyIv, body) = EncryptProfile(newVk, profile);
            var blob = Build(session.UserId, session.Rev + 1, ts, myDeviceId, spec, salt,
                entries, bodyIv, body, myDevicePrivateKey);

            var updatedSession = new UserSession(session.UserId, session.Rev + 1, ts, newVk,
                (byte[])pepper.Clone(), spec, salt, entries, profile,
                kekBytes.ToArray(), myDeviceId);
            CryptographicOperations.ZeroMemory(kekBytes);
            return (blob, updatedSession);
        }

        /// <summary>
        /// Changes only the encrypted profile. The slots, salt and KDF spec are reused as they are,
        /// and the new revision is signed by this device.
        /// </summary>
        public static (string Blob, UserSession Session) RewriteProfile(UserSession session,
            UserProfile profile, string myDeviceId, byte[] myDevicePrivateKey, long? now = null)
        {
            var ts = now ?? Time.NowMs();
            var (bodyIv, body) = EncryptProfile(session.Vk, profile);
            var blob = Build(session.UserId, session.Rev + 1, ts, myDeviceId, session.KekSpec,
                session.Salt, session.Entries, bodyIv, body, myDevicePrivateKey);
            return (blob, new UserSession(session.UserId, session.Rev + 1, ts, session.Vk,
                session.Pepper, session.KekSpec, session.Salt, session.Entries, profile,
                session.PasswordKek, myDeviceId));
        }

        /// <summary>
        /// Returns the decrypted profile only when it authenticates under vk and belongs to the
        /// header's user id. Otherwise it returns null.
        /// </summary>
        public static UserProfile OpenProfile(ParsedUserFile parsed, byte[] vk)
        {
            var p = DecryptProfile(parsed, vk);
            return p is null || p.UserId != parsed.UserId ? null : p;
        }

        /// <summary>
        /// Takes over a file whose vault key is already known, for example from another device. If
        /// this device already has a slot that opens, and no pepper needs adding, it returns the
        /// original blob with Changed false. Otherwise it writes revision + 1 with a working slot
        /// and record for this device and the pepper recorded in the profile.
        /// </summary>
        public static (string Blob, bool Changed, UserSession Session)? AdoptUserFile(
            ParsedUserFile parsed, byte[] vk, string myDeviceId, byte[] myDevicePublicKey,
            byte[] myDevicePrivateKey, byte[] pepper, string myDeviceName = "", long? now = null)
        {
            var profile = DecryptProfile(parsed, vk);
            if (profile is null || profile.UserId != parsed.UserId)
                return null;

            var ts = now ?? Time.NowMs();
            var profilePepper = PepperOf(profile, pepper);
            // True only when the profile stores no pepper and one is available from the argument.
            // Storing it is then the sole reason to rewrite a file whose slot already works.
            var pepperChanged = string.IsNullOrEmpty(profile.Pepper) && profilePepper is not null;

            var existing = parsed.Entries.FirstOrDefault(e => e.Type == EntryDevice && e.Id == myDeviceId);
            // A slot that no longer opens with this device's key counts as none and is replaced.
            var ds = existing is null ? null : OpenWithDevice(parsed, myDeviceId, myDevicePrivateKey);
            if (ds is null) existing = null;
            if (existing is not null && !pepperChanged)
                return (OriginalBlob(parsed), false, new UserSession(ds.UserId, ds.Rev, ds.UpdatedAt,
                    ds.Vk, profilePepper, ds.KekSpec, ds.Salt, ds.Entries, ds.Profile, ds.PasswordKek, myDeviceId));

            // When a working slot exists but the file is rewritten, slots are kept as they are;
            // otherwise any stale slot for this id is replaced by a new one.
            var entries = existing is not null
                ? parsed.Entries.ToList()
                : parsed.Entries.Where(e => e.Type != EntryDevice || e.Id != myDeviceId)
                    .Concat([DeviceSlot(vk, myDeviceId, myDevicePublicKey)]).ToList();

            // The device record is replaced only when the slot was replaced. A working slot keeps
            // its existing record, including its name and AddedAt.
            var newProfile = profile.Clone();
            if (profilePepper is not null)
                newProfile.Pepper = Crypto.Primitives.B64(profilePepper);
            if (existing is null)
            {
                newProfile.Devices.RemoveAll(d => d.DeviceId == myDeviceId);
                newProfile.Devices.Add(new UserDeviceRec
                {
                    DeviceId = myDeviceId,
                    Name = myDeviceName,
                    PubKey = Crypto.Primitives.B64(myDevicePublicKey),
                    AddedAt = ts,
                    Platform = "windows"
                });
            }

            var (bodyIv, body) = EncryptProfile(vk, newProfile);
            var blob = Build(parsed.UserId, parsed.Rev + 1, ts, myDeviceId, parsed.KekSpec,
                parsed.Salt, entries, bodyIv, body, myDevicePrivateKey);
            // The session gets no PasswordKek, because no password key was derived on this path.
            var session = new UserSession(parsed.UserId, parsed.Rev + 1, ts, vk, profilePepper,
                parsed.KekSpec, parsed.Salt, entries, newProfile, null, myDeviceId);
            return (blob, true, session);
        }
    }
}
