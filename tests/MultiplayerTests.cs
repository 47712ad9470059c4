using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MphRead;
using MphRead.Entities;
using MphRecomp.Campaign;
using MphRecomp.Frontend;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;
using OpenTK.Mathematics;
using Stubs;
using Xunit;

namespace MphRecomp.Tests;

/// <summary>
/// xUnit builds a fresh instance for each test, and no test keeps instance state, so the only
/// things tests share are the static Spec, the helpers and the statics they set.
/// </summary>
public class MultiplayerTests
{
    // --- guest transport record ---

    [Fact]
    public void GuestStatsReportGapsLossAndStalenessEvery30Seconds()
    {
        // The stats object is constructed empty and only starts counting once Reset gives it a
        // start time.
        var stats = new GuestNetStats();
        // Reset starts the clock at 1000 ms and takes 5 as the baseline, so the missing-base
        // counts reported later are the value passed to Tick or Finish minus 5.
        stats.Reset(1000, missingBase: 5);
        // The first snapshot only opens the record. The asserted avg 100 ms and max 170 ms match
        // the gaps 30 and 170 between the fresh snapshots, so the stale one at 1210 adds no gap
        // even though it is counted in snaps and in stale.
        stats.OnSnapshot(1000, 1, true, 1024);
        stats.OnSnapshot(1030, 2, true, 1024);
        stats.OnSnapshot(1200, 5, true, 1024);   // 170 ms late, three ticks lost
        stats.OnSnapshot(1210, 4, false, 1024);  // stale
        // At 20_000 only 19 s have passed since Reset at 1000, so the 30 s window is not yet
        // complete and Tick returns null.
        Assert.Null(stats.Tick(20_000, 6, 40));
        // 31_000 is exactly 30 s after Reset. Four snaps of 1024 bytes print as 4.0 KB. Ticks 1, 2
        // and 5 give steps of 1 and 3, so avg 2.0 and max 3. Missing base is 8 − 5 = 3.
        string window = stats.Tick(31_000, 8, 40);
        Assert.StartsWith("net: 30s window (30s): snaps 4 ", window);
        Assert.Contains("4.0 KB", window);
        Assert.Contains("avg gap 100 ms, max 170 ms; gaps >50 ms 1, >100 ms 1, >250 ms 0", window);
        Assert.Contains("tick step avg 2.0 max 3", window);
        Assert.Contains("stale 1, missing base 3; rtt 40 ms", window);
        // A snapshot that arrives after the window report falls into the next window and into the
        // match total.
        stats.OnSnapshot(31_100, 6, true, 10);
        // The total covers the whole match: 32_000 − 1000 is 31 s, with 5 snaps and missing base 9
        // − 5 = 4. An rtt of −1 prints as n/a.
        string total = stats.Finish(32_000, 9, -1);
        Assert.StartsWith("net: match total (31s): snaps 5 ", total);
        Assert.Contains("missing base 4; rtt n/a", total);
        stats.OnSnapshot(33_000, 7, true, 10);   // finished: ignored
        // Once Finish has run, later snapshots are dropped and a second Finish yields nothing.
        Assert.Null(stats.Finish(34_000, 9, -1));
        var empty = new GuestNetStats();
        empty.Reset(0, 0);
        // A record that saw no snapshot at all produces no total line.
        Assert.Null(empty.Finish(5000, 0, 10));
    }

