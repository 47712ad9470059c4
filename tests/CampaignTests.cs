using System.Buffers.Binary;
using System.Text;
using MphRecomp.Campaign;
using Xunit;

namespace MphRecomp.Tests;

public class CampaignTests
{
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
}
