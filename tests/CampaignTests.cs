using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;
using MphRecomp.Anim;
using MphRecomp.Campaign;
using MphRecomp.Config;
using MphRecomp.Input;
using MphRecomp.Profile;
using MphRead.Entities;
using OpenTK.Mathematics;
using Xunit;

// StickShape, ZoomAim and StreamerPrivacy are statics that StartTests also sets: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MphRecomp.Tests;

public class CampaignTests
{
    // --- DS licence ---

    [Fact]
    public void CartLicenseReadsNameMarksAndCounters()
    {
        var b = new byte[484];
        "ABCDEFGHIJKLMNOPQRSTUVWX"u8.CopyTo(b);   // 24 characters, no terminator
        uint marks = 5u << 3 | 9u << 7 | 3u << 12 | 20u << 15 | 4u << 24 | 1u << 28;
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(24), marks);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(28), 500);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(32), uint.MaxValue);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(116 + 6 * 4), 12);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(324 + 28 * 4), 34);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(480), 56);
        CartLicense l = CartLicense.Read(b);
        Assert.Equal("ABCDEFGHIJKLMNOPQRSTUVWX", l.Name);
        Assert.Equal((5, 9, 3, 20, 4, true, false), (l.FavoriteHunter, l.FavoriteWeapon, l.FavoriteMode, l.LuckyArena, l.RankLevel, l.Beaten, l.Completed));
        Assert.Equal(500, l.RankPoints);
        Assert.Equal(int.MaxValue - 1, l.WifiWins);
        Assert.Equal(12, l.HunterMatches[6]);
        Assert.Equal(34, l.ArenaMatches[28]);
        Assert.Equal(56, l.WirelessKillStreak);
        b[4] = 0;
        Assert.Equal("ABCD", CartLicense.Read(b).Name);
        Assert.ThrowsAny<ArgumentException>(() => CartLicense.Read(new byte[483]));
    }

    // --- DS cart save ---

    // The DS cart layout: story files of 13 blocks from 256, options (10 × 256) and license (9 × 512) sections.
    private const int StoryAt = 256, StoryBlock = 4352, StoryLength = 4276, OptionsAt = 170496, LicenseAt = 173056;
    private const uint TagUsed = 592076955u, TagEmpty = 1908675215u;
    private const string NotASave = "this isn't a metroid prime hunters\nds save.";

    private static void U32(byte[] d, int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(at), v);

    private static uint Sum(ReadOnlySpan<byte> block, int end, uint seed)
    {
        for (int j = 4; j < end; j += 2)
            seed += BinaryPrimitives.ReadUInt16LittleEndian(block[j..]);
        return seed;
    }

    // a formatted cart: the header, every tag empty, the rest erased flash
    private static byte[] Cart()
    {
        var d = new byte[CartSave.Size];
        Array.Fill(d, (byte)0xFF);
        Encoding.ASCII.GetBytes("METROID_HUNTERS_SAVE_DATA").CopyTo(d, 0);
        for (int t = 0; t < 7; t++)
            U32(d, 32 + 4 * t, TagEmpty);
        return d;
    }

    // one checksummed story copy in block b of file f
    private static void Story(byte[] d, int f, int b, uint count, byte[] story)
    {
        var blk = d.AsSpan(StoryAt + (f * 13 + b) * StoryBlock, StoryBlock);
        blk.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(blk[4..], count);
        story.CopyTo(blk[8..]);
        BinaryPrimitives.WriteUInt32LittleEndian(blk, Sum(blk, 8 + StoryLength, StoryLength + 1));
        U32(d, 32 + 4 * f, TagUsed);
    }

    // one checksummed copy of the options (tag 4) or license (tag 5) section
    private static void Section(byte[] d, int tag, int b, uint count, byte[] content)
    {
        int size = tag == 4 ? 256 : 512;
        var blk = d.AsSpan((tag == 4 ? OptionsAt : LicenseAt) + b * size, size);
        blk.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(blk[4..], count);
        content.CopyTo(blk[8..]);
        BinaryPrimitives.WriteUInt32LittleEndian(blk, Sum(blk, 8 + content.Length, (uint)(1 + content.Length)));
        U32(d, 32 + 4 * tag, TagUsed);
    }

    // a license record with a name, a clock and `matches` online matches as hunter 0 in mode 0 and arena 0
    private static byte[] License(string name, uint seconds, uint matches = 0)
    {
        var l = new byte[488];
        Encoding.ASCII.GetBytes(name).CopyTo(l, 0);
        U32(l, 72, seconds);
        foreach (int at in new[] { 36, 116, 324, 440 })
            U32(l, at, matches);
        return l;
    }

    // file B: started, cleared, landed on arcterra, with its own health, known areas, a connector and deaths
    private static byte[] StartedStory()
    {
        var s = new byte[StoryLength];
        BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(14), 99);
        BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(20), 5);
        U32(s, 48 + 4 * 7, 0xABCD);
        U32(s, 4240, 3);
        U32(s, 4252, 7200);
        s[4228] = 2;
        s[4229] = (byte)ShipNavigation.Get(Planet.Arcterra).LandingRoomId;
        return s;
    }

    [Fact]
    public void CartSaveParsesIntoThreeFilesAndUnlocks()
    {
        var d = Cart();
        var newest = new byte[StoryLength];
        U32(newest, 4252, 3600);
        newest[38] = 0b101;
        newest[4228] = 2;
        var older = new byte[StoryLength];
        U32(older, 4252, 60);
        // the ring's newest copy is the highest counter, wherever it sits
        Story(d, 0, 12, 13, older);
        Story(d, 0, 0, 14, newest);
        // file C is tagged used but has no copy that checks out
        U32(d, 32 + 8, TagUsed);
        var opts = new byte[164];
        U32(opts, 4, uint.MaxValue);
        U32(opts, 8, uint.MaxValue);
        opts[16] = 32;
        Section(d, 4, 0, 0, opts);
        var license = License("SAMUS", 100);
        U32(license, 24, 1u << 28);
        Section(d, 5, 0, 0, license);

        var save = CartSave.TryParse(d, out string? error);

        Assert.Null(error);
        Assert.Equal(3, save!.Files.Count);
        var a = save.Files[0];
        Assert.True(a.Used);
        Assert.Equal(newest, a.Story);
        Assert.Equal(3600, a.PlaySeconds);
        Assert.Equal(2, a.Octoliths);
        Assert.True(a.Cleared);
        Assert.False(save.Files[1].Used || save.Files[1].Damaged);
        Assert.True(save.Files[2].Damaged);
        Assert.False(save.Files[2].Used);
        var u = save.Unlocks;
        Assert.Equal(134217727, u.Arenas);
        Assert.Equal(127, u.Hunters);
        Assert.True(u.Ending && !u.Ending100 && u.LicenseBeaten && !u.LicenseCompleted);
        Assert.Equal("SAMUS", u.License!.Name);
        Assert.Null(u.LicenseProblem);
    }

    [Fact]
    public void ToCampaignGivesTheSlotsCampaignSave()
    {
        var d = Cart();
        Story(d, 1, 0, 0, StartedStory());
        // file C is used but never started: no known areas, whatever byte 20 says
        var unstarted = new byte[StoryLength];
        unstarted[20] = 5;
        Story(d, 2, 0, 0, unstarted);
        var save = CartSave.TryParse(d, out _)!;

        var file = save.ToCampaign(1);

        Assert.Equal(Planet.Arcterra, file.Planet);
        Assert.True(file.Started && file.Cleared);
        Assert.Equal(7200, file.PlaySeconds);
        Assert.Equal(5, file.KnownAreas);
        Assert.Equal(0xABCDu, file.MapConnectors![7]);
        Assert.Equal(99, file.Story!.Health);
        Assert.Equal(3u, file.Story.Stats.Deaths);
        var fresh = save.ToCampaign(2);
        Assert.False(fresh.Started);
        Assert.Equal(0, fresh.KnownAreas);
        Assert.Contains("file A is empty", Assert.Throws<InvalidOperationException>(() => save.ToCampaign(0)).Message);
    }

    [Fact]
    public void ExportWritesAnImageThatParsesBack()
    {
        var d = Cart();
        Story(d, 1, 0, 0, StartedStory());
        var save = CartSave.TryParse(d, out _)!;
        var file = save.ToCampaign(1);

        byte[] image = CartSave.Export(file, d, slot: 2,
            unlocks: new CartUnlocks { Arenas = 1 << 3, Hunters = 1 << 2, Ending100 = true });

        Assert.Equal(262144, image.Length);
        var back = CartSave.TryParse(image, out string? error);
        Assert.Null(error);
        Assert.Equal(save.Files[1].Story, back!.Files[1].Story);
        var again = back.ToCampaign(2);
        Assert.Equal(file.Planet, again.Planet);
        Assert.Equal(file.PlaySeconds, again.PlaySeconds);
        Assert.True(again.Started && again.Cleared);
        Assert.Equal(file.KnownAreas, again.KnownAreas);
        Assert.Equal(file.MapConnectors, again.MapConnectors);
        Assert.Equal(99, again.Story!.Health);
        Assert.Equal(3u, again.Story.Stats.Deaths);
        Assert.Equal(8, back.Unlocks.Arenas & 8);
        Assert.Equal(4, back.Unlocks.Hunters & 4);
        Assert.True(back.Unlocks.Ending100 && back.Unlocks.LicenseCompleted);
    }

    [Fact]
    public void WriteLicenseAddsTheNewestCopy()
    {
        var d = Cart();
        CartSave.WriteLicense(d, License("SAMUS", 100));
        CartSave.WriteLicense(d, License("SYLUX", 200, matches: 1));

        var u = CartSave.TryParse(d, out _)!.Unlocks;

        Assert.Equal("SYLUX", u.License!.Name);
        Assert.Equal(1, u.License.OnlineMatches);
        Assert.Null(u.LicenseProblem);
    }

    [Fact]
    public void LicenseAuditFindsRecordsTheGameDidNotWrite()
    {
        string? Problem(params (int Block, uint Count, byte[] License)[] copies)
        {
            var d = Cart();
            foreach (var c in copies)
                Section(d, 5, c.Block, c.Count, c.License);
            return CartSave.TryParse(d, out _)!.Unlocks.LicenseProblem;
        }

        var matchWithoutHunter = License("SAMUS", 100);
        U32(matchWithoutHunter, 36, 1);
        Assert.Equal("save 0: matches by hunter", Problem((0, 0, matchWithoutHunter)));
        Assert.Equal("save 1: the clock didn't move", Problem((0, 0, License("A", 100)), (1, 1, License("A", 100))));
        Assert.Equal("save 3 in block 0", Problem((0, 3, License("A", 100))));
        Assert.Equal("2 matches in 1 saves", Problem((0, 0, License("A", 100, matches: 2))));
    }

    [Fact]
    public void WhatIsNotACartSaveIsRefused()
    {
        string? Error(byte[] d)
        {
            Assert.Null(CartSave.TryParse(d, out string? error));
            return error;
        }

        Assert.Equal(NotASave, Error(new byte[CartSave.Size - 1]));
        var header = Cart();
        header[0] = (byte)'X';
        Assert.Equal(NotASave, Error(header));
        var nocash = Cart();
        Encoding.ASCII.GetBytes("NocashGbaBackupMediaSavDataFile").CopyTo(nocash, 0);
        Assert.StartsWith("no$gba saves aren't supported", Error(nocash));
        Assert.Equal(NotASave, Assert.Throws<ArgumentException>(() => CartSave.Export(new CampaignSaveFile(), header)).Message);

        // a copy whose checksum fails doesn't count: its file is damaged
        var d = Cart();
        Story(d, 0, 0, 0, StartedStory());
        d[StoryAt + 100] ^= 1;
        Assert.True(CartSave.TryParse(d, out _)!.Files[0].Damaged);
    }

    // --- sticks, stylus, zoom, toggles ---

    [Fact]
    public void StickSettingsSetDeadZonesAndAimCurve()
    {
        try
        {
            StickShape.Load(new RecompSettings { LeftStickDeadZone = 8, RightStickDeadZone = 7, AimCurve = StickShape.Precise });
            Assert.Equal(0.08f, StickShape.LeftDeadZone);
            Assert.Equal(0.15f, StickShape.RightDeadZone);   // 7 is not on the list
            Assert.Equal(0f, StickShape.Left(-0.05f));
            Assert.Equal(0.09f, StickShape.Left(0.09f));
            float x = 0.5f, y = 0;
            StickShape.ShapeAim(ref x, ref y);
            Assert.Equal(0.218f, x, 3);
            x = 0.6f; y = 0.8f;
            StickShape.ShapeAim(ref x, ref y);   // full tilt keeps its length
            Assert.Equal((0.6f, 0.8f), (x, y));
            Assert.Equal(StickShape.Linear, StickShape.AimCurveName("bogus"));
        }
        finally
        {
            StickShape.Load(new RecompSettings());
        }
    }

    [Fact]
    public void ClassicStickStepsToOctantsPushLevelsAndDirections()
    {
        Assert.Equal(0.575f, StickCurve.Push(0.535f), 4);
        Assert.Equal(0f, StickCurve.Push(0.1f));
        Assert.Equal(9, StickCurve.Level(0.575f));
        Assert.Equal(0, StickCurve.Level(1f));     // full push is sent as 0
        Assert.Equal(1, StickCurve.Level(0.01f));
        var input = new CampaignInput { Move = new System.Numerics.Vector2(0, -0.8f) };
        StickCurve.Apply(ref input);
        Assert.Equal(new System.Numerics.Vector2(0, -1), input.Move);
        Assert.Equal(14, input.MovePush);
        Assert.Equal(91, input.MoveDir);
        Assert.True(StickCurve.Axes(input.MoveDir, out float right, out float forward));
        Assert.Equal((0f, -1f), (right, forward));
        input = new CampaignInput { Move = new System.Numerics.Vector2(0.1f, 0), MoveDir = 5, MovePush = 3 };
        StickCurve.Apply(ref input);
        Assert.Equal(((byte)0, (byte)0), (input.MovePush, input.MoveDir));
        var player = PlayerEntity.Players[0];
        StickCurve.ToPlayer(player, 8, 1);
        Assert.Equal((0.5f, true, 1f, 0f), (player.HostMovePush, player.HostMoveAnalog, player.HostMoveRight, player.HostMoveForward));
        StickCurve.ToPlayer(player, 0, 0);
        Assert.Equal((1f, false), (player.HostMovePush, player.HostMoveAnalog));
    }

    [Fact]
    public void StylusAimPassesThroughOrSumsTheLastEightFramesLikeTheDs()
    {
        var aim = new StylusAim();
        System.Numerics.Vector2 d = aim.Step(true, new(1, 1), 1, invertY: true);
        Assert.Equal(16 * StylusAim.YawFactor, d.X, 5);
        Assert.Equal(-16 * StylusAim.PitchFactor, d.Y, 5);
        aim.Vanilla = true;
        aim.Step(false, default, 1, false);
        for (int frame = 1; frame <= 10; frame++)
            Assert.Equal(System.Numerics.Vector2.Zero, aim.Step(true, new(1, 0), 1, false));
        d = aim.Step(true, new(1, 0), 1, false);
        Assert.Equal(8 * StylusAim.YawFactor / 2 * 4, d.X, 5);
        Assert.Equal(System.Numerics.Vector2.Zero, aim.Step(false, new(1, 0), 1, false));
        Assert.Equal(System.Numerics.Vector2.Zero, aim.Step(true, new(1, 0), 1, false));   // a new press starts over
        Assert.Equal((0.6f, 2f, 2f), (StylusAim.Sensitivity(1), StylusAim.Sensitivity(15), StylusAim.Sensitivity(99)), new ToleranceComparer());
        Assert.Equal(1f, StylusAim.PitchScaleFor(0));
        Assert.Equal("DS", StylusAim.PitchText(0));
    }

    private sealed class ToleranceComparer : IEqualityComparer<(float, float, float)>
    {
        public bool Equals((float, float, float) a, (float, float, float) b) =>
            MathF.Abs(a.Item1 - b.Item1) < 1e-5f && MathF.Abs(a.Item2 - b.Item2) < 1e-5f && MathF.Abs(a.Item3 - b.Item3) < 1e-5f;
        public int GetHashCode((float, float, float) o) => 0;
    }

    [Fact]
    public void UnpairedZoomUsesItsOwnSensitivities()
    {
        try
        {
            ZoomAim.Load(new RecompSettings
            {
                ZoomSensPaired = false, ZoomSensitivity = 15, GyroZoomPaired = false, GyroSensitivity = 100, GyroZoomSensitivity = 50,
                TouchZoomPaired = false, TouchZoomSens = 3, ZoomMouseSens = 50, ZoomStep = true, ZoomReadyIcon = true,
            });
            Assert.Equal(1.4375f, ZoomAim.PadScale(1f, zoomed: true));
            Assert.Equal(0.7f, ZoomAim.PadScale(0.7f, zoomed: false));
            Assert.Equal(0.5f, ZoomAim.GyroScale(true));
            Assert.Equal(MouseScale.Max * MouseScale.DegreesPerCount, ZoomAim.MouseScaleNow(1f, true), 5);
            Assert.Equal(StylusAim.SpeedSensitivity(3), ZoomAim.StylusSens(1, 8, zoomed: true));
            Assert.Equal(1.5f, ZoomAim.TouchStickScale(1f, 2f, zoomed: true), 5);
            Assert.True(ZoomAim.Step);
            Assert.True(PlayerEntity.HostZoomReadyIcon);
            Assert.Equal(3f, ZoomAim.TouchUnpairStart(new RecompSettings { ZoomSensPaired = false, ZoomSensitivity = 15, TouchSens = 2 }));
        }
        finally
        {
            ZoomAim.Load(new RecompSettings());
        }
        Assert.Equal(0.7f, ZoomAim.PadScale(0.7f, zoomed: true));   // paired again
        Assert.False(PlayerEntity.HostZoomReadyIcon);
    }

    [Fact]
    public void HoldOrToggleButton()
    {
        var h = new HoldToggle();
        Assert.True(h.Next(true, toggle: false));
        Assert.False(h.Next(false, toggle: false));
        Assert.Equal([true, true, true, false, false], new[] { true, true, false, true, false }.Select(down => h.Next(down, toggle: true)));
        h.Next(true, true);
        h.Clear();
        Assert.False(h.Next(true, true));   // still held from before the clear: no flip
        h.Next(false, true);
        Assert.True(h.Next(true, true));
    }

    [Fact]
    public void PacedMotionIsReleasedUpToTheCutInProportion()
    {
        var sum = new PacedSum();
        sum.Add(new(1, 0), 10_000_000);
        sum.Add(new(1, 0), 20_000_000);
        Assert.Equal(new System.Numerics.Vector2(1.5f, 0), sum.TakePaced(20_000_000, 5_000_000));   // cut at 15 ms
        Assert.Equal(new System.Numerics.Vector2(0.5f, 0), sum.Pending);
        Assert.Equal(new System.Numerics.Vector2(0.5f, 0), sum.TakePaced(25_000_000, 5_000_000));
        // nothing for longer than the idle limit: everything goes out at once
        sum.Add(new(3, 0), 30_000_000);
        Assert.Equal(new System.Numerics.Vector2(3, 0), sum.TakePaced(100_000_000, 100_000_000));
        // unstamped motion and a clock a second away are not paced
        sum.Add(new(2, 0), 0);
        Assert.Equal(new System.Numerics.Vector2(2, 0), sum.TakePaced(0, 0));
        sum.Add(new(4, 0), 2_000_000_000);
        Assert.Equal(new System.Numerics.Vector2(4, 0), sum.TakePaced(100_000_000, 90_000_000));
    }

    [Fact]
    public void SensorClockFollowsTheEarliestArrivalAndRestartsOnAJump()
    {
        var clock = new SensorClock();
        const long ms = 1_000_000;
        Assert.Equal(1010 * ms, clock.ToLocal(1000 * ms, 1010 * ms));
        Assert.Equal(1025 * ms, clock.ToLocal(1020 * ms, 1025 * ms));   // an earlier arrival proves a smaller lag
        Assert.Equal(1035 * ms, clock.ToLocal(1030 * ms, 1060 * ms));   // a late one does not raise it
        Assert.Equal(2400 * ms, clock.ToLocal(2000 * ms, 2400 * ms));   // 400 ms above: a fresh start
    }

    // --- config ---

    [Fact]
    public void TouchSensitivityLadderSnapsAndSteps()
    {
        Assert.Equal(55, TouchScale.Steps.Length);
        Assert.True(TouchScale.Steps.Zip(TouchScale.Steps.Skip(1)).All(p => p.First < p.Second));
        Assert.Equal(2.1f, TouchScale.Step(2f, 1));
        Assert.Equal(18f, TouchScale.Step(18f, 1));
        Assert.Equal(TouchScale.Min, TouchScale.Step(0.001f, -1));
        Assert.Equal("3", TouchScale.Text(3.25f));   // a tie goes to the lower step
        Assert.Equal((2f, 0.6f, 7f), (TouchScale.FromLevel(8), TouchScale.FromLevel(1), TouchScale.FromLevel(15)));
        Assert.Equal(TouchScale.Default, TouchScale.Clamp(float.NaN));
        Assert.Equal(2f, TouchScale.Of(new RecompSettings()));        // no stored value: from the game's level 8
        Assert.Equal(18f, TouchScale.Of(new RecompSettings { TouchSens = 25 }));
    }

    [Fact]
    public void StreamerModeMasksAddressesOwnCodesAndOwnName()
    {
        try
        {
            StreamerPrivacy.Apply(new RecompSettings { ShowAddress = false, ShowName = false, ShowFriendCode = false });
            Assert.True(MphRead.GameState.HideLocalName);
            Assert.Equal("join hidden now", StreamerPrivacy.Scrub("join 192.168.1.20:47770 now"));
            Assert.Equal("v1.2.3.4.5 and 300.1.1.1", StreamerPrivacy.Scrub("v1.2.3.4.5 and 300.1.1.1"));
            StreamerPrivacy.SetOnline("Samus", 7, "123456789012");
            StreamerPrivacy.SetOwnCode("");
            Assert.Equal(StreamerPrivacy.CodeMask, StreamerPrivacy.Code("1234-5678-9012"));
            Assert.Equal("000000000018", StreamerPrivacy.Code("000000000018"));
            Assert.Equal(StreamerPrivacy.NameMask, StreamerPrivacy.Display(" samus ", 7));
            Assert.Equal("Samus#8", StreamerPrivacy.Display("Samus", 8));
            Assert.Equal(("HUNTER", "Kanden"), (StreamerPrivacy.Name("Samus", true), StreamerPrivacy.Name("Kanden", false)));
        }
        finally
        {
            StreamerPrivacy.Apply(new RecompSettings());
        }
        Assert.Equal("at 10.0.0.1", StreamerPrivacy.Scrub("at 10.0.0.1"));
        Assert.Equal("1234-5678-9012", StreamerPrivacy.Code("1234-5678-9012"));
    }

    // --- profile sync ---

    [Fact]
    public void EverySettingIsEitherDeviceLocalOrSynced()
    {
        Assert.Empty(ProfileSettingsKeys.Unsorted());
    }

    [Fact]
    public void ProfileCarriesOnlyTheSyncedSettings()
    {
        string json = ProfileSettingsKeys.Pick(new RecompSettings { RenderScale = 50, AimCurve = StickShape.Smooth });
        JsonObject picked = JsonNode.Parse(json)!.AsObject();
        Assert.Equal(StickShape.Smooth, (string?)picked["AimCurve"]);
        Assert.False(picked.ContainsKey("RenderScale"));
        Assert.All(picked, kv => Assert.Contains(kv.Key, ProfileSettingsKeys.Synced));
    }

    [Fact]
    public void MergeKeepsWhatThisMachineChangedSinceTheLastSync()
    {
        string merged = ProfileSettingsKeys.Merge(
            here: """{ "AimCurve": "smooth", "ThirdPerson": false }""",
            then: """{ "AimCurve": "linear", "ThirdPerson": false }""",
            cloud: """{ "AimCurve": "precise", "ThirdPerson": true, "HudSway": true }""");
        JsonObject m = JsonNode.Parse(merged)!.AsObject();
        Assert.False(m.ContainsKey("AimCurve"));
        Assert.True((bool)m["ThirdPerson"]!);
        Assert.True((bool)m["HudSway"]!);
        Assert.Equal("""{"A":1}""", ProfileSettingsKeys.Merge("{}", null, """{"A":1}"""));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ProfileSettingsKeys.Merge("{}", null, "[1]"));
    }

    [Fact]
    public void ApplyingAProfileChangesOnlySyncedKeysAndSaysWhich()
    {
        var s = new RecompSettings();
        var changed = ProfileSettingsKeys.Apply(s, """{ "aimcurve": "smooth", "RenderScale": 50, "Unknown": 1, "ThirdPerson": false }""");
        Assert.Equal(["AimCurve"], changed);
        Assert.Equal((StickShape.Smooth, 100), (s.AimCurve, s.RenderScale));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ProfileSettingsKeys.Apply(s, """{ "HorizontalFov": "wide", "HudSway": true }"""));
        Assert.Equal((110, false), (s.HorizontalFov, s.HudSway));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ProfileSettingsKeys.Apply(s, "[]"));
    }

    [Fact]
    public void ProfilePackCarriesTheLicenceSettingsAndSavesToAnotherDevice()
    {
        string here = Directory.CreateTempSubdirectory().FullName, there = Directory.CreateTempSubdirectory().FullName;
        string saves = Path.Combine(here, "saves"), theirSaves = Path.Combine(there, "saves");
        Directory.CreateDirectory(saves);
        var story = new MphRead.StorySave { Health = 77 };
        string campaign = System.Text.Json.JsonSerializer.Serialize(new CampaignSaveFile { Cleared = true, PlaySeconds = 5430, Story = story },
            new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        File.WriteAllText(Path.Combine(saves, "campaign1.json"), campaign);
        File.WriteAllBytes(Path.Combine(saves, ProfilePack.FirstHuntFile), [1, 2, 3]);
        var license = new Frontend.HunterLicense { Name = "SAMUS", LocalMatches = 4, SavedAt = DateTime.UtcNow };
        string pack = Path.Combine(here, "me" + ProfilePack.Extension);

        ProfileManifest m = ProfilePack.Write(pack, license, new RecompSettings { AimCurve = StickShape.Smooth }, saves, here, "test");
        ProfileImport p = ProfilePack.Read(pack);
        ProfilePack.Plan(p, theirSaves, there);
        var theirs = new Frontend.HunterLicense();
        var settings = new RecompSettings();
        ProfilePack.Apply(p, theirs, settings, theirSaves, there);

        Assert.Equal((1, 5430L, true, true), (m.Slots.Single().Slot, p.Manifest.Slots.Single().PlaySeconds, p.Manifest.FirstHunt, p.Manifest.HuntersUnlocked));
        Assert.All(p.Slots, s => Assert.Equal(SlotAction.Take, s.Action));
        Assert.Equal(campaign, File.ReadAllText(Path.Combine(theirSaves, "campaign1.json")));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(theirSaves, ProfilePack.FirstHuntFile)));
        Assert.True(File.Exists(new CampaignSaves(theirSaves).UnlockMarkerPath));
        Assert.Equal(77, new CampaignSaves(theirSaves).Load(1)!.Story!.Health);
        Assert.Equal(("SAMUS", 4, StickShape.Smooth), (theirs.Name, theirs.LocalMatches, settings.AimCurve));
        // the same pack again: nothing changed on either side since
        ProfilePack.Plan(p, theirSaves, there);
        Assert.All(p.Slots, s => Assert.Equal(SlotAction.Same, s.Action));
    }

    [Fact]
    public void ProfilePackPlanLetsThePlayerDecideWhereBothSidesChanged()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, saves = Path.Combine(dir, "saves");
        Directory.CreateDirectory(saves);
        File.WriteAllBytes(Path.Combine(saves, ProfilePack.FirstHuntFile), [1]);
        var p = new ProfileImport();
        p.Saves[ProfilePack.FirstHuntFile] = [2];
        p.Saves["campaign2.json"] = "{ not json"u8.ToArray();
        ProfilePack.Plan(p, saves, new Dictionary<string, string>());
        Assert.Equal([SlotAction.Unreadable, SlotAction.Conflict], p.Slots.Select(s => s.Action));
        Assert.False(p.Slots[1].UseIncoming);
        // this device's copy is the one the last sync saw: the pack's is taken
        ProfilePack.Plan(p, saves, ProfilePack.SaveHashes(saves));
        Assert.Equal(SlotAction.Take, p.Slots[1].Action);
        Assert.Throws<InvalidDataException>(() => ProfilePack.Read(new MemoryStream(ZipWith("license.json"))));
    }

    private static byte[] ZipWith(string entry)
    {
        var ms = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
            zip.CreateEntry(entry);
        return ms.ToArray();
    }

    // --- animation ---

    private static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.Equal(expected.X, actual.X, 4);
        Assert.Equal(expected.Y, actual.Y, 4);
        Assert.Equal(expected.Z, actual.Z, 4);
    }

    [Fact]
    public void DualQuaternionMovesPointsLikeItsMatrix()
    {
        Matrix4 m = Matrix4.CreateRotationZ(MathF.PI / 2) * Matrix4.CreateTranslation(1, 2, 3);
        DualQuat dq = DualQuat.FromMatrix(m);
        Vector3 p = new(1, 0.5f, -2);
        Near(Vector3.TransformPosition(p, m), dq.TransformPoint(p));
        Near(Vector3.TransformPosition(p, m) - Vector3.TransformPosition(Vector3.Zero, m), dq.TransformNormal(p));
    }

    [Fact]
    public void DualQuaternionBlendIsSignAlignedAndEmptyWeightsGiveIdentity()
    {
        DualQuat a = DualQuat.FromMatrix(Matrix4.Identity);
        DualQuat b = DualQuat.FromMatrix(Matrix4.CreateTranslation(2, 0, 0));
        // the same transform with both parts negated
        DualQuat negB = new(b.Real * -1f, b.Dual * -1f);
        Near(new Vector3(1, 0, 0), DualQuat.Blend([a, b], [0.5f, 0.5f]).TransformPoint(Vector3.Zero));
        Near(new Vector3(1, 0, 0), DualQuat.Blend([a, negB], [0.5f, 0.5f]).TransformPoint(Vector3.Zero));
        DualQuat none = DualQuat.Blend([b], [0f]);
        Assert.Equal(Quaternion.Identity, none.Real);
        Near(new Vector3(4, 5, 6), none.TransformPoint(new Vector3(4, 5, 6)));
    }

    private static TrophyFlourish Dance() => new()
    {
        Bones = ["root", "tail"],
        Idle = "stand",
        Clips =
        {
            new TrophyFlourish.Clip
            {
                Name = "wiggle", Fps = 10, Frames = 2,
                D = [Matrix4.Identity, Matrix4.Identity, Matrix4.CreateTranslation(2, 0, 0), Matrix4.CreateRotationZ(1)],
            },
        },
    };

    [Fact]
    public void FlourishFileRoundTripsAndOlderFilesLoadWithoutAnIdlePose()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = TrophyFlourish.PathFor(Path.Combine(dir, "kanden.dae"));
        Assert.Equal(Path.Combine(dir, "kanden.flourish.bin"), path);
        Dance().Write(path);
        TrophyFlourish back = TrophyFlourish.Load(path)!;
        Assert.Equal(["root", "tail"], back.Bones);
        Assert.Equal("stand", back.Idle);
        Assert.Equal(0.1f, back.Clips[0].Duration);
        Assert.Equal(Dance().Clips[0].D, back.Clips[0].D);
        Assert.Equal([1, -1, 0], back.MapTo(["tail", "head", "root"]));

        string old = Path.Combine(dir, "old.flourish.bin");
        using (var w = new BinaryWriter(File.Create(old)))
        {
            w.Write("MPHFLR1"u8.ToArray());
            w.Write(1); w.Write("root"); w.Write(0);
        }
        Assert.Equal(("", 1), (TrophyFlourish.Load(old)!.Idle, TrophyFlourish.Load(old)!.Bones.Length));
        File.WriteAllBytes(old, "MPHFLR9xxxxxxxx"u8.ToArray());
        Assert.Throws<InvalidDataException>(() => TrophyFlourish.Load(old));
        Assert.Null(TrophyFlourish.Load(Path.Combine(dir, "none.flourish.bin")));
    }

    [Fact]
    public void FlourishPlaysBlendedFramesOverThePose()
    {
        var rig = new TrophyRig { BindWorld = [Matrix4.Identity, Matrix4.Identity], TrophyToRig = Matrix4.Identity };
        TrophyFlourish dance = Dance();
        Matrix4[] pose = [Matrix4.Identity, Matrix4.CreateTranslation(0, 7, 0)];
        dance.Blend(0, 0.05f, 1f, rig, [0, -1], pose);   // halfway between the two frames
        Near(new Vector3(1, 0, 0), pose[0].ExtractTranslation());
        Assert.Equal(Matrix4.CreateTranslation(0, 7, 0), pose[1]);   // the scan has no track for it
        pose[0] = Matrix4.Identity;
        dance.Blend(0, 5f, 0.5f, rig, [0, -1], pose);    // held on the last frame, half weight
        Near(new Vector3(1, 0, 0), pose[0].ExtractTranslation());
        pose[0] = Matrix4.CreateTranslation(5, 0, 0);
        dance.Blend(0, 5f, 1f, rig, [0, 1], pose, anchor: 0);   // the anchor stays where it is
        Near(new Vector3(5, 0, 0), pose[0].ExtractTranslation());
        Near(new Vector3(3, 0, 0), pose[1].ExtractTranslation());
        Matrix4 before = pose[0];
        dance.Blend(0, 0f, 0f, rig, [0, 1], pose);
        Assert.Equal(before, pose[0]);
    }

    [Fact]
    public void RigHidesTrianglesByVertexCutOrReplacedWeight()
    {
        Assert.Equal((2, 5, 9), TrophyRig.TriKey(9, 5, 2));
        var rig = new TrophyRig
        {
            Bones = [3, 0, 0, 0, 3, 0, 0, 0, 1, 0, 0, 0, 3, 1, 0, 0],
            Weights = [1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 0.25f, 0.75f, 0, 0],
            Attachments = [new TrophyRig.Attachment { Node = 3, HidesOwnMesh = true }],
            Hidden = [false, false, false, false, true],
        };
        Assert.True(rig.HidesTriangle(0, 1, 2));    // two fully replaced vertices
        Assert.False(rig.HidesTriangle(0, 2, 3));   // 1 + 0 + 0.25 stays under 1.5
        Assert.True(rig.HidesTriangle(2, 3, 4));    // a hidden vertex
        rig.CutTris.Add(TrophyRig.TriKey(3, 2, 1));
        Assert.True(rig.HidesTriangle(1, 3, 2));
        rig.Vertices = [new(1, 2, 3), new(4, 5, 6)];
        rig.BuildIndex();
        Assert.Equal(1, rig.IndexOf(new System.Numerics.Vector3(4, 5, 6)));
        Assert.Equal(-1, rig.IndexOf(new System.Numerics.Vector3(0, 0, 0)));
    }

    // --- campaign saves, the campaign's start, the weapon wheel ---

    [Fact]
    public void CampaignSaveRoundTripsThroughItsSlot()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var saves = new CampaignSaves(dir);
        var file = new CampaignSaveFile
        {
            Hunter = MphRead.Hunter.Kanden, Planet = Planet.Arcterra, PlaySeconds = 3600, Cleared = true,
            SavedAtUtc = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc),
            Story = new MphRead.StorySave { Health = 77, ScanCount = 35 },
        };
        saves.Save(2, file);
        CampaignSaveFile back = saves.Load(2)!;
        Assert.Equal((MphRead.Hunter.Kanden, Planet.Arcterra, 3600L, 77), (back.Hunter, back.Planet, back.PlaySeconds, back.Story!.Health));
        Assert.Equal(new CampaignSlotSummary(true, file.Story.GetCompletionPercentage(), 3600, file.SavedAtUtc), saves.Summarize(2));
        Assert.True(saves.HuntersUnlocked());
        Assert.Null(saves.Load(3));
        File.WriteAllText(Path.Combine(dir, "campaign1.json"), "{ broken");
        Assert.False(saves.Summarize(1).Readable);
    }

    [Fact]
    public void CampaignStartsInItsSavedRoomElseWhereItsPlanetLands()
    {
        using (CampaignHost host = CampaignHost.StartScene(new CampaignSaveFile { Hunter = MphRead.Hunter.Spire, Planet = Planet.Arcterra },
            collectDrawItems: false, 256, 384))
        {
            Assert.Equal(77, host.Scene.RoomId);
            Assert.Equal((MphRead.GameMode.Adventure, MphRead.Hunter.Spire), (MphRead.GameState.Mode, PlayerEntity.Main!.Hunter));
            for (int i = 0; i < 10; i++)
                host.Step(new CampaignInput());
            Assert.False(host.Ended);
        }
        var saved = new CampaignSaveFile { Story = new MphRead.StorySave { CheckpointRoomId = 50 } };
        using (CampaignHost host = CampaignHost.StartScene(saved, false, 256, 384))
            Assert.Equal(50, host.Scene.RoomId);
        saved.Story.CheckpointRoomId = 500;
        Assert.Throws<InvalidOperationException>(() => CampaignHost.StartScene(saved, false, 256, 384));
    }

    // ROOM28's entity file in the game files: one War Wasp spawner, as a length-prefixed record; the catalogue reads it
    private static void WaspRoom(string game)
    {
        var wasp = new MphRead.EnemySpawnEntityData { Header = new MphRead.EntityDataHeader((ushort)MphRead.EntityType.EnemySpawn, 7, Vector3.Zero, Vector3.UnitY, Vector3.UnitZ),
            EnemyType = MphRead.EnemyType.WarWasp, SpawnTotal = 1, SpawnLimit = 1, SpawnCount = 1 };
        byte[] record = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new[] { wasp }.AsSpan()).ToArray();
        Directory.CreateDirectory(Path.Combine(game, "entities"));
        File.WriteAllBytes(Path.Combine(game, "entities", "ROOM28.bin"), [.. BitConverter.GetBytes((ushort)record.Length), .. record]);
        MphRead.Paths.FileSystem = game;
    }

    [Fact]
    public void RetroEnemyWithNoConfigIsHurtByEveryBeamBombAndTouch()
    {
        EnemyCatalogue.Vulnerability v = EnemyCatalogue.VulnerabilityOf(new EnemyCatalogue.Entry { Retro = "MP2Nothing" });
        Assert.True(v.Beams.All(b => b) && v.Bomb && v.Contact);
    }

    [Fact]
    public void PlacedEnemyIsSavedWithItsRoomAndSpawnsThereWhenThePlayerComesNear()
    {
        string game = Directory.CreateTempSubdirectory().FullName, dir = Directory.CreateTempSubdirectory().FullName;
        WaspRoom(game);
        EnemyCatalogue.Reset();
        var save = new CampaignSaveFile { Story = new MphRead.StorySave { CheckpointRoomId = 30 } };
        try
        {
            EnemyCatalogue.Entry entry = EnemyCatalogue.Find("mph:WarWasp")!;
            Assert.Equal(("War Wasp", "ROOM28"), (entry.Label, entry.SourceRoom));
            EnemyPlacement.Install(dir);
            var far = new Vector3(0, 0, 20);
            using (CampaignHost host = CampaignHost.StartScene(save, false, 256, 384))
            {
                PlayerEntity.Main!.Position = far;
                EntityBase spawner = EnemyPlacement.Place(entry, far, 90)!;
                Assert.Contains("mph:WarWasp", File.ReadAllText(Path.Combine(dir, "ROOM30.json")));
                host.Step(new CampaignInput());
                EnemyPlacement.Tick(host.Scene);
                Assert.NotNull(EnemyPlacement.LiveEnemyOf(spawner));
            }
            using (CampaignHost host = CampaignHost.StartScene(save, false, 256, 384))
            {
                Assert.True(host.Scene.TryGetEntity(20000, out EntityBase? rebuilt));
                host.Step(new CampaignInput());
                Assert.Null(EnemyPlacement.LiveEnemyOf(rebuilt!));   // the player is still at the room's start
                PlayerEntity.Main!.Position = far;
                host.Step(new CampaignInput());
                Assert.NotNull(EnemyPlacement.LiveEnemyOf(rebuilt!));
            }
            File.WriteAllText(Path.Combine(dir, "ROOM30.json"), File.ReadAllText(Path.Combine(dir, "ROOM30.json")).Replace("mph:WarWasp", "mph:Nothing"));
            using (CampaignHost host = CampaignHost.StartScene(save, false, 256, 384))
                Assert.False(host.Scene.TryGetEntity(20000, out _));
            Assert.Equal("unknown enemy mph:Nothing", EnemyPlacement.LastError);
            File.WriteAllText(Path.Combine(dir, "ROOM30.json"), "{ not json");
            using (CampaignHost host = CampaignHost.StartScene(save, false, 256, 384))
                EnemyPlacement.Place(entry, far, 90);
            Assert.Equal("{ not json", File.ReadAllText(Path.Combine(dir, "ROOM30.json")));   // an unreadable room file is not written over
        }
        finally
        {
            EnemyPlacement.Install(null);
            EnemyCatalogue.Reset();
            MphRead.Paths.FileSystem = "";
        }
    }

    [Fact]
    public void WeaponRingPicksOwnedWeaponsByTheStickAndTheOmegaCannonAtItsCentre()
    {
        var player = PlayerEntity.Create([(MphRead.Hunter.Samus, 0, false)], 0)[0];
        var ring = new WeaponRingInput();
        Assert.Equal(new System.Numerics.Vector2(0, 1), ring.Step(true, new(0, 0.9f), player));     // up: the power beam
        var right = ring.Step(true, new(0.9f, 0.1f), player);                                       // right: missiles
        Assert.Equal(2, CampaignHost.WheelWeapon(CampaignHost.WheelSector(right)));
        Assert.Equal(right, ring.Step(true, new(0.6f, -0.6f), player));   // the battlehammer isn't held: the pick stays
        player.AvailableWeapons[(int)MphRead.BeamType.Battlehammer] = true;
        Assert.Equal(CampaignHost.WheelDirection(3), ring.Step(true, new(0.6f, -0.6f), player));
        ring.Step(true, default, player, tap: -1);                        // a tap in the middle clears the pick
        player.HostRingOmegaShown = true;
        ring.Step(false, default, player);
        Assert.Equal(MphRead.BeamType.OmegaCannon, ring.CentrePick);
        Assert.Equal(7, CampaignHost.WheelSector(new(-1, 1)));
    }

    // --- bodies ---

    private static void WriteBody(string dir, int keyStride, params (string Name, float[] ArmTurns)[] clips)
    {
        using var w = new BinaryWriter(File.Create(Path.Combine(dir, "body.bin")));
        w.Write(Encoding.ASCII.GetBytes(keyStride == 10 ? "MPHGUN2\0" : "MPHGUN1\0"));
        w.Write(2);
        foreach ((int parent, string name, float y) in new[] { (-1, "root", 0f), (0, "arm", 1f) })
        {
            w.Write(parent);
            foreach (float f in new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, -y, 0, 1 })   // the inverse bind
                w.Write(f);
            w.Write((byte)name.Length);
            w.Write(Encoding.Latin1.GetBytes(name));
        }
        w.Write(0);   // no draws
        w.Write(clips.Length);
        foreach ((string name, float[] turns) in clips)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Latin1.GetBytes(name));
            w.Write(turns.Length - 1f);   // a second a key
            w.Write(1f);
            w.Write(turns.Length);
            foreach (float turn in turns)
            {
                foreach ((Quaternion q, float y) in new[] { (Quaternion.Identity, 0f), (Quaternion.FromAxisAngle(Vector3.UnitZ, turn), 1f) })
                {
                    foreach (float f in new[] { q.X, q.Y, q.Z, q.W, 0, y, 0, 1, 1, 1 }.Take(keyStride))
                        w.Write(f);
                }
            }
        }
    }

    [Fact]
    public void ImportedBodyLoadsGetsItsClipsAndIsPosedByThePlayersState()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        WriteBody(dir, 10, ("b_stand_idle_c_malecivilian", [0, MathF.PI / 2]), ("b_run_c_femalecivilian", [1, 1]), ("bind", [0]));
        File.WriteAllText(Path.Combine(dir, "body.cfg"), "height 2\nfeet 0.1\ngame mp3\nspeed b_run_c_femalecivilian 3\n");
        NativeBody body = NativeBody.Load(dir);
        Assert.Equal((2, 0.85f, 3f), (body.Data.BoneCount, body.Scale, body.Speeds["b_run_c_femalecivilian"]));
        BodyClips map = BodyClips.For(body)!;
        Assert.Equal("b_stand_idle_c_malecivilian", map.Idle);
        var player = PlayerEntity.Create([(MphRead.Hunter.Samus, 0, false)], 0)[0];
        player.HostBipedModel1.AnimInfo.Index[0] = (int)PlayerAnimation.Idle;
        var animator = new NativeBodyAnimator(body, map);
        animator.Step(player, Vector3.Zero, 0.5f);
        Assert.True(animator.Pose(player));
        Assert.Equal("b_stand_idle_c_malecivilian", animator.Playing);
        Near(new Vector3(-MathF.Sqrt(0.5f), 1 + MathF.Sqrt(0.5f), 0), Vector3.TransformPosition(Vector3.UnitY, body.World[1]));   // half way up the turn
        player.HostBipedModel1.AnimInfo.Index[0] = (int)PlayerAnimation.StartRun;
        animator.Step(player, Vector3.Zero, 0.5f);
        Assert.Equal("b_run_c_femalecivilian", animator.Playing);
    }

    [Fact]
    public void BodyFileThatIsNotOneIsRefused()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        WriteBody(dir, 7, ("stand", [0, 1]));
        Assert.Throws<InvalidDataException>(() => NativeBody.Load(dir));   // no body.cfg: no height
        File.WriteAllText(Path.Combine(dir, "body.cfg"), "height 1.7\n");
        Assert.Equal(7, NativeBody.Load(dir).Data.KeyStride);
        string bin = NativeBody.BinPath(dir);
        byte[] whole = File.ReadAllBytes(bin);
        File.WriteAllBytes(bin, whole[..^8]);
        Assert.Throws<EndOfStreamException>(() => NativeBody.Load(dir));
        whole[6] = (byte)'9';
        File.WriteAllBytes(bin, whole);
        Assert.Throws<InvalidDataException>(() => NativeBody.Load(dir));
    }

    // --- the collapse ---

    // a skeleton of named nodes, each under the one before it, at its offset from its parent
    private static MphRead.Model Skeleton(string name, (string Node, Vector3 At)[] nodes, List<MphRead.NodeAnimationGroup> groups)
    {
        static MphRead.Vector3Fx Fx(Vector3 v) => new((int)(v.X * 4096), (int)(v.Y * 4096), (int)(v.Z * 4096));
        var raw = nodes.Select((n, i) => new MphRead.RawNode
        {
            Name = n.Node, ParentIndex = (short)(i - 1), ChildIndex = (short)(i + 1 < nodes.Length ? i + 1 : -1), NextIndex = -1,
            Enabled = 1, Scale = new MphRead.Vector3Fx(4096, 4096, 4096), Position = Fx(n.At),
        }).ToList();
        var results = new MphRead.AnimationResults();
        results.NodeAnimationGroups.AddRange(groups);
        return new MphRead.Model(name, false, new MphRead.Header { Scale = 4096 }, raw, [], [], [], [], results, [], [], [], [], [], [], []);
    }

    // a node group: per node its translation on each frame, no turn, no scale
    private static MphRead.NodeAnimationGroup Moves(int frames, params (string Node, Vector3[] At)[] nodes)
    {
        var scales = new List<float> { 1 };
        var rotations = new List<float> { 0 };
        var translations = new List<float>();
        var anims = new Dictionary<string, MphRead.NodeAnimation>();
        foreach ((string node, Vector3[] at) in nodes)
        {
            var a = new MphRead.NodeAnimation { ScaleLutLengthX = 1, ScaleLutLengthY = 1, ScaleLutLengthZ = 1,
                RotateLutLengthX = 1, RotateLutLengthY = 1, RotateLutLengthZ = 1,
                TranslateBlendX = 1, TranslateBlendY = 1, TranslateBlendZ = 1,
                TranslateLutLengthX = (ushort)at.Length, TranslateLutLengthY = (ushort)at.Length, TranslateLutLengthZ = (ushort)at.Length };
            a.TranslateLutIndexX = (ushort)translations.Count; translations.AddRange(at.Select(v => v.X));
            a.TranslateLutIndexY = (ushort)translations.Count; translations.AddRange(at.Select(v => v.Y));
            a.TranslateLutIndexZ = (ushort)translations.Count; translations.AddRange(at.Select(v => v.Z));
            anims[node] = a;
        }
        return new MphRead.NodeAnimationGroup(new MphRead.RawNodeAnimationGroup { FrameCount = frames }, scales, rotations, translations, anims);
    }

    [Fact]
    public void CollapseIsBakedOntoAHunterFromTheFirstHuntBodyAndStaysAboveTheFloor()
    {
        (string, Vector3)[] hunterNodes = [("Skeleton_Root", Vector3.Zero), ("Pelvis", new(0, 1, 0)), ("L_hip", new(0.1f, 0, 0)), ("L_knee", new(0, -0.5f, 0))];
        var idle = Moves(1, hunterNodes.Select(n => (n.Item1, new[] { n.Item2 })).ToArray());
        var hunter = Skeleton("hunter", hunterNodes, Enumerable.Range(0, 26).Select(i => i == 8 ? idle : Moves(1)).ToList());
        (string, Vector3)[] fhNodes = [("Root", Vector3.Zero), ("Pelvis", new(0, 1, 0)), ("Geo_L_Thigh", new(0.1f, 0, 0)), ("Geo_L_Calf", new(0, -0.5f, 0))];
        var fhIdle = Moves(1, fhNodes.Select(n => (n.Item1, new[] { n.Item2 })).ToArray());
        var collapse = Moves(3, ("Pelvis", [new(0, 1, 0), new(0, 0.7f, 0), new(0, -0.5f, 0)]));   // the body drops, then through the floor
        var fh = Skeleton("fh", fhNodes, Enumerable.Range(0, 27).Select(i => i == 8 ? fhIdle : i == 26 ? collapse : Moves(1)).ToList());

        Assert.True(DeathCollapse.Add(hunter, fh));
        Assert.True(DeathCollapse.Add(hunter, fh));   // baked once
        Assert.Equal((27, 27, 27, 27), (hunter.AnimationGroups.Node.Count, hunter.AnimationGroups.Material.Count,
            hunter.AnimationGroups.Texcoord.Count, hunter.AnimationGroups.Texture.Count));
        Assert.Equal(3, hunter.AnimationGroups.Node[26].FrameCount);
        var skeleton = new DsSkeleton(hunter);
        var pose = new SkeletonPose(skeleton.Count);
        var world = new Matrix4[skeleton.Count];
        float[] pelvis = new float[3], knee = new float[3];
        for (int f = 0; f < 3; f++)
        {
            DsSkeleton.Sample(hunter, 26, f, pose);
            skeleton.Fk(pose, world);
            (pelvis[f], knee[f]) = (world[1].Row3.Y, world[3].Row3.Y);
        }
        Assert.Equal([1f, 0.7f, 0.5f], pelvis.Select(y => MathF.Round(y, 3)));   // lifted so the knee stays on the floor
        Assert.Equal([0.5f, 0.2f, 0f], knee.Select(y => MathF.Round(y, 3)));
        Assert.False(DeathCollapse.Add(Skeleton("short", hunterNodes, [Moves(1)]), fh));
    }

    [Fact]
    public void GoreaSkipHitsTheOpenPartsOnceTheFightHasHeldForASecond()
    {
        var scene = new MphRead.Scene();
        var arm = new Enemy26Entity(scene) { Flags = EnemyFlags.VulnInstant };
        var deadArm = new Enemy26Entity(scene) { Flags = EnemyFlags.VulnInstant, ArmFlags = MphRead.Entities.Enemies.GoreaArmFlags.Dead };
        var frozenArm = new Enemy26Entity(scene) { Flags = EnemyFlags.VulnInstant | EnemyFlags.Frozen };
        var sphere = new Enemy29Entity(scene) { Flags = EnemyFlags.VulnInstant };
        foreach (EnemyInstanceEntity part in new EnemyInstanceEntity[] { new Enemy28Entity(scene) { PhasesLeft = 3 }, arm, deadArm, frozenArm, sphere })
        {
            part.SetHealth(5000);
            scene.AddEntity(part);
        }
        var skip = new GoreaSkip();
        for (int i = 0; i < 59; i++)
            skip.Step(scene);
        Assert.Equal((0, false), (arm.Damage, skip.Fighting));
        skip.Step(scene);
        Assert.Equal((20, 20, 0, 0, true), (arm.Damage, sphere.Damage, deadArm.Damage, frozenArm.Damage, skip.Fighting));
        for (int i = 0; i < 99; i++)
            skip.Step(scene);
        Assert.Equal((2000, 1000), (arm.Damage, sphere.Damage));   // the first seal holds at its phase's share
    }

    [Fact]
    public void TrophyRigIsFittedOnceCachedAndFittedAgainWhenItsCacheIsBad()
    {
        var skeleton = Skeleton("hunter", [("Skeleton_Root", Vector3.Zero), ("Pelvis", new(0, 1, 0)), ("Head_1", new(0, 1, 0))], [Moves(1)]);
        List<Vector3> read = [new(0, 10, 0), new(0, 15, 0), new(3, 25, 0), new(0, 30, 0), new(0, 10, 0)];
        string dae = Path.Combine(Directory.CreateTempSubdirectory().FullName, "trophy.dae");
        TrophyRigIO.Variant rigid = TrophyRigIO.Variants.First(v => v.Key == "rigid");
        TrophyRig rig = TrophyRigIO.LoadOrFitVariant(dae, skeleton, read, rigid, false)!;
        Assert.Equal(4, rig.Vertices.Length);                          // the cloud's own points, once each
        Assert.Equal([0, 0, 1], new[] { 0, 1, 2 }.Select(v => rig.Bones[v * 4]));   // the feet and shins on the root, the chest on the pelvis
        Assert.Equal(1f, rig.Weights[2 * 4]);
        Near(new Vector3(-0.15f, 2, 0), Vector3.TransformPosition(new Vector3(0, 30, 0), rig.TrophyToRig));   // the trophy's height is the idle's, on its floor's middle
        TrophyRig cached = TrophyRigIO.Load(TrophyRigIO.PathFor(dae, rigid));
        Assert.Equal(rig.Bones, cached.Bones);
        Assert.Equal(rig.Weights, cached.Weights);
        Assert.Equal(rig.TrophyToRig, cached.TrophyToRig);
        Assert.Equal(2, cached.IndexOf(new System.Numerics.Vector3(3, 25, 0)));
        TrophyRig retro = TrophyRigIO.LoadOrFitVariant(dae, skeleton, read, TrophyRigIO.Variants.First(v => v.Key == "retro"), false)!;
        Assert.Equal(1f, retro.Weights[8] + retro.Weights[9], 4);        // two bones share each vertex
        File.WriteAllText(TrophyRigIO.PathFor(dae, rigid), "not a rig");
        var log = new List<string>();
        Assert.NotNull(TrophyRigIO.LoadOrFitVariant(dae, skeleton, read, rigid, false, log.Add));
        Assert.Contains("fitting it again", log[0]);
        Assert.Null(TrophyRigIO.LoadOrFitVariant(dae, skeleton, [], rigid, true));
    }

    // --- the campaign from the start ---

    private static (int Code, string Printed) Campaign(string dir, string lines, RecompSettings settings)
    {
        var printed = new StringWriter();
        int code = Program.RunCampaign(dir, settings, new Stubs.HeadlessWindow(new StringReader(lines), printed), printed);
        return (code, printed.ToString());
    }

    [Fact]
    public void CampaignFromTheStartPicksAFileMovesThePlayerSplitsAndSavesBack()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, saves = Path.Combine(dir, "saves");
        new CampaignSaves(saves).Save(2, new CampaignSaveFile
        {
            Hunter = MphRead.Hunter.Sylux, Planet = Planet.Arcterra, PlaySeconds = 100, Started = true,
            Story = new MphRead.StorySave { Health = 77, BossFlags = (MphRead.BossFlags)(1 << 16) },
        });
        DateTime before = DateTime.UtcNow;

        (int code, string printed) = Campaign(dir, "2\nRight\nUp\n", new RecompSettings { SpeedrunTimer = true, SpeedrunSplits = true });

        Assert.Equal(0, code);
        Assert.StartsWith("campaign: pick a file (1, 2, 3)\nfile 1: no save\nfile 2: 0% 0:01, saved ", printed);
        Assert.Contains("file 3: no save", printed);
        Assert.Contains("campaign: file 2, room 77", printed);   // where arcterra lands
        var me = PlayerEntity.Main!;
        Assert.Equal((0f, 1f, true), (me.HostMoveRight, me.HostMoveForward, me.HostMoveAnalog));   // the last key: up
        SpeedrunFile timer = SpeedrunFile.Load(SpeedrunFile.PathFor(saves, 2));
        Assert.Equal(["LAND ARCTERRA", SpeedrunSplits.GoreaSplit], timer.Current!.Splits.Select(s => s.Name));
        Assert.Equal(2 / 60.0, timer.Current.Igt, 5);
        CampaignSaveFile back = new CampaignSaves(saves).Load(2)!;
        Assert.Equal((MphRead.Hunter.Sylux, 77, 100L, true), (back.Hunter, back.Story!.Health, back.PlaySeconds, back.SavedAtUtc >= before));
    }

    [Fact]
    public void CampaignFileThatCantBeReadIsRefusedAndAnotherPicked()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, saves = Path.Combine(dir, "saves");
        Directory.CreateDirectory(saves);
        File.WriteAllText(Path.Combine(saves, "campaign1.json"), "{ broken");

        (int code, string printed) = Campaign(dir, "1\n3\nUp\n", new RecompSettings());

        Assert.Equal(0, code);
        Assert.Contains("file 1 can't be read", printed);
        Assert.Contains("campaign: file 3, room 27", printed);   // a new file lands on alinos
        Assert.Equal("{ broken", File.ReadAllText(Path.Combine(saves, "campaign1.json")));
        Assert.True(new CampaignSaves(saves).Load(3)!.Started);
        Assert.False(File.Exists(SpeedrunFile.PathFor(saves, 3)));   // no timer asked for
    }

    [Fact]
    public void DsSavePathTypedOnTheWindowImportsTheLicenceFromTheCard()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, sav = Path.Combine(dir, "my saves", "mph.sav");
        Directory.CreateDirectory(Path.GetDirectoryName(sav)!);
        var d = Cart();
        Section(d, 5, 0, 0, License("SAMUS", 100));
        File.WriteAllBytes(sav, d);
        var menus = new Frontend.RecompMenus(Frontend.MenuFile.Read(FrontendTests.DoorMenuData()), dir, new RecompSettings());
        var printed = new StringWriter();
        var window = new Stubs.HeadlessWindow(new StringReader(Path.Combine(dir, "none.sav") + "\n" + sav + "\n"), printed);
        var pick = Frontend.ImportHost.Pick;
        Frontend.ImportHost.Pick = Program.Picker(window);
        // the licence card's import button (call 952)
        void PickOnTheCard() => typeof(Frontend.MultiplayerMenu).GetMethod("PickLicenseSave", System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance)!.Invoke(menus.Multiplayer, [menus.Menu]);
        try
        {
            PickOnTheCard();
            menus.Frame();
            Assert.Contains("popup: that file can't be opened.", menus.Screen);
            menus.Input("A");
            PickOnTheCard();
            menus.Frame();
            menus.Input("A");   // only one licence can be imported: yes
            Assert.Equal("SAMUS", Frontend.HunterLicense.Load(dir).Name);
            Assert.StartsWith("pick ds save (.sav, .dsv, .bin): type its path", printed.ToString());
        }
        finally
        {
            Frontend.ImportHost.Pick = pick;
        }
    }

    [Fact]
    public void EmptyFileWithDsImportOnStartsFromThePickedDsSaveAndAJunkFileLeavesItEmpty()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, sav = Path.Combine(dir, "mph.sav"), junk = Path.Combine(dir, "junk.sav");
        var d = Cart();
        Story(d, 1, 0, 0, StartedStory());
        File.WriteAllBytes(sav, d);
        File.WriteAllBytes(junk, new byte[100]);
        var printed = new StringWriter();
        var window = new Stubs.HeadlessWindow(new StringReader($"2\n{junk}\n2\n{sav}\nUp\n"), printed);
        var pick = Frontend.ImportHost.Pick;
        Frontend.ImportHost.Pick = Program.Picker(window);
        try
        {
            Assert.Equal(0, Program.RunCampaign(dir, new RecompSettings { ImportSavesOnNewFile = true }, window, printed));
        }
        finally
        {
            Frontend.ImportHost.Pick = pick;
        }
        Assert.Contains("junk.sav: this isn't a metroid prime hunters ds save.\nfile 2 starts from mph.sav", printed.ToString());
        Assert.Contains("campaign: file 2, room 77", printed.ToString());   // where arcterra lands
        CampaignSaveFile back = new CampaignSaves(Path.Combine(dir, "saves")).Load(2)!;
        Assert.Equal((true, true, 99, 0xABCDu), (back.Started, back.Cleared, back.Story!.Health, back.MapConnectors![7]));
    }

    [Fact]
    public void FileExportedFromTheFileSelectIsWrittenOnTopOfTheDsSave()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, sav = Path.Combine(dir, "mph.sav");
        var d = Cart();
        Section(d, 5, 0, 0, License("SAMUS", 100));
        File.WriteAllBytes(sav, d);
        new CampaignSaves(Path.Combine(dir, "saves")).Save(1, new CampaignSaveFile
        {
            Planet = Planet.Arcterra, PlaySeconds = 4000, Started = true, MapConnectors = [0, 0, 0, 0, 0, 0, 0, 9], Story = new MphRead.StorySave { Health = 55 },
        });

        (int code, string printed) = Campaign(dir, $"export 1\n{sav}\n", new RecompSettings());

        Assert.Equal(0, code);
        Assert.Contains($"export file 1: type the DS save's path\nfile 1 exported to {sav}", printed);
        CartSave cart = CartSave.TryParse(File.ReadAllBytes(sav), out string? error)!;
        Assert.Null(error);
        CampaignSaveFile back = cart.ToCampaign(0);
        Assert.Equal((Planet.Arcterra, 4000L, 55, 9u), (back.Planet, back.PlaySeconds, back.Story!.Health, back.MapConnectors![7]));
        Assert.Equal("SAMUS", cart.Unlocks.License!.Name);   // the save it was written on keeps its licence
    }

    [Fact]
    public void StorysEndFinishesTheSpeedrunSoTheNextRunsCreditsHaveADelta()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, saves = Path.Combine(dir, "saves");
        var settings = new RecompSettings { SpeedrunTimer = true, SpeedrunSplits = true };
        MphRead.GameState.HostModeTick = _ => MphRead.GameState.ForceEndGame = true;   // the story ends in its first frame
        try
        {
            Assert.Contains("split CREDITS 0:00.0 best segment", Campaign(dir, "1\nUp\n", settings).Printed);
            Assert.Contains("split CREDITS 0:00.0 +0:00.0", Campaign(dir, "1\nUp\n", settings).Printed);
        }
        finally
        {
            MphRead.GameState.HostModeTick = null;
            Frontend.GameEnding.Pending = null;
        }
        SpeedrunFile timer = SpeedrunFile.Load(SpeedrunFile.PathFor(saves, 1));
        Assert.Equal(["LAND ALINOS", SpeedrunSplits.CreditsSplit], timer.Best!.Splits.Select(s => s.Name));
        Assert.True(timer.Current!.Finished);
    }

    [Fact]
    public void DeathLookIsSetFromTheDataFoldersSettingsAtTheStart()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, Program.SettingsFile), """{ "DeathAnimation": "ragdoll" }""");
        Program.Apply(RecompSettings.Load(Path.Combine(dir, Program.SettingsFile)), dir);
        Assert.True(DeathCollapse.Ragdoll);
        Program.Apply(new RecompSettings(), Directory.CreateTempSubdirectory().FullName);
        Assert.False(DeathCollapse.Ragdoll);
    }

    [Fact]
    public void ProfilePackWrittenFromTheStartIsBroughtIntoAnotherDataFolderAskingWhereBothChanged()
    {
        string here = Directory.CreateTempSubdirectory().FullName, there = Directory.CreateTempSubdirectory().FullName;
        new CampaignSaves(Path.Combine(here, "saves")).Save(1, new CampaignSaveFile { PlaySeconds = 5430, Story = new MphRead.StorySave { Health = 77 } });
        new CampaignSaves(Path.Combine(there, "saves")).Save(1, new CampaignSaveFile { PlaySeconds = 60, Story = new MphRead.StorySave() });
        new Frontend.HunterLicense { Name = "SAMUS" }.Save(here);
        File.WriteAllText(Path.Combine(here, Program.SettingsFile), """{ "AimCurve": "smooth", "RenderScale": 50 }""");
        var printed = new StringWriter();

        Assert.Equal(0, Program.RunProfile(here, "", new Stubs.HeadlessWindow(new StringReader(""), printed), printed));
        string pack = Assert.Single(Directory.GetFiles(here, "*" + ProfilePack.Extension));
        Assert.Equal(0, Program.RunProfile(there, pack, new Stubs.HeadlessWindow(new StringReader("A\n"), printed), printed));

        Assert.Contains($"profile written to {pack}: SAMUS, 1 campaign files", printed.ToString());
        Assert.Contains("campaign1.json changed here (0%, 0:01 played, saved) and in the pack (0%, 1:30 played, saved): take the pack's? (A yes, B no)", printed.ToString());
        Assert.Contains("profile: campaign1.json taken from the pack", printed.ToString());
        Assert.Equal(77, new CampaignSaves(Path.Combine(there, "saves")).Load(1)!.Story!.Health);
        Assert.Equal("SAMUS", Frontend.HunterLicense.Load(there).Name);
        RecompSettings taken = RecompSettings.Load(Path.Combine(there, Program.SettingsFile));
        Assert.Equal((StickShape.Smooth, 100), (taken.AimCurve, taken.RenderScale));
        var refused = new StringWriter();
        Assert.Equal(1, Program.RunProfile(there, Path.Combine(there, Program.SettingsFile), new Stubs.HeadlessWindow(new StringReader(""), refused), refused));
    }

    [Fact]
    public void PacksWrittenTwiceFromOneDataFolderCountItsMatchesOnceInAnother()
    {
        string here = Directory.CreateTempSubdirectory().FullName, there = Directory.CreateTempSubdirectory().FullName;
        new Frontend.HunterLicense { Name = "SAMUS", LocalMatches = 5 }.Save(here);
        string Write()
        {
            Assert.Equal(0, Program.RunProfile(here, "", new Stubs.HeadlessWindow(new StringReader(""), TextWriter.Null), TextWriter.Null));
            string pack = Assert.Single(Directory.GetFiles(here, "*" + ProfilePack.Extension)), kept = pack + Guid.NewGuid();
            File.Move(pack, kept);
            return kept;
        }

        foreach (string pack in new[] { Write(), Write() })
            Assert.Equal(0, Program.RunProfile(there, pack, new Stubs.HeadlessWindow(new StringReader(""), TextWriter.Null), TextWriter.Null));

        Assert.Equal(5, Frontend.HunterLicense.Load(there).Matches);
    }

    [Fact]
    public void MouseTurnsAtTheDefaultSpeedWhenTheSettingsNameNone()
    {
        string printed = Campaign(Directory.CreateTempSubdirectory().FullName, "1\nmouse 100 -50\n", new RecompSettings()).Printed;

        Assert.Contains(FormattableString.Invariant($"aim {100 * MouseScale.DegreesPerCount * MouseScale.Default:0.##} "), printed);
    }

    [Fact]
    public void PadLinesTurnTheAimByTheRightStickAndHoldSeveralInputsTogether()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var settings = new RecompSettings { SlowMovePercent = 25 };

        Assert.Contains("room 27, aim ", Campaign(dir, "1\nRightX 0.8\n", settings).Printed);
        Campaign(dir, "1\nLeftStick+Up\n", settings);
        Assert.Equal(0.25f, PlayerEntity.Main!.HostMovePush);
    }

    [Fact]
    public void MouseAndGyroLinesTurnTheAimAndTheButtonsReachThePlayer()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var settings = new RecompSettings { MouseSens = 1, Gyro = "on", GyroSensitivity = 200, GyroInvertYaw = true, SlowMoveToggle = true, SlowMovePercent = 25 };

        string printed = Campaign(dir, "1\nmouse 100 -50\ngyro 10 2 0 5\ngyro 0 0 0 21\nLeftStick\nUp\nR\n", settings).Printed;

        Assert.Contains("campaign: file 1, room 27, aim 2.2 -1.1\ncampaign: file 1, room 27, aim -17.8 2.9\n", printed);
        PlayerEntity me = PlayerEntity.Main!;
        Assert.Equal(100 * MouseScale.DegreesPerCount - 10 * 2, me.Yaw, 4);
        Assert.Equal(-50 * MouseScale.DegreesPerCount + 2 * 2, me.Pitch, 4);
        Assert.Equal(CampaignButtons.Shoot, me.HostButtons);
        Campaign(dir, "1\nLeftStick\nUp\n", settings);
        Assert.Equal(0.25f, me.HostMovePush);   // the slow move key toggled on: a quarter push
    }

    [Fact]
    public void EnemyPlacedAdjustedAndSavedInDeveloperModeIsThereInTheNextSession()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        WaspRoom(dir);
        EnemyCatalogue.Reset();
        EnemyPlacement.Install(Path.Combine(dir, "enemy_placements"));
        var settings = new RecompSettings { DeveloperMode = true };
        try
        {
            string first = Campaign(dir, "1\nenemy place mph:WarWasp\nenemy adjust HEALTH +\nenemy save\n", settings).Printed;
            string next = Campaign(dir, "1\nenemy pick\nenemy delete\n", settings).Printed;

            Assert.Contains("campaign: file 1, enemy War Wasp: HEALTH x1.00, DAMAGE x1.00, COUNT 1", first);
            Assert.Contains("campaign: file 1, enemy War Wasp: HEALTH x1.25", first);
            Assert.Contains("campaign: file 1, enemy saved UNIT1_LAND", first);
            Assert.Contains("campaign: file 1, enemy War Wasp: HEALTH x1.25", next);
            Assert.Contains("campaign: file 1, enemy War Wasp deleted", next);
            Assert.DoesNotContain("mph:WarWasp", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(dir, "enemy_placements")))));
        }
        finally
        {
            EnemyPlacement.Install(null);
            EnemyCatalogue.Reset();
            MphRead.Paths.FileSystem = "";
        }
    }

    [Fact]
    public void TouchPushScalesTheMoveStrength()
    {
        Assert.Equal((0.5f, 1f, 1f), (CampaignInput.PushScale(8), CampaignInput.PushScale(0), CampaignInput.PushScale(16)));
    }
}
