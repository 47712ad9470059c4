using System.Buffers.Binary;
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
    public partial class ReplayTests
    {
        private static void SetUpWorld()
        {
            var assembly = typeof(World).Assembly;
            Type[] types = assembly.GetTypes();
            SimSnapshot.SetUp([assembly],
                types.Select(t => t.Namespace).OfType<string>().Where(n => n != typeof(World).Namespace).Distinct(),
                types.Where(t => t.Namespace is null));
            World.Start();
        }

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
            var start = new SimSnapshot.KeyframeBase(SimSnapshot.Take(0, []));
            World.Play();
            var writer = new SimSnapshot.KeyframeWriter(start);
            byte[] keyframe = writer.Write(SimSnapshot.Take(30, []));
            Assert.Empty(writer.Refused);
            Assert.True(writer.LastDeclared > 0);   // the new body and the list's grown array
            Spoil();
            var loader = new SimSnapshot.KeyframeLoader(start);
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
            Assert.Equal(prepared.ObjectCount, map!.Matched);
            Assert.Equal(0, map.Made);
            Assert.Null(new SimSnapshot.KeyframeLoader(mine, map).Load(keyframe));
            AssertPlayed();
            Assert.Throws<InvalidDataException>(() => SimSnapshot.KeyframeIdentity.Read(new BinaryReader(new MemoryStream(new byte[8]))));
        }

        [Fact]
        public void LiveBlobCarriesVersionPartStreamAndSequence()
        {
            byte[] payload = [9, 8, 7];
            byte[] blob = ReplayLive.Blob(ReplayLive.PartRecords, 0x01020304, 77, payload);
            payload[0] = 0;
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
            tracker.Observe(1, marks);
            MphRead.GameState.Kills[1] += 2;
            MphRead.GameState.Deaths[0]++;
            tracker.Observe(7, marks);
            tracker.Observe(8, marks);
            Assert.Equal([new ReplayMark(7, 0, true), new ReplayMark(7, 1, false), new ReplayMark(7, 1, false)], marks);
        }
    }
}
