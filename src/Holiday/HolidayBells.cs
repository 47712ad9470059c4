/*
 * Adds a rhythmic bell layer over game music. The bells ring only while holiday snow is on, and in
 * rooms with open sky only while the player's camera can reach that sky. A song is found by
 * sequence id or by a stream's file name. Each Voices instance turns its song's clock, in sequence
 * ticks or elapsed seconds, into queued strikes through Hits, then Mix adds them to an interleaved
 * stereo buffer. Frame, installed by Apply behind any earlier hook, sets a target level of 0 or 1
 * that Mix fades toward. The bell sample is built lazily and cached per mix rate under a lock.
 */
using MphRead;

namespace MphRecomp.Holiday;

public static class HolidayBells
{
    /// <summary>
    /// The unit the Ticks clock counts in: a bar is Bpb times this, so 192 ticks in four-four and
    /// 144 in three-four.
    /// </summary>
    public const int TicksPerBeat = 48;

    /// <summary>
    /// Multiplied with the strike weight and the caller's level; the bell is normalized to peak 1,
    /// so a weight-1 strike at level 1 peaks at 0.3.
    /// </summary>
    private const float BellGain = 0.3f;
    /// <summary>
    /// Time for the gate to swing fully between 0 and 1; Mix moves it by 1/(FadeSeconds*rate) per
    /// frame.
    /// </summary>
    private const float FadeSeconds = 1f;

    /// <summary>
    /// Chain what is already there rather than owning the hook outright.
    /// </summary>
    private static Action<MphRead.Scene>? _inner;

    /// <summary>
    /// The level Frame last chose, 0 or 1; Mix fades toward it rather than jumping.
    /// </summary>
    private static volatile float _target;
    /// <summary>
    /// Tick count in milliseconds of the last Frame call, written after _target; Target reads
    /// anything older than 500 ms as 0.
    /// </summary>
    private static long _stamp;

    /// <summary>
    /// Null for any sequence id not in Seqs.
    /// </summary>
    public static Song? ForSeq(int seqId) => Seqs.GetValueOrDefault(seqId);

    // =================================================================
    // Which stream a file is
    // =================================================================

    public static void Tag(object? stream, string? file)
    {
        // Backslashes become slashes so the name is cut out of either path style, e.g.
        // "dir\Swamp3-32.wav" gives "swamp3-32".
        if (stream == null) return;
        var name = Path.GetFileNameWithoutExtension(file!.Replace('\\', '/')).ToLowerInvariant();
        // Unknown names are ignored and leave any earlier tag in place; tagging a stream again
        // replaces its song.
        if (Streams.TryGetValue(name, out var song)) _tags.AddOrUpdate(stream, song);
    }

    /// <summary>
    /// Looked up by object identity in the weak table; null for a null or untagged stream.
    /// </summary>
    public static Song? For(object? stream)
        => stream != null && _tags.TryGetValue(stream, out var song) ? song : null;

    // =================================================================
    // Where the bells ring
    // =================================================================

    /// <summary>
    /// The roof map the indoor answer below was last worked out for.
    /// </summary>
    private static object? _classified;
    /// <summary>
    /// When true, Frame skips the camera raycasts and keeps the bells on.
    /// </summary>
    private static bool _indoorOnly;

    /// <summary>
    /// Runs each cosmetic frame after any chained hook. The target stays 0 unless snow is enabled
    /// and its roof map belongs to this scene's room. With no visible main player it is also 0.
    /// </summary>
    private static void Frame(MphRead.Scene scene)
    {
        var target = 0f;
        var map = HolidaySnow.Map;
        if (HolidaySnow.Enabled && map != null && map.RoomId == scene.RoomId)
        {
            // The room is worked out again only when a different map object appears, so the spawn
            // scan runs once per map rather than every frame.
            if (!ReferenceEquals(_classified, map))
            {
                _classified = map;
                _indoorOnly = IndoorOnly(scene, map);
                Console.WriteLine(
                    $"Holiday bells: room {scene.RoomId} {(_indoorOnly ? "indoor only, bells always on" : "has open sky, bells outdoors")}");
            }

            if (_indoorOnly)
            {
                // No sky to answer to: the bells are always on.
                target = 1f;
            }
            else
            {
                var players = MphRead.Entities.PlayerEntity.Players;
                // Bounded by both the count and the list size, so a list shorter than PlayerCount
                // is not overrun.
                for (var i = 0; i < MphRead.Entities.PlayerEntity.PlayerCount && i < players.Count; ++i)
                {
                    var player = players[i];
                    if (!player.IsMainPlayer || !player.LoadFlags.TestFlag(MphRead.Entities.LoadFlags.Visible))
                        continue;
                    // Only the first visible main player decides; later ones are not checked.
                    target = SeesSky(scene, map, player.CameraInfo.Position) ? 1 : 0;
                    break;
                }
            }
        }

        _target = target;
        // The stamp follows the target, so a reader that sees a fresh stamp sees this frame's
        // target with it.
        Volatile.Write(ref _stamp, Environment.TickCount64);
    }

