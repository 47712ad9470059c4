// Plain stand-in for the speakers voice plays on (not here): only the members this program calls. It plays what it is
// given on its own clock, as a device does (16000 samples a second: a write waits while what was written before is
// still ahead of the clock), and writes what it played to a 16 kHz mono 16-bit PCM WAV file (kept valid after each
// write); disposing it closes the file. No real device.
using System.Buffers.Binary;
using System.Diagnostics;
using MphRecomp.Online.Voice;

namespace Stubs;

public sealed class WavVoicePlayback : IVoicePlayback
{
    public const int Rate = 16000;

    private readonly FileStream _file;
    private readonly Stopwatch _clock = new();
    private long _samples;

    /// <summary>The WAV file the device writes to.</summary>
    public string Path { get; }

    public WavVoicePlayback(string path)
    {
        Path = path;
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        WriteHeader();
    }

    public void Write(short[] pcm, int count)
    {
        _clock.Start();
        long wait = _samples * 1000 / Rate - _clock.ElapsedMilliseconds;
        if (wait > 0)
            Thread.Sleep((int)wait);
        var bytes = new byte[count * 2];
        for (int i = 0; i < count; i++)
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), pcm[i]);
        _file.Write(bytes);
        _samples += count;
        WriteHeader();
    }

    private void WriteHeader()
    {
        var h = new byte[44];
        "RIFF"u8.CopyTo(h);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), (uint)(36 + _samples * 2));
        "WAVEfmt "u8.CopyTo(h.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(22), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(24), Rate);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(28), Rate * 2);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(32), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(34), 16);
        "data"u8.CopyTo(h.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(40), (uint)(_samples * 2));
        long end = _file.Position;
        _file.Position = 0;
        _file.Write(h);
        _file.Position = Math.Max(end, 44);
        _file.Flush();
    }

    public void Dispose() => _file.Dispose();
}
