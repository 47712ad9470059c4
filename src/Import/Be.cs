using System.Buffers.Binary;
using System.Text;

namespace MphRecomp.Import;

/// <summary>Big-endian reads from the game files.</summary>
public static class Be
{
    public static ushort U16(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt16BigEndian(b[o..]);

    public static short I16(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadInt16BigEndian(b[o..]);

    public static uint U32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32BigEndian(b[o..]);

    public static int I32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadInt32BigEndian(b[o..]);

    public static float F32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadSingleBigEndian(b[o..]);

    public static byte[] Slice(byte[] b, int o, int length) => b.AsSpan(o, length).ToArray();

    /// <summary>The NUL-ended text at o; end is where its NUL stands (or the end of the data).</summary>
    public static string CString(byte[] b, int o, out int end)
    {
        end = Array.IndexOf(b, (byte)0, o);
        if (end < 0)
            end = b.Length;
        return Encoding.ASCII.GetString(b, o, end - o);
    }
}