    /// <summary>
    /// The raycast answer, held for a tenth of a second.
    /// </summary>
    private static long _skyAt;
    /// <summary>
    /// One cache shared by every caller; within 100 ms it is returned even if the camera has moved.
    /// </summary>
    private static bool _sky;

    /// <summary>
    /// Whether the camera has open sky over it, or an opening within reach around it.
    /// </summary>
    private static bool SeesSky(MphRead.Scene scene, HolidaySnow.RoofMap map,
        OpenTK.Mathematics.Vector3 eye)
    {
        // A direct hit on the roof map needs no rays and does not touch the cache.
        if (map.SeesSky(eye)) return true;

        var now = Environment.TickCount64;
        // The ray search below runs at most once every 100 ms.
        if (now - _skyAt < 100) return _sky;
        _skyAt = now;
        _sky = false;

        // Eight horizontal directions, stopping as soon as one finds sky.
        for (var direction = 0; direction < SkyDirections && !_sky; ++direction)
        {
            // For example, direction 2 gives a quarter turn, so side is (0, 0, 1) up to float
            // rounding.
            var angle = direction * MathF.Tau / SkyDirections;
            var side = new OpenTK.Mathematics.Vector3(MathF.Cos(angle), 0, MathF.Sin(angle));
            var hit = new MphRead.Formats.CollisionResult();
            // A ray that hits nothing keeps the full reach of 5; a hit shortens the walk to the
            // wall distance, so sky behind a wall does not count.
            var run = SkyReach;
            if (MphRead.Formats.CollisionDetection.CheckBetweenPoints(
                    eye, eye + side * SkyReach, MphRead.Formats.TestFlags.None, scene, ref hit))
            {
                run = OpenTK.Mathematics.Vector3.Distance(eye, hit.Position);
            }

            // Probes every Cell along the ray, starting one cell out and stopping short of the
            // run; with a Cell of 1 and a run of 5, probes sit at 1, 2, 3 and 4.
            for (var step = map.Cell; step < run; step += map.Cell)
            {
                if (!map.SeesSky(eye + side * step)) continue;
                _sky = true;
                break;
            }
        }

        return _sky;
    }
    private const float SkyReach = 5;
    private const int SkyDirections = 8;

    /// <summary>
    /// A room is indoor only when none of its player or item spawns has open sky over it.
    /// </summary>
    private static bool IndoorOnly(MphRead.Scene scene, HolidaySnow.RoofMap map)
    {
        // A map with no open cell at all is indoor without looking at spawns.
        if (!map.AnyOpen) return true;

        // Each spawn is tested 1.5 units above its position, near the height of a camera.
        const float eyeHeight = 1.5f;
        var spawnCount = 0;
        var eye = new OpenTK.Mathematics.Vector3(0, eyeHeight, 0);
        foreach (var spawn in scene.GetPlayerSpawnEntities())
        {
            ++spawnCount;
            // One spawn under open sky is enough to make the room outdoor.
            if (map.SeesSky(spawn.Position + eye)) return false;
        }
        foreach (var spawn in scene.GetItemSpawnEntities())
        {
            ++spawnCount;
            if (map.SeesSky(spawn.Position + eye)) return false;
        }
        // A room with no player or item spawns counts as outdoor, so the per-frame raycasts decide
        // instead.
        return spawnCount > 0;
    }

    /// <summary>
    /// Falls to 0 when Frame has not run for 500 ms, so the bells fade out once frames stop
    /// arriving.
    /// </summary>
    private static float Target()
        => Environment.TickCount64 - Volatile.Read(ref _stamp) > 500 ? 0 : _target;

