using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using MphRecomp.Campaign;

namespace MphRecomp.Replay;

/// <summary>A replay written while it is being recorded, so that another
/// process can follow it. Once enough steps have been played, the replay so
/// far is saved and a steps file is started beside it. Later steps and network
/// events are appended to that file, and an end file marks when the replay is
/// over.</summary>
public sealed class ReplayFeed : IDisposable
{
    /// <summary>The bytes one step takes in the steps file, after its tag.</summary>
    public const int StepBytes = 4 + 4 + 8 + 4 + 1 + 8 + 1 + 1 + 1 + 1 + 1 + 1 + 4;

    /// <summary>
    /// Every record in the steps file starts with one of these tags; a follower that reads any
    /// other byte as a tag throws.
    /// </summary>
    internal const byte StepTag = 0, EventTag = 1;

    /// <summary>the tag and the head of an event, after which its input bytes
    /// follow.</summary>
    internal const int EventHead = 9;

    /// <summary>How long a follower waits with nothing new in the steps file
    /// before it gives up.</summary>
    public const int StallMs = 30_000;

    private readonly ReplayFile _file;
    private readonly string _dataDir;
    private FileStream? _steps;
    private int _written;
    private int _eventsWritten;
    private bool _ended;

    /// <summary>Where live replays are written.</summary>
    public static string Dir(string dataDir) => Path.Combine(ReplayPrep.Dir(dataDir), "live");
    private static string StepsPath(string replayPath) => Path.ChangeExtension(replayPath, ".steps");
    private static string EndPath(string replayPath) => Path.ChangeExtension(replayPath, ".end");

    /// <summary>Whether the replay has a steps file beside it, which is what a
    /// live replay has.</summary>
    public static bool IsLive(string replayPath) => File.Exists(StepsPath(replayPath));

    /// <summary>The replay file once it has been started, and the keyframe
    /// sidecar that belongs to it.</summary>
    public string? ReplayPath { get; private set; }
    public string? Sidecar { get; private set; }

    /// <summary>Reused by every flush, so each flush goes to the file in one
    /// write.</summary>
    private readonly MemoryStream _buffer = new(StepBytes * 120);

    /// <param name="file">the replay being recorded, which this reads as it grows.</param>
    public ReplayFeed(ReplayFile file, string dataDir)
    {
        _file = file;
        _dataDir = dataDir;
    }

