using MphRecomp.Multiplayer.Net;

namespace MphRecomp.Online.Voice;

/// <summary>
/// Both halves of talking in a match — the microphone going out, and whoever is heard going
/// into the mix.
/// </summary>
public sealed partial class VoiceChat : IDisposable
{
    /// <summary>
    /// Remote slots index _speakers and _hellos. Packets from slots outside 0 to 15 are dropped.
    /// </summary>
    private const int MaxSlots = 16;
    private const int HelloEveryMs = 2_000;
    private const int ControlMs = 100;
    private const int MicKeepMs = 3_000;
    private const int PttTailMs = 150;
    /// <summary>How long after the last line a player is still drawn talking.</summary>
    private const int SpeakingHoldMs = 250;

    /// <summary>
    /// 320 samples at 16 kHz is 20 ms, and playback mixes one such frame per 20 ms.
    /// </summary>
    private const int FrameSamples = 320;
    /// <summary>
    /// Two frames per packet is one packet per 40 ms of speech.
    /// </summary>
    private const int FramesPerPacket = 2;
    /// <summary>
    /// Each frame's length goes in the single byte before it, so the encoder is given at most 200
    /// bytes.
    /// </summary>
    private const int MaxFrame = 200;
    private const int AudioHeader = 5;
    /// <summary>
    /// 15 frames of 20 ms lets a line run 300 ms past the last loud frame.
    /// </summary>
    private const int HangFrames = 15;
    private const byte Marker = 65;
    /// <summary>
    /// The second byte tells a hello from audio; the first must be Marker.
    /// </summary>
    private const byte HelloPacket = 2;

    private static readonly object FollowGate = new();
    /// <summary>
    /// Never cleared once set, so Start runs one follower for the life of the process.
    /// </summary>
    private static Thread? _follower;
    /// <summary>A lobby voice follows ahead of <see cref="OnlineMatch.Current"/> while it is open.</summary>
    public static volatile OnlineMatch? Lobby;

    /// <summary>The chat the game's players share, once one is open.</summary>
    public static VoiceChat? Current { get; private set; }

    /// <summary>
    /// Follow whatever match is open and keep voice attached to it for as long as it is.
    /// Idempotent; <see cref="VoiceSettings"/> decides whether the microphone ever opens.
    /// </summary>
    public static void Start()
    {
        lock (FollowGate)
        {
            if (_follower != null)
            {
                return;
            }
            _follower = new Thread(Follow) { IsBackground = true, Name = "voice follow" };
            _follower.Start();
        }
    }

    /// <summary>
    /// Every quarter second, open a chat on whichever match is open — the lobby first — and
    /// close the one before it when that changes.
    /// </summary>
    private static void Follow()
    {
        var open = (OnlineMatch?)null;
        while (true)
        {
            try
            {
                // Read once into a local, since the volatile field can change between checks.
                var now = Lobby;
                now = now is { Disposed: false } ? now : OnlineMatch.Current;
                now = now is { Disposed: false } ? now : null;
                if (!ReferenceEquals(now, open))
                {
                    // Current is cleared before the old chat is disposed, so nothing picks up a
                    // closing chat.
                    var previous = Current;
                    Current = null;
                    previous?.Dispose();
                    open = now;
                    if (now != null)
                    {
                        Current = new VoiceChat(new OnlineMatchRoom(now),
                            VoiceDevices.Capture, VoiceDevices.Playback);
                        VoiceDevices.Write($"voice: on for game {now.Game.Id}, slot {now.Link.LocalSlot}, "
                            + $"mode {VoiceSettings.Current.Mode}");
                    }
                }
            }
            catch (Exception e)
            {
                VoiceDevices.Write("voice: follow: " + e);
            }
            // 250 ms, the quarter second the loop promises; it shares the speaking-hold constant.
            Thread.Sleep(SpeakingHoldMs);
        }
    }

    /// <summary>Drive the push-to-talk line from a keybind.</summary>
    public static bool HoldToTalk(bool held)
    {
        var c = Current;
        if (c == null || VoiceSettings.Current.Mode != VoiceMode.PushToTalk)
        {
            return false;
        }
        c.PushToTalk(held);
        return true;
    }