    private static void Chained(MphRead.Scene scene)
    {
        // The earlier hook runs first, then the bell level is worked out.
        _inner?.Invoke(scene);
        Frame(scene);
    }

    /// <summary>
    /// Calling this again does nothing while our delegate is installed; _chained is one stored
    /// instance, so the reference check can recognize it.
    /// </summary>
    public static void Apply()
    {
        var hook = MphRead.Scene.HostCosmeticFrame;
        if (ReferenceEquals(hook, _chained)) return;
        // Whatever hook was installed, possibly null, is kept and called ahead of Frame.
        _inner = hook;
        MphRead.Scene.HostCosmeticFrame = _chained;
    }

    // =================================================================
    // The bell itself
    // =================================================================

    /// <summary>
    /// The bell, made once and resampled to the mix rate; the last conversion is cached.
    /// </summary>
    private static float[] Sound(int rate)
    {
        // Fast path without the lock when the cached conversion is for this rate.
        var cached = Volatile.Read(ref _cached);
        if (cached != null && _cachedRate == rate) return cached;

        lock (_soundGate)
        {
            // Checked again under the lock, since another caller may have filled the cache while
            // this one waited.
            if (_cached != null && _cachedRate == rate) return _cached;

            // The source is made once and kept, so every conversion resamples the original and not
            // an earlier conversion.
            if (_source == null)
            {
                var packed = LoadPacked();
                _packed = packed.HasValue;
                (_source, _sourceRate) = packed ?? (Procedural(44_100), 44_100);
            }
            // Only the latest rate is cached; asking for another rate resamples again and replaces
            // it.
            var sound = Resample(_source, _sourceRate, rate);
            Console.WriteLine(
                $"Holiday bells: {(_packed ? "the built-in bell" : "the made bell (no built-in one)")}, " +
                $"{sound.Length / 2} frames at {rate} Hz");
            _cachedRate = rate;
            // Rate first, then the array through a volatile write, so the unlocked reader finds
            // them together.
            Volatile.Write(ref _cached, sound);
            return sound;
        }
    }

