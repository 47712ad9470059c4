namespace MphRecomp.Online.Voice;

/// <summary>
/// Wire packets on the voice channel, one more layer inside the relay datagram.
///
/// Audio header, five bytes:
///   [0] 0x41 'A'        -- magic
///   [1] type  1
///   [2..3] u16 seq      -- little-endian, the packet's first frame; the later ones follow by count
///   [4]    flags        -- low 7 bits the count (0 is a terminal with no frames, at most 8);
///                          bit 7 the end flag, the sender's last packet of a burst
///   then count x (u8 length, bytes) -- Opus, in order; a length over 200 is malformed.
///
/// Hello: magic, type 2, u8 length, the sender's room code in ASCII, at most 32 characters.
/// </summary>
public static class VoiceWire
{
	public const byte Audio = 1;
	public const byte Hello = 2;
	public const byte EndFlag = 0x80;
	public const int AudioHeader = 5;
	public delegate void FrameSink(ushort seq, ReadOnlySpan<byte> frame, bool last, bool end);

	/// <summary>Writes a hello into <paramref name="packet"/>, returns its length.</summary>
	public static int WriteHello(Span<byte> packet, string code)
	{
		packet[0] = (byte)'A';
		packet[1] = Hello;
		// At most 32 characters, one byte each in ASCII, so the packet needs room for 35 bytes.
		int n = System.Text.Encoding.ASCII.GetBytes(code.AsSpan(0, Math.Min(code.Length, 32)), packet[3..]);
		packet[2] = (byte)n;
		return 3 + n;
	}

	/// <summary>The sender's room code, null when the packet is not a well-formed hello.</summary>
	public static string? ReadHello(ReadOnlySpan<byte> packet)
	{
		if (packet.Length < 3 || packet[1] != Hello || packet[2] == 0 || packet.Length < 3 + packet[2])
			return null;
		return System.Text.Encoding.ASCII.GetString(packet.Slice(3, packet[2]));
	}

	public static void WriteAudioHeader(Span<byte> packet, ushort seq, int count, bool end)
	{
		packet[0] = (byte)'A';
		packet[1] = Audio;
		System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(packet[2..], seq);
		// count must be 0..8 for ReadAudio to accept it. At 128 or more it would spill into the
		// end bit.
		packet[4] = (byte)(count | (end ? EndFlag : 0));
	}

	/// <summary>Calls <c>sink</c> once per frame; returns false when the packet is not well-formed
	/// voice. <c>endAfter</c> receives the last sequence of a stream ended by an empty terminal.</summary>
	public static bool ReadAudio(ReadOnlySpan<byte> packet, FrameSink sink, Action<ushort>? endAfter = null)
	{
		if (packet.Length < AudioHeader || packet[1] != Audio) return false;
		ushort lead = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(packet[2..]);
		int count = packet[4] & 0x7F;
		bool end = (packet[4] & EndFlag) != 0;
		if (count > 8) return false;   // the sender never packs more
		if (count == 0)
		{
			// lead is the sequence the next frame would carry, so the last one sent is lead - 1,
			// wrapping 0 to 65535. An empty packet without the end flag is rejected.
			if (end) endAfter?.Invoke((ushort)(lead - 1));
			return end;
		}
		int at = AudioHeader;
		for (int i = 0; i < count; i++)
		{
			if (at >= packet.Length) return false;
			int n = packet[at++];
			// A bad length rejects the packet only after the earlier frames have already reached
			// the sink.
			if (n > 200 || at + n > packet.Length) return false;
			sink((ushort)(lead + i), packet.Slice(at, n), i == count - 1, end);
			at += n;
		}
		return true;
	}

	/// <summary>Sequence distance across the 16-bit wrap: positive when <c>a</c> is newer.</summary>
	public static int Diff(ushort a, ushort b) => (short)(a - b);
}
