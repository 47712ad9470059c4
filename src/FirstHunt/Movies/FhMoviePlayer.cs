/*
 * Plays one of the cart's two-screen movies. The cart's movie table gives the top and bottom file
 * paths and a volume, each file is parsed into frames, and each screen has its own video and audio
 * decoder. Update advances a clock and decodes every frame up to the one the clock has reached, in
 * order, converting each screen's 15-bit pixels into TopFrame and BottomFrame. Audio is decoded
 * one frame ahead of the picture and interleaved into a growing ring buffer, the top screen as
 * left and the bottom as right, which ReadAudio drains under a lock. Instances come only from
 * Open, which returns null and leaves the reason in OpenError when it fails.
 */
using System.Buffers.Binary;
using MphRead;
using MphRecomp.Media;

namespace MphRecomp.FirstHunt.Movies
{
    public sealed class FhMoviePlayer : IMoviePlayback
    {
        public FhMovie Movie { get; }
        public string Name => Movie.ToString();
        public const int Width = 256;
        public const int Height = 192;
        public bool DualScreen => true;
        /// <summary>
        /// Incremented for each shown frame, so a reader can tell whether TopFrame and BottomFrame
        /// changed since it last looked.
        /// </summary>
        public int FrameVersion { get; private set; }

        public int FrameCount { get; }
        public double FrameRate { get; }
        /// <summary>
        /// For example 300 frames at 15 a second last 20 seconds.
        /// </summary>
        public double Duration => FrameCount / FrameRate;
        /// <summary>
        /// FrameIndex starts at -1, but the constructor shows frame 0, so any instance returned by
        /// Open is already started.
        /// </summary>
        public bool Started => FrameIndex >= 0;
        public bool Finished { get; private set; }
        public bool Skipped { get; private set; }

        public int AudioSampleRate { get; }
        public int AudioChannels => 2;
        public int? DsVolume { get; }

        /// <summary>
        /// Address in the arm9 of the movie table, with one 12-byte entry per FhMovie value: a word
        /// whose low 16 bits give the volume, then the addresses of the top and bottom path
        /// strings.
        /// </summary>
        private const int MovieTable = 0x20759C4;
        private const int EntrySize = 12;

        public static (string Top, string Bottom, int Volume)? Files(FhMovie movie)
        {
            // For example the movie whose value is 2 has its entry 24 bytes past the table.
            int entry = MovieTable + (int)movie * EntrySize;
            if (FirstHuntRules.ReadArm9Int(entry) is not int i0 ||
                FirstHuntRules.ReadArm9Int(entry + 4) is not int addrUp ||
                FirstHuntRules.ReadArm9Int(entry + 8) is not int addrDown)
            {
                return null;
            }

            string top = MoviePathAt(addrUp);
            string bottom = MoviePathAt(addrDown);
            // The volume is the first word's low 16 bits clamped into 0..127; an empty path on
            // either screen makes the whole entry null.
            return top is null || bottom is null ? null : (top, bottom, Math.Clamp(i0 & 0xFFFF, 0, 127));
        }

        internal static string MoviePathAt(int address)
        {
            // Reads at most 64 characters; a leading data/ is dropped before the path is joined to
            // FhFileSystem.
            string raw = FhMenuData.Str(address, 64);
            if (!string.IsNullOrEmpty(raw))
            {
                return Paths.Combine(Paths.FhFileSystem, raw.StartsWith("data/") ? raw[5..] : raw);
            }
            return null;
        }

        /// <summary>
        /// Set by each Open call: null on success, otherwise the reason it returned null.
        /// </summary>
        public static string OpenError { get; private set; }

        public static FhMoviePlayer Open(FhMovie movie)
        {
            OpenError = null;
            try
            {
                if (Files(movie) is not (string topPath, string bottomPath, int volume))
                {
                    OpenError = $"movie {movie}: no entry in the cart's movie table";
                    return null;
                }

                // A missing file leaves its screen null, reported below by path; FvdsFile.Read
                // also gives null for a malformed file.
                FvdsFile up = File.Exists(topPath) ? FvdsFile.Read(File.ReadAllBytes(topPath)) : null;
                FvdsFile down = File.Exists(bottomPath) ? FvdsFile.Read(File.ReadAllBytes(bottomPath)) : null;
                // Only the top file must have frames; a bottom file with none leaves BottomFrame
                // black. FvdsAudio.Available reads the decoding tables out of the arm9 on first
                // use.
                if (up is null || down is null || up.Frames.Count == 0 || !FvdsAudio.Available)
                {
                    OpenError = $"movie {movie}: {(up is null ? topPath : down is null ? bottomPath : "no frames or no cart code")}";
                    return null;
                }

                return new FhMoviePlayer(movie, up, down, volume);
            }
            catch (Exception e)
            {
                OpenError = $"movie {movie}: {e.Message}";
                return null;
            }
        }