    /// <summary>
    /// The bell packed into the assembly as a masked WAV; null when absent or unreadable.
    /// </summary>
    private static (float[] Sound, int Rate)? LoadPacked()
    {
        try
        {
            // Null when the assembly carries no such resource; the made bell is then used.
            using var stream = typeof(HolidayBells).Assembly.GetManifestResourceStream("holiday/bells.bin");
            if (stream is null) return null;

            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var data = buffer.ToArray();
            // The buffer is unmasked in place before it is parsed.
            Unpack(data);
            return ReadWav(data);
        }
        catch (Exception e)
        {
            // Any failure while copying, unmasking or parsing falls back to the made bell.
            Console.WriteLine($"Holiday bells: packed bell unreadable, using the made one: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Undoes the masking: a xorshift32 stream, one byte of it per byte of the file.
    /// </summary>
    private static void Unpack(byte[] data)
    {
        // Each step advances a 32-bit xorshift state and xors its low byte into one file byte;
        // xoring with the same stream a second time gives back the input.
        var seed = 1589695671u;
        for (var i = 0; i < data.Length; ++i)
        {
            seed ^= seed << 13;
            seed ^= seed >> 17;
            seed ^= seed << 5;
            data[i] ^= (byte)seed;
        }
    }

    private static (float[] Sound, int Rate)? ReadWav(byte[] d)
    {
        // Needs at least a 44-byte header with 'R' at byte 0 and 'W' at byte 8; anything else is
        // rejected.
        if (d.Length < 44 || d[0] != 'R' || d[8] != 'W') return null;
        var channels = 0;
        var rate = 0;
        var bits = 0;
        // Walks the chunks after the 12-byte header; each has a 4-byte id and a 4-byte size, then
        // its body.
        for (var at = 12; at + 8 <= d.Length;)
        {
            var size = BitConverter.ToInt32(d, at + 4);
            if (d[at] == 'f' && d[at + 1] == 'm' && d[at + 2] == 't')
            {
                // The fmt fields sit at fixed offsets from the chunk start: channels at +10, rate
                // at +12, bits per sample at +22.
                channels = BitConverter.ToInt16(d, at + 10);
                rate = BitConverter.ToInt32(d, at + 12);
                bits = BitConverter.ToInt16(d, at + 22);
            }
            else if (d[at] == 'd' && d[at + 1] == 'a' && d[at + 2] == 't' && d[at + 3] == 'a')
            {
                // Only 16-bit mono or stereo is read, and only after a fmt chunk has set these
                // values.
                if (bits != 16 || channels < 1 || channels > 2 || rate <= 0) return null;
                // Frames are capped by the declared size, by the bytes present and by one second.
                // For example, 200000 bytes of 44100 Hz stereo gives 50000 frames, cut to 44100.
                var frames = Math.Min((Math.Min(size, d.Length - at - 8)) / (2 * channels), rate);
                // The last 0.3 s fades linearly; at 44100 Hz that is 13230 frames, reaching
                // 1/13230 on the final frame.
                var fade = rate * 3 / 10;
                var sound = new float[frames * 2];
                var peak = 0f;
                for (var n = 0; n < frames; ++n)
                {
                    var at2 = at + 8 + n * 2 * channels;
                    var left = BitConverter.ToInt16(d, at2) / 32768f;
                    // Mono is copied to both sides, so the result is always interleaved stereo.
                    var right = channels == 2 ? BitConverter.ToInt16(d, at2 + 2) / 32768f : left;
                    var fadeout = n >= frames - fade ? (float)(frames - n) / fade : 1;
                    sound[n * 2] = left * fadeout;
                    sound[n * 2 + 1] = right * fadeout;
                    peak = MathF.Max(peak, MathF.Max(MathF.Abs(left), MathF.Abs(right)));
                }
                // Normalized so the loudest sample is 1; the peak is taken before the fade, so it
                // can lie inside the faded part.
                if (peak > 0) for (var n = 0; n < sound.Length; ++n) sound[n] /= peak;
                return (sound, rate);
            }
            // Odd-sized chunks carry one pad byte, which is skipped.
            at += 8 + size + (size & 1);
        }
        return null;
    }

    /// <summary>
    /// The made bell, for when there is no built-in one: metallic partials, a slight
    /// inharmonic shimmer, and an exponential decay.
    /// </summary>
    private static float[] Procedural(int rate)
    {
        // 0.6 s of sound: 26460 frames at 44100 Hz.
        var frames = rate * 6 / 10;
        var sound = new float[frames * 2];
        // A fixed seed, so each call builds the same bell.
        var rng = new Random(1225);
        for (var sticks = 0; sticks < 7; ++sticks)
        {
            // Seven strikes about 9 ms apart, each with up to 6 ms of jitter.
            var start = (int)(rate * (sticks * 0.009 + rng.NextDouble() * 0.006));
            // Each strike draws its own pitch between 2600 and 5000 Hz, its own pan within ±0.3
            // and a decay rate between 18 and 32 per second.
            var fundamental = 2600 + rng.NextDouble() * 2400;
            var pan = (float)(rng.NextDouble() * 0.6 - 0.3);
            var decay = 18 + rng.NextDouble() * 14;
            // The first strike is at full weight; the rest fall between 0.55 and 0.9.
            var weight = sticks == 0 ? 1 : 0.55f + (float)rng.NextDouble() * 0.35f;
            ReadOnlySpan<double> ratios = [1, 1.47, 2.09, 2.56];
            for (var n = start; n < frames; ++n)
            {
                var t = (n - start) / (double)rate;
                // A linear attack over the first 24 samples avoids a click, then the level decays
                // exponentially.
                var envelope = Math.Exp(-decay * t) * Math.Min(1, t * rate / 24);
                double partials = 0;
                for (var i = 0; i < ratios.Length; ++i)
                    partials += Math.Sin(Math.Tau * fundamental * ratios[i] * t + i) / (i + 1);
                var wave = (float)(partials * envelope) * weight;
                // Pan lowers one side and raises the other by the same amount.
                sound[n * 2] += wave * (1 - pan);
                sound[n * 2 + 1] += wave * (1 + pan);
            }
        }
        var peak = 0f;
        foreach (var v in sound) peak = MathF.Max(peak, MathF.Abs(v));
        // Strikes overlap, so the sum is normalized to a peak of 1 after mixing.
        for (var i = 0; i < sound.Length; ++i) sound[i] /= peak;
        return sound;
    }

    /// <summary>
    /// Linear interpolation between neighbouring frames of interleaved stereo.
    /// </summary>
    private static float[] Resample(float[] src, int from, int to)
    {
        // The same array is returned when the rates already match.
        if (from == to) return src;
        var inFrames = src.Length / 2;
        // For example, 26460 frames from 44100 to 48000 Hz gives 28800 frames, computed in long so
        // the product cannot overflow.
        var outFrames = (int)((long)inFrames * to / from);
        var dst = new float[outFrames * 2];
        // Each output frame advances the input by from/to; at 44100 to 48000 Hz output frame 1
        // reads 0.91875 of the way from frame 0 to frame 1.
        var step = (double)from / to;
        for (var n = 0; n < outFrames; ++n)
        {
            var pos = n * step;
            var index = (int)pos;
            var frac = (float)(pos - index);
            // The last frame pairs with itself rather than reading past the end.
            var next = Math.Min(index + 1, inFrames - 1);
            dst[n * 2] = src[index * 2] + (src[next * 2] - src[index * 2]) * frac;
            dst[n * 2 + 1] = src[index * 2 + 1] + (src[next * 2 + 1] - src[index * 2 + 1]) * frac;
        }
        return dst;
    }

    // =================================================================
    // Public entry points
    // =================================================================

    public sealed class Voices(Song song)
    {
        /// <summary>
        /// Keeps one song's queue of strikes; Ticks or Times adds strikes, and Mix plays them out
        /// and drops them once finished.
        /// </summary>
        public readonly Song Song = song;

        /// <summary>
        /// The current fade level, moved toward Target by each Mix call.
        /// </summary>
        private float _gate;

        /// <summary>
        /// Queued strikes as absolute frame starts; Flag marks a strike that has begun playing,
        /// whose start is then fixed.
        /// </summary>
        private readonly List<(long Start, float Weight, bool Flag)> _ringing = [];
        /// <summary>
        /// Scratch list reused by Hits for each bar, so scheduling allocates nothing per bar.
        /// </summary>
        private readonly List<(double Offset, float Weight)> _hits = [];

        /// <summary>
        /// -1 until the first Ticks call or a restart sets it.
        /// </summary>
        private long _lastTick = -1;

        public void Clear()
        {
            _ringing.Clear();
            _lastTick = -1;
        }

        /// <summary>
        /// The next Ticks window starts one tick before the restart point: after RestartTicks(96),
        /// Ticks(100) checks ticks 95 to 99.
        /// </summary>
        public void RestartTicks(long ticks)
        {
            _ringing.Clear();
            _lastTick = Math.Max(0, ticks - 1);
        }

        /// <summary>
        /// Strikes for the clock crossing from the last tick through <paramref name="total"/>.
        /// </summary>
        public void Ticks(long total, long frame, int rate)
        {
            // On the first call the window is just the tick before total, so strikes already
            // passed are not replayed.
            if (_lastTick < 0) _lastTick = Math.Max(0, total - 1);
            var first = _lastTick;
            _lastTick = total;
            // The clock is stored even when it went backwards, so the next call starts from the
            // new position.
            if (total <= first || Song.Pattern == "none") return;

            var ticksPerBar = Song.Bpb * TicksPerBeat;
            // Every strike found in the window rings at the same frame, moved by the nudge; for
            // example, 30 ms at 48000 Hz is 1440 frames.
            var nudge = (long)(Song.NudgeMs * rate / 1000.0);
            // Each bar touching the window is asked for its hits. For example, in four-four with
            // pattern "24", bar 0 holds ticks 48 and 144, and the window 140 to 150 rings tick
            // 144.
            for (var bar = first / ticksPerBar; bar * ticksPerBar < total; ++bar)
            {
                HolidayBells.Hits(Song, bar, _hits);
                foreach (var (offset, weight) in _hits)
                {
                    var tick = bar * ticksPerBar + offset * TicksPerBeat;
                    // Strikes before StartTicks stay silent; 384 ticks in four-four is the first
                    // two bars.
                    if (tick < first || tick >= total || tick < Song.StartTicks) continue;

                    Ring(frame + nudge, weight);
                }
            }
        }

        /// <summary>
        /// Strikes for a stretch of measured time: the grid's strikes mapped to where they fall.
        /// </summary>
        public void Times(double seconds0, double seconds1, long at, int rate)
        {
            if (Song.Pattern == "none" || seconds1 <= seconds0) return;
            // Seconds per beat; T0 and the nudge set where bar 0 begins.
            var step = 60 / Song.Bpm;
            var zero = Song.T0 + Song.NudgeMs / 1000d;
            var bar = step * Song.Bpb;
            // Covers from one bar before the bar holding seconds0 through the bar holding
            // seconds1; the range check below drops strikes outside the window.
            for (var at2 = (long)Math.Floor((seconds0 - zero) / bar) - 1;
                 at2 <= (long)Math.Floor((seconds1 - zero) / bar); ++at2)
            {
                HolidayBells.Hits(Song, at2, _hits);
                foreach (var (offset, weight) in _hits)
                {
                    var strike = zero + at2 * bar + offset * step;
                    if (strike < seconds0 || strike >= seconds1 || strike < 0) continue;

                    // Placed by how far into the window the strike falls. With Bpm 120, Bpb 4 and
                    // T0 0, the window 3.9 to 4.1 s rings bar 2's first beat 0.1 s in, 4800 frames
                    // after at at 48000 Hz.
                    Ring(at + (long)Math.Round((strike - seconds0) * rate), weight);
                }
            }
        }


        /// <summary>
        /// At most sixteen bells ring at once.
        /// </summary>
        private void Ring(long start, float weight)
        {
            // Extra strikes are dropped, not queued for later.
            if (_ringing.Count >= 16) return;
            _ringing.Add((start, weight, false));
        }

        /// <summary>
        /// Moves every start earlier by frames, including strikes that have begun, so they continue
        /// where they were.
        /// </summary>
        public void Shift(long frames)
        {
            for (var i = 0; i < _ringing.Count; ++i)
                _ringing[i] = (_ringing[i].Start - frames, _ringing[i].Weight, _ringing[i].Flag);
        }

        /// <summary>
        /// Strikes that have begun are dropped; waiting ones have their start scaled, e.g. 48000
        /// with s = 0.5 becomes 24000.
        /// </summary>
        public void Rescale(double s)
        {
            for (var i = _ringing.Count - 1; i >= 0; --i)
            {
                if (_ringing[i].Flag)
                {
                    _ringing.RemoveAt(i);
                    continue;
                }

                _ringing[i] = ((long)Math.Round(_ringing[i].Start * s), _ringing[i].Weight, false);
            }
        }

        /// <summary>
        /// Adds the queued bells into an interleaved stereo buffer whose first frame is the
        /// absolute frame first.
        /// </summary>
        public void Mix(Span<float> stereo, long first, int rate, float level, bool clamp)
        {
            var frames = stereo.Length / 2;
            var target = Target();

            // Nothing rings and the bell is fully faded.
            if (_ringing.Count == 0 && _gate == 0f && target == 0f) return;

            // The gate moves by at most step per frame across this buffer; 512 frames at 48000 Hz
            // moves it about 0.0107.
            var step = 1f / (FadeSeconds * rate);
            var a = _gate;
            var b = target > a
                ? MathF.Min(target, a + step * frames)
                : MathF.Max(target, a - step * frames);
            // The gate advances even when nothing rings below, so fades keep time.
            _gate = b;

            // Nothing ringing, but the bell is still fading in or out. Costs no bell rendering at all.
            if (_ringing.Count == 0) return;

            var bell = Sound(rate);
            var length = bell.Length / 2;
            for (var i = _ringing.Count - 1; i >= 0; --i)
            {
                var (start, weight, armed) = _ringing[i];
                if (!armed)
                {
                    // A strike that starts after this buffer waits for a later call.
                    if (start >= first + frames) continue;
                    // Strikes more than 2048 frames late are dropped; less late ones play from
                    // their beginning at the buffer start.
                    if (start < first - 2048)
                    {
                        _ringing.RemoveAt(i);
                        continue;
                    }
                    if (start < first) start = first;
                }

                // Position in the buffer where this strike begins and its position in the bell.
                // For example, with first 1000, 256 frames and start 1100, mixing begins at buffer
                // frame 100 from bell frame 0.
                var outAt = (int)Math.Max(0, start - first);
                var from = first + outAt - start;
                var gain = weight * BellGain * level;
                // The gate is ramped linearly across the buffer.
                if (b > 0 || a > 0)
                    for (var n = outAt; n < frames; ++n)
                    {
                        var i2 = from + n - outAt;
                        if (i2 >= length) break;
                        var apply = gain * (a + (b - a) * n / frames);
                        stereo[n * 2] += bell[i2 * 2] * apply;
                        stereo[n * 2 + 1] += bell[i2 * 2 + 1] * apply;
                    }
                // Finished once the bell's length has passed; otherwise it is marked begun with
                // its possibly moved start, and the next buffer continues from bell frame first
                // minus start.
                if (first + frames - start >= length)
                    _ringing.RemoveAt(i);
                else
                {
                    _ringing[i] = (start, weight, true);
                }
            }

            // Optional limit of every sample in the buffer, earlier content included, to the range
            // -1 to 1.
            if (clamp)
                for (var i = 0; i < stereo.Length; ++i)
                    stereo[i] = Math.Clamp(stereo[i], -1f, 1f);
        }
    }

    private static readonly Action<MphRead.Scene> _chained = Chained;
    /// <summary>
    /// Guards the bell's creation and replacement in Sound.
    /// </summary>
    private static readonly object _soundGate = new();

    /// <summary>
    /// The source bell and its rate, and the last conversion with its rate.
    /// </summary>
    private static float[]? _source;
    /// <summary>
    /// Rate of _source, used as the resample input rate.
    /// </summary>
    private static int _sourceRate;
    /// <summary>
    /// Whether the source came from the packed resource; used only in the log line.
    /// </summary>
    private static bool _packed;
    private static float[]? _cached;
    private static int _cachedRate;

    /// <summary>
    /// Bpb is beats per bar. Ticks uses Bpb, TicksPerBeat and StartTicks; Times uses Bpm, T0 and
    /// NudgeMs, where T0 is the time of bar 0 in seconds.
    /// </summary>
    public sealed record Song(string Pattern, int Bpb, double Bpm, double T0, double NudgeMs, long StartTicks = 0);

    /// <summary>
    /// Songs by sequence id, read through ForSeq.
    /// </summary>
    private static readonly Dictionary<int, Song> Seqs = new()
    {
        [1] = new("13", 4, 128.0, 0, 0), // MP_01
        [2] = new("b1", 4, 140.0, 0, 0), // MP_02
        [44] = new("e", 3, 67.966, 0, 0), // MP_44
        [48] = new("24", 4, 99.95, 0, 0), // MP_48
        [47] = new("q", 4, 156.0, 0, 0), // MP_47
        [20] = new("24", 4, 140.0, 0, 0, 384), // MP_20
        [40] = new("b1", 4, 150.0, 0, 0), // MP_40
    };

    /// <summary>
    /// Songs by lowercased file name without extension, matched in Tag.
    /// </summary>
    private static readonly Dictionary<string, Song> Streams = new()
    {
        ["multi-defbgm32"] = new("q", 4, 148.0, 1.2432, 0),
        ["multiplay9-32-3"] = new("b1", 4, 140.0, 1.4286, 0),
        ["multi-defbgm-speed-loop32"] = new("q", 4, 167.916, 0.8586, 0),
        ["moth-temple-open32-2"] = new("24", 4, 90.0, 0.6667, 0),
        ["swamp3-32"] = new("b1", 4, 140.0, 1.4286, 0),
        ["cliff-vocal32"] = new("24", 4, 115.0065, 0.052, 0),
        ["darksamus"] = new("24", 4, 125.0, 1.84, 0),
        ["min_mainl"] = new("q", 4, 74.0003, 0, 0),
        ["lav_lavamainl"] = new("q", 4, 130.0057, 0.012, 0),
        ["ice_worldmainl"] = new("half", 4, 120.0, 1.975, 0),
        ["gen_shortbattlel"] = new("24", 4, 148.0, 1.2432, 0),
        ["rui_flaaghral"] = new("d2", 4, 159.0, 1.0189, 0),
        ["rui_hivetoteml"] = new("24", 4, 126.0, 1.8095, 0),
        ["rui_monkeylowerl"] = new("24", 4, 126.0, 1.8095, 0),
        ["cra_mprime1l"] = new("b4", 4, 136.0, 1.5294, 0),
        ["min_omegapiratel"] = new("13", 4, 96.0, 0.5, 0),
        ["int_parasitequeenl"] = new("q", 4, 110.0, 0.1818, 0),
        ["ice_kincyol"] = new("24", 4, 119.94, 0.001, 0),
        ["pir_isogil"] = new("b1", 4, 149.925, 1.2016, 0),
        ["ice_thardusl"] = new("q", 4, 168.0, 0.8571, 0),
        ["sand-boss32"] = new("24", 4, 120.0, 0, 0),
        ["swanp-boss-type1-32"] = new("13", 4, 120.0, 0, 0),
        ["swanp-boss-type2-32"] = new("24", 4, 149.925, 1.2016, 0),
        ["zonbihei32-2"] = new("b1", 4, 137.0, 1.5036, 0),
        ["enp-ing-type1-3-32"] = new("q", 3, 76.002, 0, 0),
        ["enp-ing-type2-3-32"] = new("24", 4, 128.0, 1.75, 0),
        ["ing_large"] = new("24", 4, 133.0, 1.609, 0),
        ["cliff-bos2-32"] = new("13", 4, 111.0, 0.1622, 0),
        ["boss_auroraunit"] = new("24", 4, 130.0, 1.6923, 0),
        ["hi-fight"] = new("13", 4, 152.847, 1.1404, 0),
        ["boss_berzerkerboss"] = new("13", 4, 170.0, 0.1176, 0),
        ["mp3_darksamus"] = new("e", 4, 125.0, 1.84, 0),
        ["boss_bryyoseedboss"] = new("24", 4, 149.925, 1.2016, 0),
        ["boss_m_ridley"] = new("13", 4, 100.0, 0.4, 0),
        ["rundas_fight"] = new("24", 4, 128.064, 1.7481, 0),
        ["space_pirates"] = new("q", 4, 150.075, 1.1984, 0),
        ["gandrayda-fight"] = new("13", 4, 150.0, 1.2, 30),
    };

    /// <summary>
    /// Which song a stream is. Weak on the stream: a tag must not outlive its stream.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Song> _tags = new();

    /// <summary>
    /// Fills the list with each strike's beat offset within the bar and its weight. Unknown
    /// patterns, "none" included, leave it empty.
    /// </summary>
    public static void Hits(Song song, long bar, List<(double Offset, float Weight)> into)
    {
        into.Clear();
        var bpb = song.Bpb;
        switch (song.Pattern)
        {
            case "24":
                // Zero-based beats: the second and third in three-four, otherwise the second and
                // fourth.
                if (bpb == 3) { into.Add((1, 1)); into.Add((2, 1)); }
                else { into.Add((1, 1)); into.Add((3, 1)); }
                break;
            case "13":
                into.Add((0, 1)); into.Add((2, 1));
                break;
            case "q":
                for (var beat = 0; beat < bpb; ++beat)
                    into.Add((beat, Backbeat(beat, bpb) ? 1 : 0.55f));
                break;
            case "e":
                for (var beat = 0; beat < bpb; ++beat)
                {
                    // Each beat plus the half beat after it; the downbeat is loudest.
                    into.Add((beat, beat == 0 ? 1f : 0.5f));
                    into.Add((beat + 0.5, 0.4f));
                }
                break;
            case "b1": into.Add((0, 1)); break;
            // The last beat of the bar.
            case "b4": into.Add((bpb - 1, 1)); break;
            case "d2":
                // Only on even-numbered bars.
                if ((bar & 1) == 0) into.Add((0, 1));
                break;
            case "332":
                // Fixed offsets 0, 1.5 and 3 whatever Bpb is.
                into.Add((0, 1)); into.Add((1.5, 0.8f)); into.Add((3, 0.9f));
                break;
            case "half":
                // Beat 2, or beat 0 in three-four.
                into.Add((bpb == 3 ? 0 : 2, 1));
                break;
            case "sec":
                // Rings only in bars whose number has bit 2 set, so bars 4 to 7, 12 to 15 and so
                // on.
                if (((bar >> 2) & 1) != 1) break;
                for (var beat = 0; beat < bpb; ++beat)
                    if (Backbeat(beat, bpb)) into.Add((beat, 1));
                break;
        }
    }

    /// <summary>
    /// Every beat after the first in three-four, every odd beat otherwise.
    /// </summary>
    private static bool Backbeat(int beat, int bpb)
        => bpb == 3 ? beat > 0 : (beat & 1) == 1;
}