    /// <summary>Called as the recording grows. Until there are enough steps
    /// nothing is written; then the replay so far is saved and the steps file
    /// is started. After that, new steps and events are flushed about once a
    /// second.</summary>
    /// <returns>whether the file was just started.</returns>
    public bool Step()
    {
        if (_ended)
            return false;
        int played = _file.Steps.Count;
        if (_steps is null)
        {
            // Nothing is written before 300 steps. With a flush every 60 steps, that is five
            // flushes' worth.
            if (played < 300)
                return false;
            string dir = Dir(_dataDir);
            Directory.CreateDirectory(dir);
            string key = ReplayPrep.Key(_file);
            // Live replays of this match left unfinished are marked as over, so
            // their followers stop waiting.
            EndOthers(dir, key);
            // The key leads the name so EndOthers can find this match's replays by prefix. The hex
            // tick count keeps each start's name distinct.
            string replayPath = Path.Combine(dir, key + "-" + DateTime.UtcNow.Ticks.ToString("x") + ".mphreplay");
            // Saved under a part name and moved over, so the replay's own name
            // only ever holds a whole file.
            string part = replayPath + ".part";
            _file.Save(part);
            // An end file left behind under this name would read as this replay
            // being over.
            File.Delete(EndPath(replayPath));
            // The steps file exists before the replay is moved into place, so any replay that can
            // be seen already reads as live to IsLive. Write is shared because followers open the
            // file while this holds it. Delete is shared because followers delete their files when
            // they are done.
            _steps = new FileStream(StepsPath(replayPath), FileMode.Create, FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            File.Move(part, replayPath, overwrite: true);
            // Steps and events the saved file already holds are not repeated in the steps file. A
            // follower starts from the saved replay and reads only what comes after.
            _written = played;
            _eventsWritten = _file.NetEvents.Count;
            ReplayPath = replayPath;
            Sidecar = ReplayPrep.SidecarPath(_dataDir, _file);
            return true;
        }
        // This is the once-a-second flush: every 60 new steps.
        if (played - _written >= 60)
            Flush();
        return false;
    }

    /// <summary>Makes every other live replay of this match read as over. A
    /// steps file without an end is how a follower knows it has to keep
    /// waiting.</summary>
    private static void EndOthers(string dir, string key)
    {
        try
        {
            foreach (string steps in Directory.GetFiles(dir, key + "*.steps"))
            {
                string replay = Path.ChangeExtension(steps, ".mphreplay");
                if (!File.Exists(EndPath(replay)))
                    File.WriteAllText(EndPath(replay), "-1");
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Steps and events recorded since the last flush, buffered and
    /// given to the file as one write. Events go in ahead of the steps, so a
    /// follower reads a step with the events before it already at hand.</summary>
    private void Flush()
    {
        if (_steps is null)
            return;
        int played = _file.Steps.Count;
        int events = _file.NetEvents.Count;
        // With nothing new there is no write at all.
        if (played <= _written && events <= _eventsWritten)
            return;
        _buffer.SetLength(0);
        using (BinaryWriter w = new(_buffer, Encoding.UTF8, leaveOpen: true))
        {
            for (int n = _eventsWritten; n < events; n++)
                WriteEvent(w, _file.NetEvents[n]);
            for (int n = _written; n < played; n++)
            {
                w.Write(StepTag);
                WriteStep(w, _file.Steps[n]);
            }
        }
        // GetBuffer is the whole backing array, which can be longer than what was written, so only
        // Length bytes go out.
        _steps.Write(_buffer.GetBuffer(), 0, (int)_buffer.Length);
        _steps.Flush();
        // The counts move only after the write, so a write that throws leaves the same records to
        // be tried again on the next flush.
        _written = played;
        _eventsWritten = events;
    }

    /// <summary>The match's over: the rest is flushed and the count is left
    /// behind, which is what a follower's stop is waiting for rather than the
    /// silence nothing would come out of.</summary>
    public void End()
    {
        if (_ended)
            return;
        // This is set before anything can throw, so End and Dispose do the work only once.
        _ended = true;
        try
        {
            Flush();
            _steps?.Dispose();
            if (ReplayPath is not null)
                File.WriteAllText(EndPath(ReplayPath), _written.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
        }
        _steps = null;
    }

    public void Dispose() => End();

    internal static void WriteStep(BinaryWriter w, in ReplayStep step)
    {
        CampaignInput input = step.Input;
        // The order and sizes here must match ReadStep and StepBytes. That is 4+4 move, 8 aim, 4
        // buttons, 1 weapon, 8 wheel, six single bytes from the dialog on, and 4 checksum: 39
        // bytes.
        w.Write(input.Move.X);
        w.Write(input.Move.Y);
        w.Write(input.AimDelta.X);
        w.Write(input.AimDelta.Y);
        w.Write((int)input.Buttons);
        w.Write((sbyte)input.SelectWeapon);
        w.Write(input.WeaponWheel.X);
        w.Write(input.WeaponWheel.Y);
        // No dialog button is stored as -1; ReadStep turns any negative value back into null.
        w.Write(input.DialogButton.HasValue ? (sbyte)input.DialogButton.Value : (sbyte)-1);
        w.Write(input.TouchDown);
        w.Write(input.TouchDx);
        w.Write(input.TouchDy);
        w.Write(input.MovePush);
        w.Write(input.MoveDir);
        w.Write(step.Checksum);
    }

    internal static void WriteEvent(BinaryWriter w, in ReplayNetEvent e)
    {
        w.Write(EventTag);
        w.Write(e.Step);
        w.Write(e.Seat);
        w.Write((byte)e.Kind);
        // A null input is written as length ushort.MaxValue with no bytes after it, and the
        // follower reads that back as null. The head is tag 1, step 4, seat 1, kind 1 and length
        // 2, which gives EventHead's 9.
        w.Write(e.Input is null ? ushort.MaxValue : (ushort)e.Input.Length);
        if (e.Input is not null)
            w.Write(e.Input);
    }

    internal static ReplayStep ReadStep(BinaryReader r)
    {
        CampaignInput input = new()
        {
            Move = new(r.ReadSingle(), r.ReadSingle()),
            AimDelta = new(r.ReadSingle(), r.ReadSingle()),
            Buttons = (CampaignButtons)r.ReadInt32(),
            SelectWeapon = (MphRead.BeamType)r.ReadSByte(),
            WeaponWheel = new(r.ReadSingle(), r.ReadSingle()),
        };
        sbyte dialog = r.ReadSByte();
        input.DialogButton = dialog >= 0 ? (MphRead.Entities.HostDialogButton)dialog : null;
        input.TouchDown = r.ReadBoolean();
        input.TouchDx = r.ReadSByte();
        input.TouchDy = r.ReadSByte();
        input.MovePush = r.ReadByte();
        input.MoveDir = r.ReadByte();
        return new ReplayStep { Input = input, Checksum = r.ReadUInt32() };
    }

    /// <summary>Follows a live replay, adding what is appended to its steps
    /// file to <paramref name="file"/>.</summary>
    /// <param name="file">the replay read so far, which the follower adds to.</param>
    /// <param name="cancel">says when to stop waiting for more.</param>
    public static Follower Follow(ReplayFile file, string replayPath, Func<bool>? cancel = null)
        => new(file, replayPath, cancel);

    /// <summary>One follower of one live replay.</summary>
    public sealed class Follower
    {
        private readonly ReplayFile _file;
        private readonly string _replayPath;
        private readonly Func<bool>? _cancel;
        private readonly FileStream _fs;
        private readonly BinaryReader _r;
        private bool _closed;
        /// <summary>
        /// The stopwatch starts with the follower, so StallMs also counts the wait from opening the
        /// file to the first record.
        /// </summary>
        private readonly Stopwatch _idle = Stopwatch.StartNew();

        internal Follower(ReplayFile file, string replayPath, Func<bool>? cancel)
        {
            _file = file;
            _replayPath = replayPath;
            _cancel = cancel;
            // Write must be shared, since the feed still holds the file open for writing.
            _fs = new(StepsPath(replayPath), FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            _r = new(_fs);
        }

        /// <summary>Sleeps until there is anything further in the file, and says
        /// yes when there is. It says no, and closes the follower, when the
        /// replay said it was over, when nothing new came for longer than
        /// <see cref="StallMs"/> or when <c>cancel</c> said so.</summary>
        public bool More()
        {
            if (_closed)
                return false;
            while (true)
            {
                // This is checked before reading. If the end file was already there, the read that
                // follows sees everything the feed ever wrote.
                bool ended = File.Exists(EndPath(_replayPath));
                int read = 0;
                while (ReadRecord())
                    read++;
                if (read > 0)
                {
                    _idle.Restart();
                    return true;
                }
                // With the end seen and nothing left to read, the replay is over.
                if (ended || _idle.ElapsedMilliseconds > StallMs || (_cancel?.Invoke() ?? false))
                {
                    Close(drain: false);
                    return false;
                }
                Thread.Sleep(250);
            }

            // Whether a whole record was read. A partial one at the end of what is
            // on disk is left there, which is what makes a half-flushed second safe to look
            // at.
            bool ReadRecord()
            {
                long remaining = _fs.Length - _fs.Position;
                if (remaining < 1)
                    return false;
                long at = _fs.Position;
                byte tag = _r.ReadByte();
                if (tag == StepTag)
                {
                    // remaining was measured before the tag was read, so it counts the tag byte
                    // too.
                    if (remaining >= 1 + StepBytes)
                    {
                        _file.Steps.Add(ReadStep(_r));
                        return true;
                    }
                }
                else if (tag == EventTag)
                {
                    // EventHead includes the tag byte, matching remaining, which was measured
                    // before the tag.
                    if (remaining >= EventHead)
                    {
                        int step = _r.ReadInt32();
                        byte seat = _r.ReadByte();
                        ReplayNetKind kind = (ReplayNetKind)_r.ReadByte();
                        ushort length = _r.ReadUInt16();
                        int inputLength = length == ushort.MaxValue ? 0 : length;
                        if (remaining >= EventHead + inputLength)
                        {
                            byte[]? input = length == ushort.MaxValue ? null : _r.ReadBytes(inputLength);
                            _file.NetEvents.Add(new ReplayNetEvent(step, seat, kind, input));
                            return true;
                        }
                    }
                }
                else
                {
                    // An unknown tag means the reader is out of step with the records; the
                    // exception propagates out of More.
                    throw new InvalidDataException("the feed's steps file is damaged");
                }
                _fs.Position = at; // a record the game is in the middle of writing
                return false;
            }
        }

        /// <summary>Stops following and deletes the live replay's files.</summary>
        /// <param name="drain">whether to first read everything still coming,
        /// until the replay says it is over or stalls.</param>
        public void Close(bool drain)
        {
            if (_closed)
                return;
            if (drain)
                while (More())
                {
                }

            if (_closed)
                return; // More closes the follower when it stops

            _closed = true;
            _r.Dispose(); // and its FileStream
            // The follower deletes the replay as well as its steps and end files. The feed's share
            // mode lets this happen while it still has the steps file open.
            Cleanup(_replayPath);
        }

        private static void Cleanup(string replayPath)
        {
            foreach (string file in new[] { replayPath, StepsPath(replayPath), EndPath(replayPath) })
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {
                }
        }

    }
}