        /// <summary>
        /// Packed 8-bit RGB, three bytes a pixel, rows top down, rewritten in place for each shown
        /// frame.
        /// </summary>
        public byte[] TopFrame { get; } = new byte[Width * Height * 3];
        public byte[] BottomFrame { get; } = new byte[Width * Height * 3];
        public int FrameIndex { get; private set; } = -1;
        /// <summary>
        /// Frames where either screen's decoder failed; that screen keeps its previous picture.
        /// </summary>
        public int BadFrames { get; private set; }

        private readonly FvdsFile _up;
        private readonly FvdsFile _down;
        private readonly FvdsVideo _upVideo = new FvdsVideo();
        private readonly FvdsVideo _downVideo = new FvdsVideo();
        private readonly FvdsAudio _upAudio = new FvdsAudio();
        private readonly FvdsAudio _downAudio = new FvdsAudio();

        /// <summary>
        /// Next frame whose audio has not been queued yet.
        /// </summary>
        private int _audioFrame;
        private readonly short[] _left = new short[FvdsAudio.SamplesPerRecord];
        private readonly short[] _right = new short[FvdsAudio.SamplesPerRecord];

        private double _clock;

        private readonly object _audioLock = new object();
        /// <summary>
        /// Ring of interleaved left and right samples, starting at 32768 pairs; _audioRead is the
        /// oldest sample and _audioCount how many are queued, both changed only under _audioLock.
        /// </summary>
        private short[] _audio = new short[32 * 1024 * 2];
        private int _audioRead;
        private int _audioCount;

        private FhMoviePlayer(FhMovie movie, FvdsFile up, FvdsFile down, int volume)
        {
            Movie = movie;
            _up = up;
            _down = down;
            DsVolume = volume;
            // The longer file sets the length; the screen that runs out first keeps its last
            // picture.
            FrameCount = Math.Max(up.Frames.Count, down.Frames.Count);
            // Both rates come from the top file only, falling back to 15 fps and 32768 Hz when its
            // header gives zero or less.
            FrameRate = up.Fps16 > 0 ? up.FramesPerSecond : 15;
            AudioSampleRate = up.AudioRate > 0 ? up.AudioRate : 32768;
            // Decoding frame 0 here gives a picture before the first Update, and queueing frames 0
            // and 1 puts the audio a frame ahead.
            ShowFrame(0);
            QueueAudio(1);
        }

        public void Update(double seconds)
        {
            if (Finished)
            {
                return;
            }
            _clock += seconds;
            // The frame the clock has reached, rounded down: at 15 fps, 0.5 seconds gives frame 7.
            int target = (int)(_clock * FrameRate);
            // Once the clock reaches the frame count, playback ends without showing anything more.
            if (target >= FrameCount)
            {
                Finished = true;
                return;
            }
            // Frames are decoded one after another and never skipped, since each video frame is
            // built from the one before it.
            while (FrameIndex < target && ShowFrame(FrameIndex + 1)) { }
            // Audio stays one frame ahead of the picture, but never goes past the last frame.
            QueueAudio(Math.Min(FrameCount - 1, target + 1));
        }

        public void Skip()
        {
            Skipped = true;
            // Finished stops further updates; Skipped lets callers tell a skip from the natural
            // end.
            Finished = true;
        }

        // false only past the last frame; a frame that does not decode cleanly is counted
        private bool ShowFrame(int index)
        {
            if (index >= FrameCount)
            {
                return false;
            }
            bool up = Decode(_up, _upVideo, index, TopFrame);
            // The bottom decode runs even when the top failed, since the && evaluates it first;
            // the frame counts as clean only when both succeed.
            bool down = Decode(_down, _downVideo, index, BottomFrame) && up;
            FrameIndex = index;
            FrameVersion++;
            if (!down)
            {
                BadFrames++;
            }
            return true;
        }

