using System.Buffers.Binary;
using System.IO.Compression;
using MphRecomp.Campaign;
using MphRecomp.Frontend;
using MphRecomp.Multiplayer;
using MphRecomp.Replay;
using Xunit;

namespace MphRecomp.Tests;

// Recording a match, playing it back, the library and sharing: these wait with the replay files they go through
// (see src/Program.csproj) and join ReplayTests when those come into the build.
public partial class ReplayTests
{
    private const string Duel = "mode=Battle;arena=ARENA95;local=0;tl=2;p=Samus,0,0,0,0,0,One;p=Kanden,0,0,1,0,3,";

    // a two-player match recorded the way the start records one, with inputs that vary from step to step;
    // network events, when given, come in at the steps named
    private static ReplayFile Record(Action<int, CampaignHost>? net = null)
    {
        MatchSettings settings = MatchSetupText.Read(Duel);
        using CampaignHost host = CampaignHost.StartMatch(settings, collectDrawItems: false, 256, 384);
        var recorder = new ReplayRecorder(settings, "test");
        if (net == null)
            recorder.Started(host.Scene);
        else
            recorder.Started(host, "lan");
        for (int f = 0; !host.Ended; f++)
        {
            net?.Invoke(f, host);
            var input = new CampaignInput { Move = new(f % 3 - 1, 1), Buttons = (CampaignButtons)(f & 6), MovePush = (byte)(f % 16) };
            host.Step(in input);
            recorder.Step(in input, host.Scene);
        }
        recorder.End(host.Ended);
        return recorder.File;
    }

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
        Assert.Equal(Path.Combine(dir, "replays", "20240501-120000 Battle Arena 95.mphreplay"), path);
        ReplayFile file = ReplayFile.Load(path);
        Assert.True(file.Complete);
        Assert.StartsWith($"exact, {file.Steps.Count} steps", ReplayVerify.Run(file).Verdict);
    }

    [Fact]
    public void PlaybackThatDriftsFromTheRecordingStopsAtTheStep()
    {
        ReplayFile file = Record();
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
        Assert.Equal([(30, ReplayNetKind.Drop), (40, ReplayNetKind.Position), (60, ReplayNetKind.Rejoin), (70, ReplayNetKind.AimCam)],
            file.NetEvents.Select(e => (e.Step, e.Kind)));
        Assert.StartsWith($"exact, {file.Steps.Count} steps", ReplayVerify.Run(RoundTrip(file)).Verdict);
        file.NetEvents.RemoveAt(1);   // without the position the guest sent, the seat stands elsewhere
        Assert.StartsWith("NOT EXACT from step 40", ReplayVerify.Run(RoundTrip(file)).Verdict);
    }

    [Fact]
    public void ReplayWhoseBytesWereAlteredIsRefused()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = ReplayLibrary.Save(dir, Record(), DateTime.Now);
        byte[] bytes = File.ReadAllBytes(path);
        // the body deflated again with one byte changed, under the header (and CRC) it was saved with
        var body = new MemoryStream();
        using (var inflate = new DeflateStream(new MemoryStream(bytes, 18, bytes.Length - 18), CompressionMode.Decompress))
            inflate.CopyTo(body);
        byte[] changed = body.ToArray();
        changed[^5] ^= 1;
        var tampered = new MemoryStream();
        tampered.Write(bytes, 0, 18);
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
        if (fault == "magic") b[0] = (byte)'X';
        if (fault == "format") BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(8), 99);
        if (fault == "short") b = b[..(b.Length / 2)];
        Assert.Equal(why, Assert.Throws<InvalidDataException>(() => ReplayFile.Read(new MemoryStream(b))).Message);
    }

    [Fact]
    public void ReplayOfAnArenaNotHereIsRefusedBeforeItStarts()
    {
        ReplayFile file = Record();
        file.Settings.Arena = "ARENA7";
        Assert.Equal("REFUSED: the arena ARENA7 isn't on this device (import it first)", ReplayVerify.Run(RoundTrip(file)).Verdict);
    }

    [Fact]
    public void LibraryKeepsTheNewestTenAndPinnedOnes()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        ReplayFile file = Record();
        var start = new DateTime(2024, 1, 1);
        string pinned = ReplayLibrary.Pin(dir, ReplayLibrary.Save(dir, file, start));
        var saved = Enumerable.Range(1, 11).Select(i => ReplayLibrary.Save(dir, file, start.AddMinutes(i))).ToList();
        Assert.Equal(saved.Skip(1).Reverse(), ReplayLibrary.Recent(dir));
        Assert.False(File.Exists(saved[0]));
        Assert.Equal([pinned], ReplayLibrary.Pinned(dir));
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
        Assert.Throws<InvalidDataException>(() => ReplayShare.Import(dir, new MemoryStream("not a replay"u8.ToArray())));
    }
}
