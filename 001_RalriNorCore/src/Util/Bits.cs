using System.Buffers.Binary;

namespace RalriNor.Core.Util;

/// <summary>
/// Byte helpers for the binary file headers (PMV2 vault, PMU1 identity). Every integer is big-endian,
/// for writers and readers alike.
/// </summary>
public static class Bits
{
    /// <summary>Lower-case hex.</summary>
    public static string HexOf(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();

    /// <summary>The bytes of <paramref name="hex"/>, or null when it is not hex of exactly <paramref name="expectedLen"/> bytes.</summary>
    public static byte[]? HexToBytes(string? hex, int expectedLen)
    {
        if (hex is null || hex.Length != expectedLen * 2) return null;
        try { return Convert.FromHexString(hex); }
        catch (FormatException) { return null; }
    }

    public static byte[] Concat(params byte[][] parts)
    {
        var all = new byte[parts.Sum(p => p.Length)];
        var at = 0;
        foreach (var p in parts) { Buffer.BlockCopy(p, 0, all, at, p.Length); at += p.Length; }
        return all;
    }

    /// <summary>A copy of data[from..toExclusive]; throws when the range runs past the data.</summary>
    public static byte[] Slice(byte[] data, int from, int toExclusive) => data[from..toExclusive];

    public static int ReadShort(byte[] data, int at) => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at, 2));
    public static int ReadInt(byte[] data, int at) => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at, 4));
    public static long ReadLong(byte[] data, int at) => BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(at, 8));

    public static byte[] ShortBytes(int v) { var b = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, checked((ushort)v)); return b; }
    public static byte[] IntBytes(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); return b; }
    public static byte[] LongBytes(long v) { var b = new byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, v); return b; }
}