        private static bool Decode(FvdsFile file, FvdsVideo video, int index, byte[] rgb)
        {
            // A screen whose file has run out keeps its last picture and is not counted as bad.
            if (index >= file.Frames.Count)
            {
                return true;
            }
            var frame = file.Frames[index];
            // On failure video.Frame is still the last good picture, so the loop below redraws
            // that picture.
            bool ok = video.Decode(file.Data, frame.VideoOffset, frame.VideoLength);
            ReadOnlySpan<ushort> rgbPixels = video.Frame;
            for (int p = 0, o = 0; p < rgbPixels.Length; p++, o += 3)
            {
                uint c = rgbPixels[p];
                // Red sits in the low five bits and blue in the high ones; for example 31 becomes
                // 255 and 16 becomes 132.
                uint r = c & 0x1F, g = (c >> 5) & 0x1F, b = (c >> 10) & 0x1F;
                // 5 -> 8 bits, replicated: top three bits again below
                rgb[o] = (byte)((r << 3) | (r >> 2));
                rgb[o + 1] = (byte)((g << 3) | (g >> 2));
                rgb[o + 2] = (byte)((b << 3) | (b >> 2));
            }
            return ok;
        }

        // Each record makes 256 samples a screen: the upper decodes to the left
        // channel, the lower to the right. A screen with fewer records is silent
        // for the rest of the frame.
        private void QueueAudio(int last)
        {
            while (_audioFrame <= last && _audioFrame < FrameCount)
            {
                // For example 80 bytes of top audio and 40 of bottom give two records, queueing
                // 1024 shorts, the second with a silent right channel.
                int records = Math.Max(Records(_up, _audioFrame), Records(_down, _audioFrame));
                for (int i = 0; i < records; i++)
                {
                    Record(_up, _upAudio, _audioFrame, i, _left);
                    Record(_down, _downAudio, _audioFrame, i, _right);
                    lock (_audioLock)
                    {
                        Ensure(FvdsAudio.SamplesPerRecord * 2);
                        // Writing starts just past the queued samples and wraps at the end of the
                        // ring.
                        int at = (_audioRead + _audioCount) % _audio.Length;
                        for (int s = 0; s < FvdsAudio.SamplesPerRecord; s++)
                        {
                            _audio[at] = _left[s];
                            _audio[(at + 1) % _audio.Length] = _right[s];
                            at = (at + 2) % _audio.Length;
                        }
                        _audioCount += FvdsAudio.SamplesPerRecord * 2;
                    }
                }
                _audioFrame++;
            }
        }

        /// <summary>
        /// Counts whole 40-byte records only: a trailing partial record is ignored, and a frame
        /// past the file's end has none.
        /// </summary>
        private static int Records(FvdsFile file, int frame) =>
            frame >= file.Frames.Count ? 0 : file.Frames[frame].AudioLength / FvdsAudio.RecordSize;

        private static void Record(FvdsFile file, FvdsAudio audio, int frame, int record, short[] output)
        {
            if (record >= Records(file, frame))
            {
                Array.Clear(output);
                return;
            }
            var f = file.Frames[frame];
            // Each screen's decoder carries its filter state from one record to the next, so
            // records must go through it in order.
            audio.Decode(file.Data.AsSpan(f.AudioOffset + record * FvdsAudio.RecordSize, FvdsAudio.RecordSize), output);
        }

        private void Ensure(int samples)
        {
            if (_audioCount + samples <= _audio.Length)
            {
                return;
            }
            // grow; en masse rather than wrapped across the seam
            var larger = new short[Math.Max(_audio.Length * 2, _audioCount + samples)];
            for (int i = 0; i < _audioCount; i++)
            {
                larger[i] = _audio[(_audioRead + i) % _audio.Length];
            }
            _audio = larger;
            _audioRead = 0;
        }

        public int ReadAudio(Span<short> destination)
        {
            lock (_audioLock)
            {
                // Returns how many shorts were copied, fewer than asked when the queue runs short;
                // left and right alternate, continuing from where the last read stopped.
                int n = Math.Min(destination.Length, _audioCount);
                for (int i = 0; i < n; i++)
                {
                    destination[i] = _audio[(_audioRead + i) % _audio.Length];
                }
                _audioRead = (_audioRead + n) % _audio.Length;
                _audioCount -= n;
                return n;
            }
        }
    }
}
