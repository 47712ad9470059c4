// Plain stand-in for the microphone (not here): only the members this program calls. Once started it hands over the
// PCM it was given (16 kHz mono 16-bit: a test's buffer, or the samples of a WAV file read at each start) one frame
// of 320 samples every 20 ms on its own clock, as a device does, and silence after the last, until stopped. A file
// that is missing or not such a WAV doesn't start, with the reason in Error. No real device.
using System.Buffers.Binary;
using System.Diagnostics;
using MphRecomp.Online.Voice;

namespace Stubs;

public sealed class WavVoiceCapture : IVoiceCapture
{
    public const int Rate = 16000, FrameSamples = 320;

    private readonly string? _path;
    private short[] _pcm;
    private Thread? _thread;
    private volatile bool _running;

    public WavVoiceCapture(short[] pcm) => _pcm = pcm;

    public WavVoiceCapture(string path) => (_path, _pcm) = (path, []);

    public bool Running => _running;
    public string? Error { get; private set; }

    public bool Start(Action<short[]> onFrame)
    {
        try
        {
            if (_path != null)
                _pcm = ReadWav(_path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Error = e.Message;
            return false;
        }
        _running = true;
        _thread = new Thread(() => Run(onFrame)) { IsBackground = true, Name = "wav voice capture" };
        _thread.Start();
        return true;
    }

    private void Run(Action<short[]> onFrame)
    {
        var clock = Stopwatch.StartNew();
        for (long frame = 0; _running; frame++)
        {
            long wait = frame * 20 - clock.ElapsedMilliseconds;
            if (wait > 0)
                Thread.Sleep((int)wait);
            var pcm = new short[FrameSamples];
            long at = frame * FrameSamples;
            if (at < _pcm.Length)
                Array.Copy(_pcm, at, pcm, 0, Math.Min(FrameSamples, _pcm.Length - at));
            if (_running)
                onFrame(pcm);
        }
    }

    public void Stop()
    {
        _running = false;
        if (_thread != null && _thread != Thread.CurrentThread)
            _thread.Join();
    }

    public void Dispose() => Stop();

    /// <summary>The samples of a 16 kHz mono 16-bit PCM WAV file.</summary>
    private static short[] ReadWav(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        if (b.Length < 12 || !b.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !b.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            throw new InvalidDataException($"{path}: not a WAV file");
        bool format = false;
        for (int at = 12; at + 8 <= b.Length;)
        {
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at + 4)), (uint)(b.Length - at - 8));
            var chunk = b.AsSpan(at + 8, size);
            if (b.AsSpan(at, 4).SequenceEqual("fmt "u8))
                format = size >= 16 && BinaryPrimitives.ReadUInt16LittleEndian(chunk) == 1
                    && BinaryPrimitives.ReadUInt16LittleEndian(chunk[2..]) == 1
                    && BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]) == Rate
                    && BinaryPrimitives.ReadUInt16LittleEndian(chunk[14..]) == 16;
            else if (b.AsSpan(at, 4).SequenceEqual("data"u8) && format)
            {
                var pcm = new short[size / 2];
                for (int i = 0; i < pcm.Length; i++)
                    pcm[i] = BinaryPrimitives.ReadInt16LittleEndian(chunk[(i * 2)..]);
                return pcm;
            }
            at += 8 + size + (size & 1);
        }
        throw new InvalidDataException($"{path}: not 16 kHz mono 16-bit PCM");
    }
}
