// Plain stand-in for the sound output device (not here): only the members this program calls. It plays the music
// streams it is given on its own clock, as a device does: every 10 ms it pulls the PCM due since it started from the
// playing stream's reader, at the device's rate in stereo, with the gain and fades applied, and writes what it played
// to a 16-bit PCM WAV file (kept valid after each write). Nothing is written while nothing plays. No real device.
using System.Buffers.Binary;
using System.Diagnostics;
using MphRecomp.PrimeMusic;

namespace Stubs;

public sealed class WavMusicOutput : IMusicOutput, IDisposable
{
    public const int Channels = 2;

    private readonly object _lock = new();
    private readonly FileStream _file;
    private readonly Thread _thread;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private volatile bool _closed;
    private long _done;          // device frames the clock has run through
    private long _dataBytes;

    private IMusicStream? _stream;
    private IMusicReader? _reader;
    private bool _loop;
    private float _gain;
    private float _level;        // the fade's level, 0..1
    private float _step;         // the fade's change a device frame: up while fading in, down while fading out
    private long _wait;          // device frames of silence before the track starts
    private readonly short[] _source = new short[256 * 2];
    private int _sourceFrames, _sourceAt;
    private double _phase;       // how far the device is between two source frames

    /// <summary>The device's sample rate.</summary>
    public int Rate { get; }

    /// <summary>The WAV file the device writes to.</summary>
    public string Path { get; }

    public WavMusicOutput(string path, int rate = 32000)
    {
        (Path, Rate) = (path, rate);
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        WriteHeader();
        _thread = new Thread(Run) { IsBackground = true, Name = "wav music output" };
        _thread.Start();
    }

    public void Start(IMusicStream stream, float gain, float fadeIn, float startAt, float delay, bool loop)
    {
        lock (_lock)
        {
            Catch();
            (_stream, _reader, _loop, _gain) = (stream, stream.OpenReader(), loop, gain);
            (_sourceFrames, _sourceAt, _phase) = (0, 0, 0);
            _level = fadeIn > 0 ? 0 : 1;
            _step = fadeIn > 0 ? 1f / (fadeIn * Rate) : 0;
            _wait = (long)(delay * Rate);
            // Skipping ahead is reading and dropping the frames before startAt.
            for (long skip = (long)(startAt * stream.SampleRate); skip > 0 && Next(); skip--)
                _sourceAt++;
        }
    }

    public void Stop(float fadeTime)
    {
        lock (_lock)
        {
            Catch();
            if (fadeTime <= 0)
                _stream = null;
            else
                _step = -1f / (fadeTime * Rate);
        }
    }

    private void Run()
    {
        while (!_closed)
        {
            Thread.Sleep(10);
            lock (_lock)
                Catch();
        }
    }

    /// <summary>Plays what the clock has run through since the last time.</summary>
    private void Catch()
    {
        if (_closed)
            return;
        long due = (long)(_clock.Elapsed.TotalSeconds * Rate);
        int frames = (int)(due - _done);
        _done = due;
        if (_stream == null || frames <= 0)
            return;
        var pcm = new byte[frames * Channels * 2];
        int played = 0;
        for (; played < frames && _stream != null; played++)
        {
            if (_wait > 0)
            {
                _wait--;
                continue;
            }
            if (!Next())
            {
                _stream = null;
                break;
            }
            IMusicStream stream = _stream;
            float gain = _gain * _level;
            int at = _sourceAt * stream.Channels;
            short left = _source[at], right = _source[at + stream.Channels - 1];
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(played * 4), (short)Math.Clamp(left * gain, short.MinValue, short.MaxValue));
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(played * 4 + 2), (short)Math.Clamp(right * gain, short.MinValue, short.MaxValue));
            _level = Math.Clamp(_level + _step, 0, 1);
            if (_step < 0 && _level == 0)
                _stream = null;
            // The source moves on by its own rate against the device's.
            for (_phase += (double)stream.SampleRate / Rate; _phase >= 1; _phase--)
                _sourceAt++;
        }
        _file.Write(pcm, 0, played * 4);
        _dataBytes += played * 4;
        WriteHeader();
    }

    /// <summary>Whether a source frame is there at _sourceAt, reading the next ones (and starting over when
    /// looping) as needed.</summary>
    private bool Next()
    {
        if (_sourceAt < _sourceFrames)
            return true;
        _sourceAt -= _sourceFrames;
        int channels = _stream!.Channels;
        _sourceFrames = _reader!.Read(_source.AsSpan(0, 256 * channels), 256);
        if (_sourceFrames == 0 && _loop && _reader.Finished)
        {
            _reader.Restart();
            _sourceFrames = _reader.Read(_source.AsSpan(0, 256 * channels), 256);
        }
        return _sourceAt < _sourceFrames;
    }

    private void WriteHeader()
    {
        var h = new byte[44];
        "RIFF"u8.CopyTo(h);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), (uint)(36 + _dataBytes));
        "WAVEfmt "u8.CopyTo(h.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(22), Channels);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(24), (uint)Rate);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(28), (uint)(Rate * Channels * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(32), Channels * 2);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(34), 16);
        "data"u8.CopyTo(h.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(40), (uint)_dataBytes);
        long end = _file.Position;
        _file.Position = 0;
        _file.Write(h);
        _file.Position = Math.Max(end, 44);
        _file.Flush();
    }

    /// <summary>Plays what is due, then closes the file.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            Catch();
            _closed = true;
            _file.Dispose();
        }
        _thread.Join();
    }
}