    /// <summary>Drive the push-to-talk line; repeats of the same state are ignored.</summary>
    public void PushToTalk(bool held)
    {
        // A held key's repeats neither count as presses nor move the release time.
        if (held == _pttHeld)
        {
            return;
        }
        if (!held)
        {
            // Both the send tail and the time the mic stays open are measured from this.
            Interlocked.Exchange(ref _pttReleasedAt, Environment.TickCount64);
        }
        else
        {
            Interlocked.Increment(ref _pttPresses);
        }
        _pttHeld = held;
        // Wakes the control loop, so the mic opens now rather than on the next 100 ms tick.
        _wake.Set();
    }

    /// <summary>Whether audio has gone out in the last 200 ms.</summary>
    public bool Transmitting => Environment.TickCount64 - Interlocked.Read(ref _lastSentMs) < 200;
    public bool PushToTalkHeld => _pttHeld;

    /// <summary>Whether the keybind is being held while the line reads as push to talk.</summary>
    public bool SelfTalking => _pttHeld && VoiceSettings.Current.Mode == VoiceMode.PushToTalk;

    public bool MicOpen => _capture?.Running ?? false;
    public string? CaptureError { get; private set; }

    /// <summary>Called on the playback thread with a player's code and whether they are talking.</summary>
    public event Action<string, bool>? SpeakingChanged;

    public bool Speaking(string code)
    {
        foreach (var s in _speakers)
        {
            if (s != null && s.Code == code)
            {
                return s.Speaking;
            }
        }
        return false;
    }