    [Fact]
    public void NetItemIsSeventeenLittleEndianBytes()
    {
        // The Id is written little-endian, so 0x1234 puts 0x34 first. Position starts at offset 5
        // and holds three 4-byte floats, giving 5 + 12 = 17 bytes. The flag ORed into Type and the
        // negative Spawner must both survive the round trip.
        var item = new NetItem { Id = 0x1234, Type = 5 | NetItem.FhFlag, Spawner = -2, Position = new Vector3(1.5f, -2, 3) };
        var d = new byte[NetItem.Size];
        item.Write(d);
        Assert.Equal(0x34, d[0]);
        Assert.Equal(1.5f, BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(5)));
        NetItem back = NetItem.Read(d);
        Assert.Equal((item.Id, item.Type, item.Spawner, item.Position), (back.Id, back.Type, back.Spawner, back.Position));
        // Read needs a full Size bytes; a buffer one byte short throws some ArgumentException
        // subtype.
        Assert.ThrowsAny<ArgumentException>(() => NetItem.Read(new byte[NetItem.Size - 1]));
    }

    // --- TURN message codec ---

    [Fact]
    public void TurnChecksumIsTheStandardCrc32()
    {
        // 0xCBF43926 is the well-known CRC-32 check value for the nine ASCII digits, so a match
        // shows the polynomial, reflection and final XOR are all standard.
        Assert.Equal(0xCBF43926u, TurnClient.Crc32("123456789"u8));
    }

    [Fact]
    public void TurnRequestCarriesAttributesIntegrityAndFingerprint()
    {
        // A STUN transaction id is 12 bytes; the values 1 to 12 make any misplaced byte visible.
        byte[] txid = [.. Enumerable.Range(1, 12).Select(i => (byte)i)];
        // The key is the MD5 of "user:realm:pass", the STUN long-term credential rule, and it is
        // also the HMAC key checked below.
        byte[] key = MD5.HashData(Encoding.UTF8.GetBytes("user:realm:pass"));
        // Passing the credential tuple makes Build add username, realm, nonce and a
        // MESSAGE-INTEGRITY attribute. The single attribute passed in must come back unchanged.
        byte[] msg = TurnClient.Build(TurnClient.MethodAllocate, txid, [(TurnClient.AttrRequestedTransport, [17, 0, 0, 0])], ("user", "realm", "n0nce", key));
        // The magic cookie sits big-endian at offset 4, right after the type and length words.
        Assert.Equal(TurnClient.Cookie, BinaryPrimitives.ReadUInt32BigEndian(msg.AsSpan(4)));
        // The header's length field counts only the bytes after the 20-byte header.
        Assert.Equal(msg.Length - 20, BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(2)));
        var attrs = TurnClient.ParseAttributes(msg);
        Assert.Equal("user", Encoding.UTF8.GetString(attrs[TurnClient.AttrUsername]));
        Assert.Equal("n0nce", Encoding.UTF8.GetString(attrs[TurnClient.AttrNonce]));
        Assert.Equal([17, 0, 0, 0], attrs[TurnClient.AttrRequestedTransport]);
        // the fingerprint covers everything before it, with the final length
        int fp = msg.Length - 8;
        // The CRC is taken over everything before the fingerprint, with the header length already
        // final, and XORed with FingerprintXor.
        Assert.Equal(TurnClient.Crc32(msg.AsSpan(0, fp)) ^ TurnClient.FingerprintXor, BinaryPrimitives.ReadUInt32BigEndian(msg.AsSpan(fp + 4)));
        // the integrity covers everything before it, with the length counted up to its own end
        int mi = fp - 24;
        byte[] signed = msg[..mi];
        // The HMAC input carries a patched length of mi + 24 − 20, as if the message ended right
        // after the integrity attribute.
        BinaryPrimitives.WriteUInt16BigEndian(signed.AsSpan(2), (ushort)(mi + 24 - 20));
        Assert.Equal(HMACSHA1.HashData(key, signed), attrs[TurnClient.AttrIntegrity]);
        // without credentials: header, two 4-byte attributes and the fingerprint
        Assert.Equal(44, TurnClient.Build(TurnClient.MethodAllocate, txid, [(TurnClient.AttrLifetime, new byte[4]), (TurnClient.AttrRequestedTransport, new byte[4])], null).Length);
    }

    [Fact]
    public void TurnAttributesStopAtATruncatedOneAndKeepTheFirstOfARepeat()
    {
        // The buffer is the 20-byte header plus three 8-byte attribute slots, 44 bytes in all.
        byte[] msg = new byte[20 + 8 + 8 + 8];
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2), 24 + 100);   // claims more than the datagram holds
        // Attr writes an attribute's type and claimed length, then fills only as much of the value
        // as still fits in the buffer.
        void Attr(int at, ushort type, int len, byte fill)
        {
            BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(at), type);
            BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(at + 2), (ushort)len);
            msg.AsSpan(at + 4, Math.Min(len, msg.Length - at - 4)).Fill(fill);
        }
        // Two type-1 attributes with different fill bytes test which copy of a repeat is kept.
        Attr(20, 1, 4, 0xAA);
        Attr(28, 1, 4, 0xBB);
        // The type-2 attribute claims 40 value bytes, but only 4 remain after its header.
        Attr(36, 2, 40, 0xCC);
        var attrs = TurnClient.ParseAttributes(msg);
        // The first type-1 value wins; the 0xBB copy is ignored.
        Assert.Equal([0xAA, 0xAA, 0xAA, 0xAA], attrs[1]);
        // Parsing stops at the truncated attribute rather than returning a partial value for it.
        Assert.False(attrs.ContainsKey(2));
    }

    [Fact]
    public void XorAddressesFollowTheStunRule()
    {
        // An XOR address is a family byte pair, the port XORed with the top 16 bits of the magic
        // cookie, and the IPv4 address XORed with the whole cookie.
        byte[] x = TurnClient.XorAddress(new IPEndPoint(IPAddress.Parse("192.0.2.1"), 32853));
        Assert.Equal(Convert.FromHexString("0001A147E112A643"), x);
        // Port 3478 is 0x0D96; XOR with 0x2112, the top half of the cookie, gives 0x2C84 at offset
        // 2.
        Assert.Equal(0x2C84, BinaryPrimitives.ReadUInt16BigEndian(TurnClient.XorAddress(new IPEndPoint(IPAddress.Loopback, 3478)).AsSpan(2)));
        // Decoding applies the same XOR in reverse, so the original endpoint comes back.
        Assert.Equal(new IPEndPoint(IPAddress.Parse("192.0.2.1"), 32853), TurnClient.ReadXorAddress(x));
        // Setting the family byte to 2 marks the address as IPv6, which ReadXorAddress does not
        // accept.
        x[1] = 0x02;   // IPv6 family
        Assert.Null(TurnClient.ReadXorAddress(x));
        // Four bytes hold no address at all, so this reads as null too.
        Assert.Null(TurnClient.ReadXorAddress(new byte[4]));
    }

    [Fact]
    public void TurnUrlsAreReadForUdpOnly()
    {
        // ParseUrl returns host and port, and accepts an explicit transport=udp query.
        Assert.Equal(("relay.example", 3479), TurnClient.ParseUrl("turn:relay.example:3479?transport=udp"));
        // A bracketed IPv6 host loses its brackets, and a missing port becomes 3478.
        Assert.Equal(("::1", 3478), TurnClient.ParseUrl("turn:[::1]"));
        // The scheme is matched without regard to case.
        Assert.Equal(("::1", 5349), TurnClient.ParseUrl("TURN:[::1]:5349"));
        // The TLS scheme, a tcp transport and a non-numeric port are all refused with null.
        Assert.Null(TurnClient.ParseUrl("turns:relay.example"));
        Assert.Null(TurnClient.ParseUrl("turn:relay.example?transport=tcp"));
        Assert.Null(TurnClient.ParseUrl("turn:relay.example:port"));
        // the standard port is preferred
        Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.2"), 3478),
            TurnClient.Resolve(["stun:10.0.0.9", "turn:10.0.0.1:5000", "turn:10.0.0.2"]));
        // Resolve ignores stun: entries and prefers a turn: server on 3478 over one on another
        // port, even when that one comes earlier. With no turn: entry it returns null.
        Assert.Null(TurnClient.Resolve(["stun:10.0.0.9"]));
    }

    // --- suit recolouring ---

    private static readonly SuitPieces.Spec Spec = new([("arm_", "arm_glow"), ("arm", "other")], ["helmet"], ["chest"], ["visor"]);

    [Fact]
    public void SuitPiecesAreFoundByFileNamePrefix()
    {
        // Only the file name is matched, as a case-insensitive prefix, and the first matching pair
        // wins. "Arm_left" hits "arm_" first, while "armour" has no underscore and falls through
        // to "arm".
        Assert.Equal("arm_glow", SuitPieces.GlowOf(Spec, @"C:\suits\Arm_left.png"));
        Assert.Equal("other", SuitPieces.GlowOf(Spec, "suits/armour.png"));
        // helmet is covered by the spec but has no glow pair, so GlowOf gives null.
        Assert.Null(SuitPieces.GlowOf(Spec, "helmet.png"));
        // Covers accepts a match in any of the lists; "Visor2" starts with "visor".
        Assert.True(SuitPieces.Covers(Spec, "a/b/Visor2.png"));
        Assert.True(SuitPieces.Covers(Spec, "chest.png"));
        Assert.False(SuitPieces.Covers(Spec, "boots.png"));
    }

    [Fact]
    public void SuitTextureIsRepaintedByClassKeepingAlpha()
    {
        // A 2×2 image run through the same Compose call as a real texture, so each of the four
        // pixels checks one case.
        var split = new SuitPieces.Split
        {
            W = 2, H = 2,
            Src = [unchecked((int)0x80FFFFFF), 0x11223344, unchecked((int)0xFF808080), unchecked((int)0x40000000)],
            K = [1, 0, 3, 1],
            Z = [0, 0, 0, 1],
            P = [0x00808080, 0, 0, 0],
            A = new float[4],
            B = new float[4],
        };
        // The three colours are indexed by zone; pixel 3 lands on the second, green one.
        SuitPieces.Vector3f[] col = [new(1, 0, 0), new(0, 1, 0), new(1, 0, 0)];
        float[] refs = [128 / 255f, 1, 0];
        // The last argument is 1 here; with 0, as checked at the end, pixel 0 comes back as its
        // source.
        int[] o = SuitPieces.Compose(split, col, refs, 1);
        // The output packs red in the low byte, so pure red reads 0x..0000FF. Alpha 0x80 is copied
        // from the source.
        Assert.Equal(unchecked((int)0x800000FF), o[0]);   // at the reference brightness: the zone colour itself
        Assert.Equal(0x11223344, o[1]);                   // not a suit pixel: as it was
        // Pixel 2 gets a full red byte, with green and blue equal and between 20 and 30.
        Assert.Equal(255, o[2] & 0xFF);                   // glow from a red light, lifted toward white
        Assert.Equal((o[2] >> 8) & 0xFF, (o[2] >> 16) & 0xFF);
        Assert.InRange((o[2] >> 8) & 0xFF, 20, 30);
        // 0.35 × 255 ≈ 89, which is 0x59, placed in the green byte of the green zone colour; alpha
        // 0x40 is carried over from the source.
        Assert.Equal(0x40005900, o[3]);                   // black gets 35% of the zone colour
        Assert.Equal(split.Src[0], SuitPieces.Compose(split, col, refs, 0)[0]);
    }

    // --- characters ---

    [Fact]
    public void TheSkinPicksTheCharacterAndOnlyExtraCharactersHaveAnId()
    {
        // Skin names match without regard to case, and a Trooper skin gives the Trooper character
        // whichever hunter is picked.
        Assert.Same(Characters.Trooper, Characters.Of(MphRead.Hunter.Weavel, "mp1icetrooper"));
        Assert.Same(Characters.Trooper, Characters.Of(MphRead.Hunter.Samus, "MP1IceTrooper"));   // whatever the hunter
        // Both "original" and an unknown skin resolve to Kanden's own character, which has an
        // original skin.
        Assert.Equal((MphRead.Hunter.Kanden, true), (Characters.Of(MphRead.Hunter.Kanden, "original")!.Base, Characters.Of(MphRead.Hunter.Kanden, "MP9Unknown")!.HasOriginal));
        // Guardian with no skin gives no character.
        Assert.Null(Characters.Of(MphRead.Hunter.Guardian, null));
        // Only extra characters get an id; the base Samus suit gives null.
        Assert.Equal("Trooper", Characters.IdFor(MphRead.Hunter.Weavel, "MP1IceTrooper"));
        Assert.Null(Characters.IdFor(MphRead.Hunter.Samus, "MP1VariaSuit"));
        // null, empty and "original" all count as the original skin.
        Assert.True(Characters.IsOriginal(null) && Characters.IsOriginal("") && Characters.IsOriginal("original"));
        Assert.False(Characters.IsOriginal("MP1VariaSuit"));
        Assert.True(Characters.Samus.Claims("mp1variasuit"));
        Assert.False(Characters.Samus.Claims("MP1IceTrooper") || Characters.Samus.Claims(null));
        // Normalize restores the canonical spelling of a known skin.
        Assert.Equal("MP1IceTrooper", Characters.Normalize(MphRead.Hunter.Weavel, "mp1icetrooper"));
        // With extra characters switched off, ApplyExtraRules clears both the extra character and
        // its skin, but leaves a base hunter's alternate skin as it is.
        var settings = new MatchSettings { ExtraCharacters = false };
        settings.Players.Add(new MatchPlayer { Hunter = MphRead.Hunter.Weavel, Character = "Trooper", Skin = "MP1IceTrooper" });
        settings.Players.Add(new MatchPlayer { Hunter = MphRead.Hunter.Samus, Skin = "MP1VariaSuit" });
        Characters.ApplyExtraRules(settings);
        Assert.Equal(((string?)null, (string?)null, "MP1VariaSuit"), (settings.Players[0].Character, settings.Players[0].Skin, settings.Players[1].Skin));
    }

    [Fact]
    public void SkinsAreWhatTheImporterWroteUnderTheHdRoot()
    {
        // A fresh HD root laid out the way an import leaves it: a folder per skin holding
        // <skin>.dae.
        string hd = Directory.CreateTempSubdirectory().FullName;
        foreach (string skin in new[] { "MP1VariaSuit", "MP1IceTrooper" })
        {
            Directory.CreateDirectory(Path.Combine(hd, skin));
            File.WriteAllText(Path.Combine(hd, skin, skin + ".dae"), "<COLLADA/>");
        }
        // Samus lists "original" first and then the imported suits it claims; the Trooper has no
        // original, so only its imported skin appears.
        Assert.Equal(["original", "MP1VariaSuit"], Characters.Skins(Characters.Samus, hd));
        Assert.Equal(["MP1IceTrooper"], Characters.Skins(Characters.Trooper, hd));
        Assert.Equal(["DarkSamusStandin"], Characters.Skins(Characters.DarkSamus, hd));   // built from the DS model, never imported
        // Imported looks only for the skin's folder and model under the root; a skin never written
        // reads false.
        Assert.True(Characters.Imported(hd, "MP1IceTrooper"));
        Assert.False(Characters.Imported(hd, "MP1WaveTrooper"));
    }

    // --- stand-in models ---

    [Fact]
    public void DarkSamusStandinIsRecutFromTheSourceItsRecipePins()
    {
        // the source: one mesh, one white triangle
        static RenderInstruction Vtx(float x, float y, float z) => new(InstructionCode.VTX_16,
            (uint)(ushort)(short)(x * 4096) | (uint)(ushort)(short)(y * 4096) << 16, (uint)(ushort)(short)(z * 4096));
        // A scale of 4096 per axis is 1.0 in the same fixed point with a 12-bit fraction that Vtx
        // uses.
        var node = new RawNode { Name = "root", ParentIndex = -1, ChildIndex = -1, NextIndex = -1, Enabled = 1, MeshCount = 1,
            Scale = new Vector3Fx(4096, 4096, 4096) };
        // An in-memory model registered under the source name: one untextured material "body" and
        // one display list drawing a single triangle.
        var source = new Model(DarkSamusStandin.SourceModel, false, new Header { Scale = 4096 }, [node], [new RawMesh()],
            [new RawMaterial { Name = "body", Alpha = 31, TextureId = -1, PaletteId = -1 }], [new DisplayList()],
            [[new(InstructionCode.MTX_RESTORE, 0u), new(InstructionCode.BEGIN_VTXS, 0u), new(InstructionCode.COLOR, 0x7FFFu),
                Vtx(0, 0, 0), Vtx(1, 0, 0), Vtx(0, 1, 0), new(InstructionCode.END_VTXS)]],
            new AnimationResults(), [], [], [0], [], [], [], []);
        DirectoryInfo dir = Directory.CreateTempSubdirectory();
        // A 4×2 image in one colour becomes the recoloured skin the recipe points at.
        using (var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(4, 2, new(200, 100, 50, 255)))
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, Path.Combine(dir.FullName, "skin.png"));
        // The recipe pins the source name and its hash, and maps base material "body" to a new
        // "ds_body" textured from skin.png.
        void Recipe(string hash) => File.WriteAllText(Path.Combine(dir.FullName, "recipe.json"), $$"""
            {"source": "{{DarkSamusStandin.SourceModel}}", "sourceHash": "{{hash}}", "meshes": [
              {"material": "ds_body", "base": "body", "image": "skin.png", "corners": [[0, 0], [0, 1], [0, 2, 0, 0, 0.5]]}]}
            """);
        // HostBuildModel is a process-wide hook; the previous value is kept so other names can be
        // passed on to it and so it can be restored in finally.
        Func<string, Model?>? previous = Read.HostBuildModel;
        // Only the source name is answered with the test model; every other name goes to the
        // previous hook, if there is one.
        Read.HostBuildModel = name => name == DarkSamusStandin.SourceModel ? source : previous?.Invoke(name);
        try
        {
            // Writing the hash of the very model served here makes Build accept the source.
            Recipe(DarkSamusStandin.SourceHash(source));
            // ModelNames[0] is the lod0 variant, as its name shows.
            Model built = DarkSamusStandin.Build(dir.FullName, DarkSamusStandin.ModelNames[0])!;
            Assert.Equal("DarkSamusStandin_lod0", built.Name);
            Assert.Equal("ds_body", Assert.Single(built.Materials).Name);
            // The material's TextureId indexes the first recolour's textures, and the texture
            // takes its size from the 4×2 image.
            Texture skin = built.Recolors[0].Textures[built.Materials[0].TextureId];
            Assert.Equal((4, 2), ((int)skin.Width, (int)skin.Height));
            // Decode yields 13 floats per vertex with the position first, so positions sit at
            // indices 0, 13 and 26.
            float[] v = MphRecomp.Render.DsDisplayList.Decode(built, Assert.Single(built.Meshes), false, false);
            // The third vertex ends at z 0.5 instead of the source's 0, matching its longer corner
            // entry in the recipe.
            Assert.Equal([0f, 0, 0, 1, 0, 0, 0, 1, 0.5f], new[] { 0, 1, 2, 13, 14, 15, 26, 27, 28 }.Select(i => v[i]));
            Assert.Equal(1f, v[6]);
            // any other source is refused, with a note saying why
            Recipe("00");
            string? note = null;
            // On refusal Build returns null and sends its reason to the optional callback.
            Assert.Null(DarkSamusStandin.Build(dir.FullName, DarkSamusStandin.ModelNames[0], m => note = m));
            Assert.Contains("isn't one the recipe was made from", note);
        }
        finally
        {
            // Restores the hook and removes the model built under the source name, so later tests
            // don't see the test triangle. The temp directory is deleted last.
            Read.HostBuildModel = previous;
            Read.RemoveModel(DarkSamusStandin.SourceModel, false);
            dir.Delete(true);
        }
    }

    [Fact]
    public void BeyondSyluxTintsBoostOrangeAndLeaveTheFirstCopyAlone()
    {
        (float r, float g, float b) green = LookAlikes.TeamColor(LookAlikes.Variant.GreenTeam);
        // The green team tint reuses the team colour's RGB, with 7.9 as its fourth value.
        Assert.Equal((green.r, green.g, green.b, 7.9f), BeyondSyluxColours.Tint(LookAlikes.Variant.GreenTeam));
        // Orange's red channel comes out at 1.8, checked to 4 decimal places.
        Assert.Equal(1.8f, BeyondSyluxColours.Tint(LookAlikes.Variant.OrangeTeam)!.Value.R, 4);
        Assert.Equal((0.62f, 0.66f, 0.16f, 9.9f), BeyondSyluxColours.Tint(LookAlikes.Variant.Second));
        // The first copy has no tint, and null means it is drawn unchanged.
        Assert.Null(BeyondSyluxColours.Tint(LookAlikes.Variant.First));
    }

    // --- transports and the relay ---

    // waits for a condition, failing the test after a while
    private static void Until(Func<bool> done, int ms = 5000)
    {
        // Elapsed time comes from a Stopwatch, so the limit does not depend on how long done()
        // takes.
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Each failed check asserts that the limit hasn't passed, so a timeout fails with
            // "timed out" rather than hanging.
            Assert.True(clock.ElapsedMilliseconds < ms, "timed out");
            Thread.Sleep(5);
        }
    }

    // two machines of one game on the relay stand-in, slots 0 and 1, each heard by the relay
    private static (RelayStandin Relay, RelayTransport A, RelayTransport B) Relayed()
    {
        // The relay admits ids 11 and 22 into one game, in slots 0 and 1.
        var relay = RelayStandin.Start();
        relay.Admit(11, "game", 0);
        relay.Admit(22, "game", 1);
        // Each transport is given the id and slot it was admitted under.
        var a = new RelayTransport(relay.EndPoint, 11, 0);
        var b = new RelayTransport(relay.EndPoint, 22, 1);
        // A ping of zero or more means the relay has answered that transport, so both are
        // reachable before any test sends.
        Until(() => a.PingMs >= 0 && b.PingMs >= 0);
        return (relay, a, b);
    }

    [Fact]
    public void DatagramsGoThroughTheRelayFromSlotToSlot()
    {
        (RelayStandin relay, RelayTransport a, RelayTransport b) = Relayed();
        // using declarations dispose in reverse order, so guest and host go first and the relay
        // last.
        using var _ = relay;
        using var host = new HybridTransport(a);
        using var guest = new HybridTransport(b);
        // A concurrent queue lets the receive handlers enqueue while the test's Until loop reads
        // the count.
        var heard = new System.Collections.Concurrent.ConcurrentQueue<(int From, byte[] Data)>();
        // Each payload is copied, so the queue holds bytes of its own.
        host.Received += (from, data) => heard.Enqueue((from, data.ToArray()));
        guest.Received += (from, data) => heard.Enqueue((from, data.ToArray()));
        guest.Send(0, new byte[a.MaxPayload + 1]);                       // too long: not sent
        // A datagram starting with Control is taken by the transport itself and never raised to
        // the game.
        guest.Send(0, [HybridTransport.Control, 1, 0, 0, 0, 0, 0, 0]);  // a transport offer: not the game's
        guest.Send(0, "to the host"u8);
        // The host's SendAll reaches slot 1, where it is heard as coming from slot 0.
        host.SendAll("to everyone"u8);
        // Exactly two messages are expected; the oversized one and the control offer never arrive.
        Until(() => heard.Count >= 2);
        // Sorting puts slot 1's message first, because the two directions may arrive in either
        // order.
        Assert.Equal([(1, "to the host"), (0, "to everyone")], heard.Select(h => (h.From, System.Text.Encoding.ASCII.GetString(h.Data))).OrderBy(h => h.From == 0));
    }

    // --- wire records ---

    [Fact]
    public void InputRecordsAreEighteenBytesAndOldOnesAreUpgraded()
    {
        // Every field is set to a value other than its default, so a field that is dropped or
        // moved shows up.
        var input = new NetInput
        {
            Seq = 65000, Buttons = CampaignButtons.Shoot | CampaignButtons.ZoomOut, MoveX = -127, MoveY = 64,
            SelectWeapon = BeamType.Magmaul, Yaw = 181.5f, Pitch = -12.25f, Touching = true, TouchDx = -5, TouchDy = 9,
            MovePush = 15, MoveDir = 120, ReportBasis = 77,
        };
        // The record is 18 bytes, as the upgrade check below also asserts.
        byte[] record = new byte[NetInput.RecordSize];
        input.WriteRecord(record);
        NetInput back = NetInput.ReadRecord(record);
        // ReportBasis is not part of the record and reads back as 0; everything else round-trips.
        Assert.Equal(input with { ReportBasis = 0 }, back);
        // An old record is the first OldRecordSize bytes; upgrading pads it to the current 18.
        byte[] upgraded = NetInput.UpgradeOldRecord(record[..NetInput.OldRecordSize]);
        Assert.Equal(18, upgraded.Length);
        // Fields the old layout lacks come back as defaults: Touching, both touch deltas and
        // MoveDir.
        Assert.Equal(back with { Touching = false, TouchDx = 0, TouchDy = 0, MoveDir = 0 }, NetInput.ReadRecord(upgraded));
    }

    [Fact]
    public void SettingsTravelWholeAndAGuestSeesItsOwnSeat()
    {
        var s = new MatchSettings
        {
            Mode = GameMode.Capture, Arena = "ARENA95", LocalSeat = 0, PointGoal = 7, TimeLimitSeconds = 420.5f,
            Crates = false, HyperBall = true, BotVanillaParity = true, ModMode = "tag",
        };
        s.Players.Add(new MatchPlayer { Hunter = Hunter.Noxus, Team = 1, Nickname = "host", RankLevel = 3, ColourPick = 2 });
        s.Players.Add(new MatchPlayer { Hunter = Hunter.Kanden, Team = 0, Remote = true, Nickname = "guest", Skin = "MP1IceTrooper", Character = "Trooper" });
        s.Players.Add(new MatchPlayer { Hunter = Hunter.Sylux, Bot = true, BotLevel = 2, Team = -1 });
        using var ms = new MemoryStream();
        // The writer is not flushed explicitly, so the check below relies on ms.Position matching
        // exactly what was read.
        LanSession.WriteSettings(new BinaryWriter(ms), s);
        ms.Position = 0;
        MatchSettings back = LanSession.ReadSettings(new BinaryReader(ms));
        // The reader must consume exactly what the writer wrote, no more and no less.
        Assert.Equal(ms.Length, ms.Position);
        // Reflection compares every public property, so a property added to either type is checked
        // without editing this test.
        foreach (System.Reflection.PropertyInfo p in typeof(MatchSettings).GetProperties().Where(p => p.PropertyType != typeof(List<MatchPlayer>)))
            Assert.Equal(p.GetValue(s), p.GetValue(back));
        foreach (System.Reflection.PropertyInfo p in typeof(MatchPlayer).GetProperties())
            Assert.Equal(s.Players.Select(x => p.GetValue(x)), back.Players.Select(x => p.GetValue(x)));
        // ForSeat gives seat 1's view: LocalSeat 1, marked as client, the host's seat remote and
        // its own seat local. The bot stays non-remote.
        MatchSettings guest = MatchClient.ForSeat(s, 1);
        Assert.Equal((1, true), (guest.LocalSeat, guest.IsClient));
        Assert.Equal([true, false, false], guest.Players.Select(p => p.Remote));
        Assert.True(s.Players[1].Remote);   // the host's copy is left as it was
    }

    // --- match arenas ---

    [Fact]
    public void ArenaOffersTheModesWhosePiecesItsEntityFileHolds()
    {
        // A temp game root holding one entity file with eight records.
        string root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "entities"));
        var file = new MemoryStream();
        var w = new BinaryWriter(file);
        EntityType[] census = [.. Enumerable.Repeat(EntityType.PlayerSpawn, 4), EntityType.OctolithFlag, EntityType.OctolithFlag, EntityType.FlagBase, EntityType.FlagBase];
        foreach (EntityType type in census)
        {
            // Every record has the same fixed size and differs only in its type field.
            w.Write((ushort)40);   // a record: its header (type, id, place, up and facing)
            w.Write((ushort)type);
            w.Write((short)0);
            w.Write(new byte[36]);
        }
        File.WriteAllBytes(Path.Combine(root, "entities", "a.bin"), file.ToArray());
        // Paths.FileSystem is global, so it is reset in finally.
        Paths.FileSystem = root;
        try
        {
            var room = new RoomMetadata(200, "A", "A", true) { EntityPath = "entities/a.bin" };

            // Four spawns plus two flags and two flag bases allow Battle, Capture and BountyTeams
            // for 4 players. Nodes needs pieces the file lacks, and Battle for 5 needs a fifth
            // spawn.
            Assert.Equal([true, true, true, false, false],
                new[] { GameMode.Battle, GameMode.Capture, GameMode.BountyTeams, GameMode.Nodes }.Select(m => MatchArenas.Supports(room, m, 4))
                    .Append(MatchArenas.Supports(room, GameMode.Battle, 5)));
        }
        finally
        {
            Paths.FileSystem = "";
        }
    }

    // --- the match protocol, the LAN lobby and the match loop ---

    private static MatchSettings Template()
    {
        // Quick makes a Battle on ARENA95 with the host as Samus in seat 0; the nickname is what
        // guests see.
        MatchSettings template = MatchSettings.Quick(GameMode.Battle, "ARENA95", Hunter.Samus);
        template.Players[0].Nickname = "host";
        return template;
    }

    [Fact]
    public void LanHostAndGuestShareALobbyAndStartTheMatch()
    {
        using LanSession host = LanSession.Host(Template(), "ROM1", "host", 4, port: 0);
        using LanSession stranger = LanSession.Browse("ROM2");
        using LanSession guest = LanSession.Browse("ROM1");
        // Port 0 let the system pick a free port, so joins go to LocalPort on loopback.
        var at = new IPEndPoint(IPAddress.Loopback, host.LocalPort);
        // A browser made with another ROM revision is refused, and Status tells why.
        Assert.False(stranger.Join(at, Hunter.Kanden, "other", 3000, -1, null, null, -1));
        Assert.StartsWith("refused: ROM revision differs", stranger.Status);
        // The guest is seated at 1, after the host's seat 0.
        Assert.True(guest.Join(at, Hunter.Kanden, "guest", 3000, 2, null, null, 4));
        LanJoinerInfo joiner = Assert.Single(host.Joiners);
        Assert.Equal(("guest", 1), (joiner.Player.Nickname, guest.Settings!.LocalSeat));
        MatchSettings match = Template();
        match.Players.Add(joiner.Player);
        // seats maps the joiner's id to its seat, and SendLobby and SendStart use it to address
        // each guest.
        var seats = new Dictionary<int, int> { [joiner.Id] = 1 };
        host.SendLobby(match, seats);
        // LobbyVersion counts lobby updates received, so 1 means the first SendLobby arrived.
        Until(() => guest.LobbyVersion == 1);
        // The 4 passed as Join's last argument comes back as the seat's ColourPick.
        Assert.Equal((Hunter.Kanden, 4), (guest.LobbySettings!.Players[1].Hunter, guest.LobbySettings.Players[1].ColourPick));
        host.SendStart(match, seats);
        Until(() => guest.Started);
        // A host session cannot drive a client loop.
        Assert.Throws<InvalidOperationException>(() => NetMatchLoop.Lan("client", host));
        // The host loop is built on a pool thread so both loops can be set up at the same time;
        // Result waits for it.
        Task<NetMatchLoop> hosting = Task.Run(() => NetMatchLoop.Lan("host", host));
        using NetMatchLoop joined = NetMatchLoop.Lan("client", guest);
        using NetMatchLoop hosted = hosting.Result;
        // The host sees exactly one remote seat, the guest's.
        Assert.Equal([1], hosted.Net.RemoteSeats);
        Assert.Equal(("guest", 1), (joined.Net.Settings.Players[1].Nickname, joined.Net.Settings.LocalSeat));
    }

    [Fact]
    public void TwoProgramsOnOneMachineShareTheLanPort()
    {
        // a browse already listening on the LAN port lets a host take it, and the other way round; the host is heard and
        // joined
        using (LanSession.Browse("ROM1"))
        using (LanSession host = LanSession.Host(Template(), "ROM1", "host", 4))
            Assert.Equal(LanSession.Port, host.LocalPort);
        using LanSession hosting = LanSession.Host(Template(), "ROM1", "host", 4);
        using LanSession browsing = LanSession.Browse("ROM1");
        // A host counts as heard once a browse lists it on LanSession.Port under the name "host".
        Until(() => browsing.Hosts.Any(h => h.Address.Port == LanSession.Port && h.Name == "host"));
        Assert.True(browsing.Join(new IPEndPoint(IPAddress.Loopback, LanSession.Port), Hunter.Kanden, "guest", 3000, 0, null, null, -1));
    }

    [Fact]
    public void TheMatchHostRefusesAnotherRomAndDropsWhatItCantRead()
    {
        (RelayStandin relay, RelayTransport a, RelayTransport b) = Relayed();
        using var _ = relay;
        using var __ = a;
        using var ___ = b;
        using NetMatchSession host = NetMatchSession.Host(a, Template(), "ROM1");
        using NetMatchSession guest = NetMatchSession.Client(b, "ROM2", 0);
        // The raw datagram goes out before Join, so the host must drop it without seating anyone.
        b.Send(0, "\u0002MPHO\u0015"u8);   // a join cut short
        Assert.False(guest.Join(Hunter.Kanden, "guest", timeoutMs: 3000));
        Assert.StartsWith("refused: ROM revision differs", guest.Status);
        // Neither the cut-short join nor the refused one seats a guest.
        Assert.Equal(0, host.Joined);
    }

    // a host and a guest of one started match over the relay
    private static (RelayStandin, HybridTransport, HybridTransport, NetMatchSession, NetMatchSession) Started()
    {
        (RelayStandin relay, RelayTransport a, RelayTransport b) = Relayed();
        // Both sessions run over HybridTransport wrappers, and the caller owns disposing them
        // together with the relay and both sessions.
        var hostLink = new HybridTransport(a);
        var guestLink = new HybridTransport(b);
        NetMatchSession host = NetMatchSession.Host(hostLink, Template(), "ROM1");
        NetMatchSession guest = NetMatchSession.Client(guestLink, "ROM1", 0);
        // Join waits for the host's answer, for up to 5 s.
        Assert.True(guest.Join(Hunter.Kanden, "guest", timeoutMs: 5000));
        host.SendStart();
        // Started returns only once the guest has seen the start, so tests can step their loops
        // straight away.
        Assert.True(guest.WaitForStart(5000));
        return (relay, hostLink, guestLink, host, guest);
    }

    [Fact]
    public void AGuestsInputReachesTheHostsMatchAndItsSnapshotComesBack()
    {
        (RelayStandin relay, HybridTransport hostLink, HybridTransport guestLink, NetMatchSession host, NetMatchSession guest) = Started();
        using var _ = relay;
        using var __ = hostLink;
        using var ___ = guestLink;
        using var ____ = host;
        using var _____ = guest;
        // A loop around the host session runs the host's match, including seat 1 driven by the
        // guest.
        using var match = new NetMatchLoop(host);
        // PlayerEntity.Players is static, so the host seat's position set here is what the
        // snapshots carry.
        PlayerEntity.Players[0].Position = new Vector3(1, 2, 3);
        // MovePush 8 is expected to arrive at the host as an analogue push of 0.5.
        guest.SendInput(new NetInput { Seq = 1, MovePush = 8, MoveDir = 31 });
        Until(() =>
        {
            match.Step(default);
            // The loop is stepped until the host has applied input seq 1 for seat 1.
            return match.Game.RemoteSeq[1] == 1;
        });
        Assert.True(PlayerEntity.Players[1].HostRemote && PlayerEntity.Players[1].HostMoveAnalog);
        Assert.Equal(0.5f, PlayerEntity.Players[1].HostMovePush);
        Snapshot snap = null!;
        // Snapshots are awaited until one acknowledges input 1, so it is known to follow the
        // input.
        Until(() => guest.TryTakeSnapshot(out snap) && snap.InputAck == 1);
        // The snapshot carries both seats, with seat 0 at the position set on the host.
        Assert.Equal((2, new Vector3(1, 2, 3)), (snap.Seats.Length, snap.Seats[0].Position));
    }

    [Fact]
    public void AGuestDrawsTheHostsSeatsFromItsSnapshots()
    {
        (RelayStandin relay, HybridTransport hostLink, HybridTransport guestLink, NetMatchSession host, NetMatchSession guest) = Started();
        using var _ = relay;
        using var __ = hostLink;
        using var ___ = guestLink;
        using var ____ = host;
        using var _____ = guest;
        // The loop here runs the guest's side, fed by snapshots the test sends from the host
        // session.
        using var match = new NetMatchLoop(guest);
        var snap = new Snapshot
        {
            Tick = 10, MatchTime = 50, MatchState = (byte)MatchState.InProgress,
            Seats = [new PlayerNetState { Position = new Vector3(4, 5, 6), Health = 80, Flags = 2 }, new PlayerNetState { Health = 90, Flags = 2 }],
            Points = [3, 0], Kills = [3, 0], Deaths = [0, 3],
        };
        Until(() =>
        {
            // Each send carries a fresh tick, so every snapshot is newer than the last.
            snap.Tick++;
            host.SendSnapshot(snap);
            match.Step(default);
            return PlayerEntity.Players[0].Position == new Vector3(4, 5, 6);
        });
        // Points and health are taken from the snapshot as well as positions.
        Assert.Equal((3, 80), (GameState.Points[0], PlayerEntity.Players[0].Health));
        // Stepping the guest loop also sends input, which the host can take for seat 1.
        Until(() => host.TryTakeInput(1, out NetInput _));
    }

    [Fact]
    public void AGuestsMatchLastsAsLongAsTheHostsSnapshotsSay()
    {
        (RelayStandin relay, HybridTransport hostLink, HybridTransport guestLink, NetMatchSession host, NetMatchSession guest) = Started();
        using var _ = relay;
        using var __ = hostLink;
        using var ___ = guestLink;
        using var ____ = host;
        using var _____ = guest;
        using var match = new NetMatchLoop(guest);
        var over = new Snapshot
        {
            Tick = 599, MatchState = (byte)MatchState.GameOver, Seats = [new PlayerNetState(), new PlayerNetState()],
            Points = [0, 0], Kills = [0, 0], Deaths = [0, 0],
        };
        Until(() =>
        {
            // The first snapshot sent has tick 600 and reports GameOver, and the loop is stepped
            // until it sees the match end.
            over.Tick++;
            host.SendSnapshot(over);
            match.Step(default);
            return match.Ended;
        });
        // The captured results report 10 seconds for the match.
        Assert.Equal(10, MatchResults.Capture(guest.Settings.LocalSeat, guest.Settings.Arena, guest.Settings).Seconds);
    }

    [Fact]
    public void SnapshotDeltasRebuildTheTickOverItsBaseAndWaitForAMissingOne()
    {
        // Builds one snapshot per tick; only seat 0's x and the match time change between ticks.
        static Snapshot At(uint tick, float x) => new()
        {
            Tick = tick, MatchTime = 60 - tick,
            Seats = [new PlayerNetState { Position = new Vector3(x, 0, 5), Health = 100, Flags = 2 }, new PlayerNetState { Health = 50 }],
            Points = [1, 2], Kills = [3, 4], Deaths = [0, 1],
        };
        // Encode runs before Write, and the encoded form is what a delta is computed against.
        SnapshotDelta.Encoded first = SnapshotDelta.Encode(At(1, 0)), second = SnapshotDelta.Encode(At(2, 0.5f));
        // MaxSize bounds what Write may produce, so these buffers never overflow.
        byte[] whole = new byte[SnapshotDelta.MaxSize(first)], delta = new byte[SnapshotDelta.MaxSize(second)];
        // A null base writes the whole snapshot, acknowledging input 7 with 1 held.
        int wholeLength = SnapshotDelta.Write(whole, first, null, 7, 1);
        // A delta is written over the first snapshot, with ack 8, 0 held and pace 0x21, and comes
        // out shorter than the whole one.
        int deltaLength = SnapshotDelta.Write(delta, second, first, 8, 0, pace: 0x21);
        Assert.True(deltaLength < wholeLength);
        var receiver = new SnapshotDelta.Receiver();
        // A delta whose base hasn't arrived gives null and counts one in MissingBase.
        Assert.Null(receiver.Read(delta.AsSpan(0, deltaLength)));   // its base never came
        Assert.Equal(1, receiver.MissingBase);
        Snapshot a = receiver.Read(whole.AsSpan(0, wholeLength))!;
        // With the base now held, the same delta rebuilds tick 2.
        Snapshot b = receiver.Read(delta.AsSpan(0, deltaLength))!;
        // No pace was written for the whole snapshot, so it reads back as −1.
        Assert.Equal((1u, 7, 1, -1), (a.Tick, a.InputAck, a.InputHeld, a.InputPace));
        // MatchTime 58 is 60 − 2, carried over from tick 2's snapshot.
        Assert.Equal((2u, 58f, 8, 0x21), (b.Tick, b.MatchTime, b.InputAck, b.InputPace));
        Assert.Equal((new Vector3(0.5f, 0, 5), (ushort)50, (short)4), (b.Seats[0].Position, b.Seats[1].Health, b.Kills[1]));
        // The rebuilt snapshot re-encodes to the same bytes as the original, so nothing was lost.
        Assert.Equal(second.Bytes, SnapshotDelta.Encode(b).Bytes);
    }
}
