/*
 * Exercises match recording and replay: a two-player match is recorded, saved, re-read and
 * verified step by step, and the tests check refusals for altered, foreign or unplayable files.
 * The tests also cover checkpoints and seeking, the library's keep-ten rule, and sharing.
 * SimSnapshot is driven against the small SnapWorld state: take, spoil, restore, then check every
 * field and reference. Keyframes are written against a step-0 base and loaded back, including into
 * a second run's objects through an identity map. The last tests cover live blob headers and kill
 * and death marks.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using MphRecomp.Campaign;
using MphRecomp.Frontend;
using MphRecomp.Multiplayer;
using MphRecomp.Replay;
using MphRecomp.Tests.SnapWorld;
using Xunit;

namespace MphRecomp.Tests.SnapWorld
{
    // A small game state for snapshots: statics in this namespace are what SimSnapshot walks.
    public sealed class Body
    {
        public int Hp;
        public float X;
        public Body? Target;
        public int[] Hits = new int[3];
        public string Name = "";
    }

    public static class World
    {
        public static int Frame;
        public static List<Body> Bodies = [];

        public static void Start()
        {
            Frame = 0;
            Bodies = [new Body { Hp = 100, Name = "samus" }, new Body { Hp = 50, X = 2.5f }];
            Bodies[0].Target = Bodies[1];
        }

        // thirty frames of play: damage, a hit count, a body made since the start
        public static void Play()
        {
            Frame = 30;
            Bodies[1].Hp = 20;
            Bodies[0].Hits[1] = 3;
            Bodies.Add(new Body { Hp = 7, Target = Bodies[0], Name = "drone" });
        }
    }
}

namespace MphRecomp.Tests
{
    public class ReplayTests
    {
        /// <summary>
        /// Shared setup line for the recorded duels; Record and the arena-refusal test both start
        /// from it.
        /// </summary>
        private const string Duel = "mode=Battle;arena=ARENA95;local=0;tl=2;p=Samus,0,0,0,0,0,One;p=Kanden,0,0,1,0,3,";

        // a two-player match recorded the way the start records one, with inputs that vary from step to step;
        // network events, when given, come in at the steps named
        internal static ReplayFile Record(Action<int, CampaignHost>? net = null)
        {
            // Inputs cycle with the frame number, so any step fed the wrong input changes the
            // checksums: Move.X runs -1, 0, 1 for f = 0, 1, 2; Buttons is f & 6, so f = 3 gives 2
            // and f = 6 gives 6; MovePush runs 0 to 15.
            MatchSettings settings = MatchSetupText.Read(Duel);
            var recorder = new ReplayRecorder(settings, "test");
            using CampaignHost host = CampaignHost.StartMatch(settings, collectDrawItems: false, 256, 384);
            // With a network callback the recorder is started from the host and a tag, so that the
            // host's network calls are logged as events; otherwise it records from the scene
            // alone.
            if (net == null)
                recorder.Started(host.Scene);
            else
                recorder.Started(host, "lan");
            for (int f = 0; !host.Ended; f++)
            {
                // Network events fire before the step's input, so each is logged at step f and
                // must be replayed before that step.
                net?.Invoke(f, host);
                var input = new CampaignInput { Move = new(f % 3 - 1, 1), Buttons = (CampaignButtons)(f & 6), MovePush = (byte)(f % 16) };
                host.Step(in input);
                // The recorder is given the same input the host just stepped, plus the resulting
                // scene, from which each step's checksum comes.
                recorder.Step(in input, host.Scene);
            }
            recorder.End(host.Ended);
            return recorder.File;
        }

        /// <summary>
        /// Writes to memory and reads back, so every check also covers the serialized form rather
        /// than the in-memory object.
        /// </summary>
        private static ReplayFile RoundTrip(ReplayFile file)
        {
            var bytes = new MemoryStream();
            file.Write(bytes);
            bytes.Position = 0;
            return ReplayFile.Read(bytes);
        }

        [Fact]
        public void RecordedMatchSavedToTheLibraryPlaysBackExact()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string path = ReplayLibrary.Save(dir, Record(), new DateTime(2024, 5, 1, 12, 0, 0));
            // The saved name comes from the save time, the mode and the arena, under a replays
            // folder.
            Assert.Equal(Path.Combine(dir, "replays", "20240501-120000 Battle Arena 95.mphreplay"), path);
            ReplayFile file = ReplayFile.Load(path);
            Assert.True(file.Complete);
            Assert.StartsWith($"exact, {file.Steps.Count} steps", ReplayVerify.Run(file).Verdict);
        }

        [Fact]
        public void PlaybackThatDriftsFromTheRecordingStopsAtTheStep()
        {
            ReplayFile file = Record();
            // Flipping the low bit of step 50's checksum makes playback disagree at exactly that
            // step, and the verdict must name 50 of the total.
            file.Steps[50] = file.Steps[50] with { Checksum = file.Steps[50].Checksum ^ 1 };
            Assert.StartsWith($"NOT EXACT from step 50 of {file.Steps.Count}", ReplayVerify.Run(RoundTrip(file)).Verdict);
        }

        [Fact]
        public void NetworkEventsPlayBackAtTheStepsTheyCameIn()
        {
            ReplayFile file = Record(net: (f, host) =>
            {
                if (f == 30) host.DisconnectSeat(1);
                if (f == 40) host.TakeClientPosition(1, new OpenTK.Mathematics.Vector3(1, 2, 3), true, new(0, -1, 0), plant: true);
                if (f == 60) host.ReconnectSeat(1);
                if (f == 70) host.SetRemoteTrueAim(1, 0x1234);
            });
            // Events are kept in step order with the kind that each host call produced.
            Assert.Equal([(30, ReplayNetKind.Drop), (40, ReplayNetKind.Position), (60, ReplayNetKind.Rejoin), (70, ReplayNetKind.AimCam)],
                file.NetEvents.Select(e => (e.Step, e.Kind)));
            Assert.StartsWith($"exact, {file.Steps.Count} steps", ReplayVerify.Run(RoundTrip(file)).Verdict);
            file.Settings.PickupOneTaker = false;   // stamped with an older format than the aim event's payload
            ReplayFile older = RoundTrip(file);
            // The older-format file still carries the PickupOneTaker value and every net event,
            // the aim event included.
            Assert.Equal((false, file.NetEvents.Count), (older.Settings.PickupOneTaker, older.NetEvents.Count));
            // Null puts the settings back so that only the removed event differs in the next
            // check.
            file.Settings.PickupOneTaker = null;
            file.NetEvents.RemoveAt(1);   // without the position the guest sent, the seat stands elsewhere
            Assert.StartsWith("NOT EXACT from step 40", ReplayVerify.Run(RoundTrip(file)).Verdict);
        }

        [Fact]
        public void SeekRestoresTheCheckpointBeforeAndPlaysOnExact()
        {
            var player = new ReplayPlayer(RoundTrip(Record()));
            using CampaignHost host = player.Start();
            // Checkpoints are taken every 30 steps: 0, 30, 60 and so on. Step 0 is recorded by
            // hand before any input is played.
            var checkpoints = new ReplayCheckpoints(every: 30);
            checkpoints.AfterStep(0, host);
            void PlayOn()
            {
                while (player.TryNext(out CampaignInput input))
                {
                    host.Step(in input);
                    // Each step is checked against its recorded checksum; Failure gives the reason
                    // shown when the check fails.
                    Assert.True(player.Check(host.Scene), player.Failure);
                    checkpoints.AfterStep(player.Position, host);
                }
            }
            PlayOn();
            // The latest checkpoint before step 70 is the one at 60.
            SimSnapshot snap = checkpoints.Before(70)!;
            Assert.Equal(60, snap.Step);
            snap.Restore();
            // Rewinding moves the player's position back to the snapshot's step, so the inputs fed
            // next follow on from the restored state.
            player.Rewind(snap.Step);
            PlayOn();
            Assert.True(player.Finished);
        }

        [Fact]
        public void ReplayWhoseBytesWereAlteredIsRefused()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string path = ReplayLibrary.Save(dir, Record(), DateTime.Now);
            byte[] bytes = File.ReadAllBytes(path);
            // the body deflated again with one byte changed, under the header (and CRC) it was saved with
            var body = new MemoryStream();
            // The first 18 bytes are kept as the header, and the rest is inflated as a raw deflate
            // body.
            using (var inflate = new DeflateStream(new MemoryStream(bytes, 18, bytes.Length - 18), CompressionMode.Decompress))
                inflate.CopyTo(body);
            byte[] changed = body.ToArray();
            // The body is deflated again, so the file still decompresses; only the checksum kept
            // in the header can catch the changed byte.
            changed[^5] ^= 1;
            var tampered = new MemoryStream();
            tampered.Write(bytes, 0, 18);
            // Disposing the deflate stream writes its final block into tampered before the bytes
            // are taken.
            using (var deflate = new DeflateStream(tampered, CompressionLevel.Optimal, leaveOpen: true))
                deflate.Write(changed);
            File.WriteAllBytes(path, tampered.ToArray());
            Assert.Equal("damaged replay file (checksum)", Assert.Throws<InvalidDataException>(() => ReplayFile.Load(path)).Message);
        }

        [Theory]
        [InlineData("magic", "not a replay file")]
        [InlineData("format", "replay format 99 (this build reads up to 98)")]
        [InlineData("short", "damaged replay file (cut short)")]
        public void FileThatIsNotAReplayOfThisBuildIsRefused(string fault, string why)
        {
            var bytes = new MemoryStream();
            Record().Write(bytes);
            byte[] b = bytes.ToArray();
            // Byte 0 belongs to the file's magic.
            if (fault == "magic") b[0] = (byte)'X';
            // The format number is a little-endian 16-bit field at offset 8; 99 is one past what
            // this build reads.
            if (fault == "format") BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(8), 99);
            // Cutting the file in half must be caught as a short read, not as a checksum error.
            if (fault == "short") b = b[..(b.Length / 2)];
            Assert.Equal(why, Assert.Throws<InvalidDataException>(() => ReplayFile.Read(new MemoryStream(b))).Message);
        }

        [Fact]
        public void ReplayOfAnArenaNotHereIsRefusedBeforeItStarts()
        {
            ReplayFile file = Record();
            file.Settings.Arena = "ARENA7";
            // The verifier checks that the arena is present before it plays any step.
            Assert.Equal("REFUSED: the arena ARENA7 isn't on this device (import it first)", ReplayVerify.Run(RoundTrip(file)).Verdict);
        }

        [Fact]
        public void LibraryKeepsTheNewestTenAndPinnedOnes()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            ReplayFile file = Record();
            var start = new DateTime(2024, 1, 1);
            // The pinned save has the earliest time, so by age alone it would be the first to be
            // dropped.
            string pinned = ReplayLibrary.Pin(dir, ReplayLibrary.Save(dir, file, start));
            var saved = Enumerable.Range(1, 11).Select(i => ReplayLibrary.Save(dir, file, start.AddMinutes(i))).ToList();
            // After eleven more saves, Recent holds the newest ten, newest first. The oldest
            // unpinned save, saved[0], is deleted from disk.
            Assert.Equal(saved.Skip(1).Reverse(), ReplayLibrary.Recent(dir));
            Assert.False(File.Exists(saved[0]));
            Assert.Equal([pinned], ReplayLibrary.Pinned(dir));
            // The ten recent saves plus the one pinned make 11.
            Assert.Equal(11, ReplayLibrary.List(dir).Count);
        }

        [Fact]
        public void SharedCopyImportsBackIntoTheSharedReplays()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string path = ReplayLibrary.Save(dir, Record(), DateTime.Now);
            string copy = ReplayShare.ShareCopy(path, Path.Combine(dir, "share"));
            string back;
            using (FileStream stream = File.OpenRead(copy))
                back = ReplayShare.Import(dir, stream);
            Assert.True(ReplayLibrary.IsShared(dir, back));
            Assert.Equal(ReplayFile.Load(path).Steps.Select(s => s.Checksum), ReplayFile.Load(back).Steps.Select(s => s.Checksum));
            // Bytes that are not a replay throw on import instead of being added to the shared
            // replays.
            Assert.Throws<InvalidDataException>(() => ReplayShare.Import(dir, new MemoryStream("not a replay"u8.ToArray())));
        }

        private static void SetUpWorld()
        {
            var assembly = typeof(World).Assembly;
            Type[] types = assembly.GetTypes();
            // Every namespace in the test assembly except World's is listed, along with the types
            // outside any namespace. Per the SnapWorld comment, that leaves World's statics as the
            // state walked.
            SimSnapshot.SetUp([assembly],
                types.Select(t => t.Namespace).OfType<string>().Where(n => n != typeof(World).Namespace).Distinct(),
                types.Where(t => t.Namespace is null));
            World.Start();
        }

        /// <summary>
        /// Every value that AssertPlayed checks is changed, and the drone is removed. A restore
        /// that misses any field, element or object then fails.
        /// </summary>
        private static void Spoil()
        {
            World.Frame = 99;
            World.Bodies[1].Hp = 0;
            World.Bodies[0].Hits[1] = 0;
            World.Bodies.RemoveAt(World.Bodies.Count - 1);
        }

        private static void AssertPlayed()
        {
            Assert.Equal(30, World.Frame);
            Assert.Equal([100, 20, 7], World.Bodies.Select(b => b.Hp));
            Assert.Equal(3, World.Bodies[0].Hits[1]);
            // Assert.Same checks that the Target references point back to the restored bodies
            // themselves, not to copies.
            Assert.Same(World.Bodies[0], World.Bodies[2].Target);
            Assert.Same(World.Bodies[1], World.Bodies[0].Target);
            Assert.Equal(("samus", "drone"), (World.Bodies[0].Name, World.Bodies[2].Name));
        }

        [Fact]
        public void SnapshotRestoresTheStateItWasTakenFrom()
        {
            SetUpWorld();
            World.Play();
            SimSnapshot snap = SimSnapshot.Take(30, []);
            Assert.Equal(30, snap.Step);
            Spoil();
            snap.Restore();
            AssertPlayed();
        }

        [Fact]
        public void KeyframeWrittenAgainstStepZeroLoadsBackTheMatchState()
        {
            SetUpWorld();
            // The step-0 snapshot is the base that keyframes are written against and loaded with.
            var start = new SimSnapshot.KeyframeBase(SimSnapshot.Take(0, []));
            World.Play();
            var writer = new SimSnapshot.KeyframeWriter(start);
            byte[] keyframe = writer.Write(SimSnapshot.Take(30, []));
            Assert.Empty(writer.Refused);
            Assert.True(writer.LastDeclared > 0);   // the new body and the list's grown array
            Spoil();
            var loader = new SimSnapshot.KeyframeLoader(start);
            // Load returns null when it succeeds, and a reason string when it refuses.
            Assert.Null(loader.Load(keyframe));
            Assert.Equal(30, loader.Step);
            AssertPlayed();
        }

        [Fact]
        public void KeyframeOfAnotherStartOrFormatIsRefused()
        {
            SetUpWorld();
            var start = new SimSnapshot.KeyframeBase(SimSnapshot.Take(0, []));
            World.Play();
            byte[] keyframe = new SimSnapshot.KeyframeWriter(start).Write(SimSnapshot.Take(30, []));
            // a match that started with three bodies walks differently
            var other = new SimSnapshot.KeyframeBase(SimSnapshot.Take(0, []));
            Assert.Equal("the match started differently here (step-0 walk differs)", new SimSnapshot.KeyframeLoader(other).Load(keyframe));
            byte[] bad = (byte[])keyframe.Clone();
            // Changing the first byte is enough to fail the version check before any state is
            // read.
            bad[0] ^= 1;
            Assert.Equal("not a keyframe of this version", new SimSnapshot.KeyframeLoader(start).Load(bad));
        }

        [Fact]
        public void KeyframePreparedByAnotherRunIsMatchedToThisRunsObjects()
        {
            SetUpWorld();
            var prepared = new SimSnapshot.KeyframeBase(SimSnapshot.Take(0, []));
            var identity = new MemoryStream();
            SimSnapshot.KeyframeIdentity.Of(prepared).Write(new BinaryWriter(identity));
            World.Play();
            byte[] keyframe = new SimSnapshot.KeyframeWriter(prepared).Write(SimSnapshot.Take(30, []));

            // another run: the same start made of new objects
            World.Start();
            var mine = new SimSnapshot.KeyframeBase(SimSnapshot.Take(0, []));
            identity.Position = 0;
            var read = SimSnapshot.KeyframeIdentity.Read(new BinaryReader(identity));
            Assert.Equal(prepared.ObjectCount, read.ObjectCount);
            var (map, problem) = SimSnapshot.KeyframeMap.Build(read, mine);
            Assert.Null(problem);
            // Every object in the prepared identity finds a counterpart here, so none has to be
            // made.
            Assert.Equal(prepared.ObjectCount, map!.Matched);
            Assert.Equal(0, map.Made);
            Assert.Null(new SimSnapshot.KeyframeLoader(mine, map).Load(keyframe));
            AssertPlayed();
            // Eight bytes are not a readable identity and throw rather than giving an empty one.
            Assert.Throws<InvalidDataException>(() => SimSnapshot.KeyframeIdentity.Read(new BinaryReader(new MemoryStream(new byte[8]))));
        }

        [Fact]
        public void LiveBlobCarriesVersionPartStreamAndSequence()
        {
            byte[] payload = [9, 8, 7];
            byte[] blob = ReplayLive.Blob(ReplayLive.PartRecords, 0x01020304, 77, payload);
            // The blob still ends 9, 8, 7 at the last check, which shows that it holds its own
            // copy of the payload.
            payload[0] = 0;
            // The head layout is byte 0 for the version, byte 1 for the part, bytes 2 to 5 for the
            // stream and bytes 6 to 9 for the sequence, both little-endian, followed by the
            // payload.
            Assert.Equal(ReplayLive.HeadBytes + 3, blob.Length);
            Assert.Equal((ReplayLive.Version, ReplayLive.PartRecords), (blob[0], blob[1]));
            Assert.Equal(0x01020304u, BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(2)));
            Assert.Equal(77u, BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(6)));
            Assert.Equal([9, 8, 7], blob[ReplayLive.HeadBytes..]);
        }

        [Fact]
        public void KillsAndDeathsBecomeMarksAtTheStepTheyCameIn()
        {
            var tracker = new ReplayMarkTracker();
            var marks = new List<ReplayMark>();
            MphRead.GameState.StartMatch(MphRead.GameMode.Battle, false, false, 0, 60, 0, ["a", "b"]);
            // The first observation, with nothing changed yet, adds no marks.
            tracker.Observe(1, marks);
            MphRead.GameState.Kills[1] += 2;
            MphRead.GameState.Deaths[0]++;
            tracker.Observe(7, marks);
            tracker.Observe(8, marks);
            // Two kills for seat 1 give two marks, and one death for seat 0 gives one, all at step
            // 7 and ordered by seat. Step 8 adds nothing because nothing changed.
            Assert.Equal([new ReplayMark(7, 0, true), new ReplayMark(7, 1, false), new ReplayMark(7, 1, false)], marks);
        }
    }
}