    /// <summary>Whether anyone allowed is being heard.</summary>
    public bool AnyoneHeard
    {
        get
        {
            foreach (var s in _speakers)
            {
                if (s is { Speaking: true, Allowed: true })
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Who is being heard right now — code, name, and whether it is this player — or nobody
    /// at all when no one else is.
    /// </summary>
    public void Heard(List<(string, string, bool)> into)
    {
        into.Clear();
        // This player's own sending counts even when no one else is heard.
        bool me = Transmitting;
        bool any = me;
        foreach (var s in _speakers)
        {
            if (s is { Speaking: true, Allowed: true, Code: not null })
            {
                any = true;
                break;
            }
        }
        // Nobody is heard, so the roster isn't read and the list stays empty.
        if (!any)
        {
            return;
        }
        var roster = _room.Members();
        if (me)
        {
            into.Add((_myCode, NameOf(roster, _myCode), true));
        }
        foreach (var s in _speakers)
        {
            // Skips this player's own code so they aren't listed twice.
            if (s is { Speaking: true, Allowed: true, Code: not null } && s.Code != _myCode)
            {
                into.Add((s.Code, NameOf(roster, s.Code), false));
            }
        }
    }

    private static string NameOf(IReadOnlyList<PlayerCard> members, string code)
    {
        foreach (var m in members)
        {
            if (m.Code == code)
            {
                return m.Name;
            }
        }
        // A code with no member in the roster is shown as itself.
        return code;
    }

    public bool Allowed(string code)
    {
        // Someone not in the room's member list is treated as a stranger.
        bool friend = _room.Members().FirstOrDefault(m => m.Code == code)?.Friend ?? false;
        return AllowedFor(code, friend);
    }

    /// <summary>
    /// The rule, on its own: a player's own setting overrides the default for their kind,
    /// and a muted player is never heard.
    /// </summary>
    public static bool AllowedFor(string code, bool friend)
    {
        var settings = VoiceSettings.Current;
        // An empty code is never allowed, before any setting is looked up.
        if (settings.Mode == VoiceMode.Off || code.Length == 0)
        {
            return false;
        }
        // A per-player setting of null falls back to the friends or strangers default. The mute
        // check comes after, so a mute always wins.
        return (settings.Player(code) ?? (friend ? settings.Friends : settings.Strangers))
            && !PlayerMutes.Current.Voice(code);
    }

    public void SetAllowed(string code, bool? on)
    {
        VoiceSettings.Current.SetPlayer(code, on);
        // Wakes the control loop so the change takes effect without waiting a tick.
        _wake.Set();
    }

    private sealed class Speaker(int slot)
    {
        public readonly int Slot = slot;
        public string? Code;
        public bool Friend;
        /// <summary>
        /// Read on the receive thread and the playback thread.
        /// </summary>
        public volatile bool Allowed;
        public long HeardMs;
        public bool Speaking;
        public readonly VoiceJitter Jitter = new();
        public readonly VoiceDecoder Decoder = new();
    }

    private readonly IVoiceRoom _room;
    private readonly IDatagramTransport _net;
    private readonly Func<IVoiceCapture?> _captureFactory;
    private readonly Func<IVoicePlayback?> _playbackFactory;
    private readonly Speaker?[] _speakers = new Speaker?[MaxSlots];
    private readonly string[] _hellos = new string[MaxSlots];
    /// <summary>
    /// One Set wakes the control loop's single wait early; otherwise it times out after ControlMs.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread _control, _playback;
    private volatile bool _closed;

    // Control
    private string _myCode = "";
    private readonly byte[] _hello = new byte[40];
    private IVoiceCapture? _capture;
    private long _captureRetryAt;

    // Sending
    private readonly VoiceEncoder _encoder = new();
    /// <summary>
    /// 5 + 2 × (1 + 200) = 407 bytes.
    /// </summary>
    private readonly byte[] _packet = new byte[AudioHeader + FramesPerPacket * (1 + MaxFrame)];  // header + 2 frames, each after its length
    private int _packetAt;
    private int _packetFrames;
    private ushort _seq;
    private ushort _packetSeq;
    /// <summary>
    /// Frame numbering carries on from one chat to the next, so that a receiver's duplicate
    /// check doesn't throw away a new chat's frames as ones it already had.
    /// </summary>
    private static ushort s_nextSeq;

    // Push to talk
    private int _pttPresses;
    private bool _sending;
    private int _hang;
    private volatile bool _pttHeld;
    /// <summary>When a packet carrying audio last went out.</summary>
    private long _lastSentMs = long.MinValue / 4;
    /// <summary>
    /// When push to talk was last let go: the line runs <see cref="PttTailMs"/> past it, and
    /// the mic stays open <see cref="MicKeepMs"/> past it.
    /// </summary>
    private long _pttReleasedAt = long.MinValue / 4;

    // Accounting
    public int PacketsSent, PacketsReceived, NotAllowed, BadPackets;

    /// <summary>Microphone level floor — see <see cref="Gate"/>.</summary>
    private float _floor = 200;

    public VoiceChat(IVoiceRoom room, Func<IVoiceCapture?> capture, Func<IVoicePlayback?> playback)
    {
        _room = room;
        _net = room.Transport;
        _captureFactory = capture;
        _playbackFactory = playback;
        // Carry on from the previous chat's numbering.
        _seq = s_nextSeq;
        // Subscribed before the threads start, so hellos arriving early are already recorded.
        _net.Received += OnReceived;
        _control = new Thread(ControlLoop) { IsBackground = true, Name = "voice control" };
        _playback = new Thread(PlaybackLoop) { IsBackground = true, Name = "voice playback",
            Priority = ThreadPriority.AboveNormal };
        _control.Start();
        _playback.Start();
    }

    /// <summary>
    /// Hello every two seconds, a summary every thirty, and open or close capture to match
    /// the setting and the room.
    /// </summary>
    private void ControlLoop()
    {
        long nextHello = 0;
        long nextSummary = Environment.TickCount64 + 30_000;
        while (!_closed)
        {
            try
            {
                long t = Environment.TickCount64;
                // A closed room ends the loop, and the StopCapture after it always lets the mic
                // go.
                if (_room.Closed)
                {
                    break;
                }
                bool anyAllowed = UpdateSpeakers();
                // No hello is sent until this player's code is known.
                if (t >= nextHello && _myCode.Length > 0)
                {
                    _net.SendAll(_hello.AsSpan(0, VoiceWire.WriteHello(_hello, _myCode)));
                    nextHello = t + HelloEveryMs;
                }
                UpdateCapture(t, anyAllowed);
                if (t >= nextSummary)
                {
                    VoiceDevices.Write(Summary());
                    nextSummary = t + 30_000;
                }
            }
            catch (Exception e) when (e is not ThreadAbortException)
            {
                VoiceDevices.Write("voice: control: " + e.Message);
            }
            // Sleeps 100 ms, or less when woken by a keybind or a setting change.
            _wake.WaitOne(ControlMs);
        }
        StopCapture();
    }

    private void UpdateCapture(long now, bool anyAllowed)
    {
        var mode = VoiceSettings.Current.Mode;
        // The mic opens only while someone is allowed to hear it. In push to talk it stays open 3
        // s past release, so a quick re-press doesn't reopen the device. _pttReleasedAt starts at
        // a quarter of long.MinValue, so this subtraction can't overflow and reads as long ago.
        bool want = anyAllowed
            && (mode == VoiceMode.OpenMic
                || (mode == VoiceMode.PushToTalk
                    && (_pttHeld || now - Interlocked.Read(ref _pttReleasedAt) < MicKeepMs)));
        // After a failure the next try waits: 5 s with no microphone, 2 s when it wouldn't start.
        if (want && _capture == null && now >= _captureRetryAt && _captureFactory != null)
        {
            var c = _captureFactory();
            if (c == null)
            {
                CaptureError = "no microphone on this platform";
                _captureRetryAt = now + 5_000;
            }
            else if (c.Start(OnCapture))
            {
                _capture = c;
                CaptureError = null;
                VoiceDevices.Write("voice: microphone open");
            }
            else
            {
                // Logged only when the error text changes, so a retry every 2 s doesn't repeat the
                // same line.
                if (CaptureError != c.Error)
                {
                    VoiceDevices.Write("voice: microphone: " + c.Error);
                }
                CaptureError = c.Error;
                c.Dispose();
                _captureRetryAt = now + 2_000;
            }
        }
        else if (!want && _capture != null)
        {
            StopCapture();
        }
    }

    private void StopCapture()
    {
        var c = _capture;
        // Cleared first, so MicOpen reads false from the moment the device is being let go.
        _capture = null;
        if (c != null)
        {
            c.Stop();
            c.Dispose();
            VoiceDevices.Write("voice: microphone closed");
        }
    }

    // ── Capture → the wire ──
    private void OnCapture(short[] pcm)
    {
        if (_closed)
        {
            return;
        }
        var mode = VoiceSettings.Current.Mode;
        // The gate runs on every frame, even in push to talk, so the floor keeps following the
        // room.
        bool loud = Gate(pcm);
        bool send = mode switch
        {
            VoiceMode.PushToTalk => _pttHeld || Environment.TickCount64
                - Interlocked.Read(ref _pttReleasedAt) < PttTailMs,
            VoiceMode.OpenMic => loud,
            _ => false,
        };
        if (!send)
        {
            if (_sending)
            {
                // The unsent frame (if any) goes out marked as the end, so receivers learn the
                // line is over.
                SendPacket(end: true);
                _sending = false;
            }
            return;
        }
        if (!_sending)
        {
            // A fresh encoder state for each line, so nothing carries over from the last one.
            _encoder.Reset();
            _sending = true;
        }
        if (_packetFrames == 0)
        {
            // The packet takes the number of its first frame; its frames follow the 5-byte header.
            _packetSeq = _seq;
            _packetAt = AudioHeader;
        }
        // The frame is written after a one-byte slot that then takes its length.
        int n = _encoder.Encode(pcm, _packet.AsSpan(_packetAt + 1, MaxFrame));
        if (n <= 0)
        {
            // A frame the encoder couldn't make is dropped without using a sequence number.
            return;
        }
        _packet[_packetAt] = (byte)n;
        _packetAt += 1 + n;
        _packetFrames++;
        _seq++;
        // Kept in the static so the next chat carries on from here. A ushort wraps from 65535 to
        // 0.
        s_nextSeq = _seq;
        if (_packetFrames == FramesPerPacket)
        {
            SendPacket(end: false);
        }
    }

    /// <summary>Whether a frame is wanted, and the gate standing for the next one.</summary>
    private bool Gate(short[] pcm)
    {
        double sum = 0;
        foreach (var x in pcm)
        {
            sum += (double)x * x;
        }
        // RMS of the frame; for example, a frame of all ±1000 has level 1000.
        float level = (float)Math.Sqrt(sum / pcm.Length);
        // The floor follows a quieter level quickly and creeps up towards a louder one.
        _floor = level < _floor ? 0.9f * _floor + 0.1f * level
            : Math.Min(_floor * 1.003f, level);
        _floor = Math.Max(_floor, 30f);
        // The bar is 3.5 × the floor but never below 350: with the floor at 200 it is 700, and the
        // floor is never under 30.
        if (level > Math.Max(_floor * 3.5f, 350f))
        {
            _hang = HangFrames;
            return true;
        }
        // A line survives a few frames below the bar, so a dip mid-word doesn't end it.
        if (_hang > 0)
        {
            _hang--;
            return true;
        }
        return false;
    }

    private void SendPacket(bool end)
    {
        if (_packetFrames == 0 && !end)
        {
            return;
        }
        // An end with no frames still goes out as a bare header, numbered at the current sequence.
        if (_packetFrames == 0)
        {
            _packetSeq = _seq;
            _packetAt = AudioHeader;
        }
        VoiceWire.WriteAudioHeader(_packet, _packetSeq, _packetFrames, end);
        var data = _packet.AsSpan(0, _packetAt);
        bool any = false;
        foreach (var s in _speakers)
        {
            // Audio goes only to allowed slots, one copy each. When no slot is allowed, nothing is
            // counted.
            if (s is { Allowed: true })
            {
                _net.Send(s.Slot, data);
                any = true;
            }
        }
        if (any)
        {
            Interlocked.Increment(ref PacketsSent);
            // Only packets carrying frames move Transmitting; a bare end marker doesn't.
            if (_packetFrames > 0)
            {
                Interlocked.Exchange(ref _lastSentMs, Environment.TickCount64);
            }
        }
        // Reset whether or not anyone was sent the packet, so the next frame starts a new one.
        _packetFrames = 0;
    }

    // ── Wire → whoever is heard ──
    private void OnReceived(int from, ReadOnlySpan<byte> data)
    {
        // Too short, a foreign marker, a closed chat or an out-of-range slot: dropped silently and
        // not counted.
        if (data.Length < 2 || data[0] != Marker || _closed || from is < 0 or >= MaxSlots)
        {
            return;
        }
        if (data[1] == HelloPacket)
        {
            var code = VoiceWire.ReadHello(data);
            if (code != null)
            {
                // Written with Volatile.Write because this runs on the receive thread.
                Volatile.Write(ref _hellos[from], code);
            }
            return;
        }
        Interlocked.Increment(ref PacketsReceived);
        var slot = _speakers[from];
        if (slot == null || !slot.Allowed)
        {
            Interlocked.Increment(ref NotAllowed);
            return;
        }
        long now = Environment.TickCount64;
        var jitter = slot.Jitter;
        bool first = true;
        if (!VoiceWire.ReadAudio(data, (seq, frame, last, end) =>
        {
            // Only the first frame of a packet is flagged first, and only its last frame can carry
            // the end.
            jitter.Put(seq, frame, first, end && last, now);
            first = false;
        }, jitter.MarkEnd))
        {
            Interlocked.Increment(ref BadPackets);
        }
    }

    // ── Speaking, and the loop the audio rides on ──
    private void PlaybackLoop()
    {
        IVoicePlayback? output = null;
        try
        {
            // Without output the loop still runs, paced by the clock, so speaking states still
            // update.
            output = _playbackFactory?.Invoke();
        }
        catch (Exception e)
        {
            VoiceDevices.Write("voice: no output: " + e.Message);
        }
        const int Frame = FrameSamples;
        var pcm = new short[Frame];
        var mix = new int[Frame];
        var frame = new short[Frame];
        long due = Environment.TickCount64;
        try
        {
            while (!_closed)
            {
                MixFrame(pcm, mix, frame);
                if (output != null)
                {
                    output.Write(frame, frame.Length);      // blocks on the ring when it's full
                }
                else
                {
                    // 20 ms per frame. Falling more than 200 ms behind resets the clock rather
                    // than mixing a burst of frames to catch up.
                    due += 20;
                    long wait = due - Environment.TickCount64;
                    if (wait > 0)
                    {
                        Thread.Sleep((int)wait);
                    }
                    else if (wait < -200)
                    {
                        due = Environment.TickCount64;
                    }
                }
            }
        }
        catch (Exception e) when (e is not ThreadAbortException)
        {
            VoiceDevices.Write("voice: playback: " + e.Message);
        }
        finally
        {
            output?.Dispose();
        }
    }

    /// <summary>One 20 ms of the room, mixed.</summary>
    public void MixFrame(short[] pcm, int[] mix, short[] frame)
    {
        // Mixed in int so several loud voices can't overflow before the final clamp.
        Array.Clear(mix);
        float volume = VoiceSettings.Current.Volume;
        long now = Environment.TickCount64;
        foreach (var s in _speakers)
        {
            if (s == null)
            {
                continue;
            }
            // Every speaker's buffer is taken from each frame, allowed or not, so none of them
            // back up.
            var kind = s.Jitter.Take(out byte[] data);
            bool heard = false;
            if (kind != VoiceJitter.Kind.Silent && s.Allowed)
            {
                int made = kind switch
                {
                    VoiceJitter.Kind.Frame => s.Decoder.Decode(data, pcm),
                    // The frame the following packet carries again, for one that was lost
                    VoiceJitter.Kind.Fec => s.Decoder.Decode(data, pcm, fec: true),
                    _ => s.Decoder.Conceal(pcm),
                };
                // Only samples the decoder says it made are mixed; the rest of mix stays zero.
                made = Math.Clamp(made, 0, pcm.Length);
                for (int i = 0; i < made; i++)
                {
                    mix[i] += (int)(pcm[i] * volume);
                }
                // Concealed frames aren't counted as heard, so someone whose audio is lost stops
                // showing as talking after 250 ms.
                heard = kind != VoiceJitter.Kind.Conceal;
            }
            if (heard)
            {
                s.HeardMs = now;
            }
            bool speaking = now - s.HeardMs < SpeakingHoldMs;
            if (speaking != s.Speaking)
            {
                s.Speaking = speaking;
                if (s.Code != null)
                {
                    SpeakingChanged?.Invoke(s.Code, speaking);
                }
            }
        }
        for (int i = 0; i < frame.Length; i++)
        {
            // Clamped to 16 bits; a sum above 32767 becomes 32767.
            frame[i] = (short)Math.Clamp(mix[i], short.MinValue, short.MaxValue);
        }
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_closed)
        {
            return;
        }
        _closed = true;
        // No more packets come in. The threads end on _closed, and the wake lets the control loop
        // close the mic now.
        _net.Received -= OnReceived;
        _wake.Set();
        // Only the chat that is still the open one clears it; a replaced one lets go quietly.
        if (ReferenceEquals(Current, this))
        {
            Current = null;
        }
    }

    /// <summary>One line per remote player: hearing them, their jitter buffer, and how
    /// much went missing.</summary>
    public string Summary()
    {
        var sb = new System.Collections.Generic.List<string>();
        foreach (var s in _speakers)
        {
            if (s == null || s.Code == null)
            {
                continue;
            }
            var j = s.Jitter;
            sb.Add($"slot {s.Slot} {(s.Allowed ? "on" : "off")}{(s.Friend ? " friend" : "")}: "
                + $"in {j.Received} late {j.Late} restarts {j.Restarts} "
                + $"fec {j.Fecs} concealed {j.Concealed} dropped {j.Dropped} "
                + $"target {j.Target} jitter {j.JitterMs:0} ms");
        }
        return $"voice: mode {VoiceSettings.Current.Mode}, mic {(MicOpen ? "open" : "closed")}"
            + (CaptureError != null ? " (" + CaptureError + ")" : "")
            + $", push to talk presses {_pttPresses}{(_pttHeld ? " (held)" : "")}, "
            + $"sent {PacketsSent}, received {PacketsReceived}, not allowed {NotAllowed}, bad {BadPackets}"
            + $"{(sb.Count > 0 ? "; " + string.Join("; ", sb) : "")}";
    }
}
