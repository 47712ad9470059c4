/*
 * Checks the online features, from the code encodings up to full sessions. The first part covers
 * restore and friend codes, device tags, hub scoring rules, content keys, the music ducking
 * envelope, the voice jitter buffer and the voice wire format. Live sessions then run against
 * HubStandin and one shared RelayStandin. Identities come from a restore code written into a
 * temporary data folder, Connect signs in a numbered identity, and Until polls a condition every
 * 50 ms for about five seconds. Voice tests pair two VoiceChat instances over relay transports,
 * and the last group drives RecompMenus through its ONLINE screen by text input.
 */
using System.Security.Cryptography;
using MphRead;
using MphRecomp.Config;
using MphRecomp.Frontend;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;
using MphRecomp.Online;
using MphRecomp.Online.Voice;
using MphRecomp.Profile;
using MphRecomp.Replay;
using Stubs;
using Xunit;

namespace MphRecomp.Tests;

public class OnlineTests
{
    /// <summary>
    /// Sixteen fixed bytes, the length BackupCodes.Encode requires. Code(n) changes only the first
    /// byte to get distinct identities.
    /// </summary>
    private static readonly byte[] Seed = Enumerable.Range(1, 16).Select(i => (byte)(i * 17)).ToArray();

    // --- identity: restore codes and friend codes ---

    [Fact]
    public void RestoreCodeGivesBackTheSeed()
    {
        // The 16-byte seed becomes 34 characters: 28 symbols and six dashes.
        string code = BackupCodes.Encode(Seed);
        Assert.Equal(34, code.Length);
        Assert.Equal(6, code.Count(c => c == '-'));
        Assert.True(BackupCodes.TryDecode(code, out byte[] seed));
        Assert.Equal(Seed, seed);
        // read back however a person types it: lower case, spaces, O for 0 and I/L for 1
        string typed = code.Replace("-", " ").ToLowerInvariant().Replace('0', 'o').Replace('1', 'l');
        Assert.True(BackupCodes.TryDecode(typed, out seed));
        Assert.Equal(Seed, seed);
        // a seed with leading zero bytes keeps its length
        byte[] small = new byte[16];
        // A seed that is zero except for its last byte must decode back to all 16 bytes, not to a
        // shorter number.
        small[15] = 5;
        Assert.True(BackupCodes.TryDecode(BackupCodes.Encode(small), out seed));
        Assert.Equal(small, seed);
    }

    [Fact]
    public void MistypedRestoreCodeIsRefused()
    {
        string code = BackupCodes.Encode(Seed);
        // Changes one symbol to another digit so the code stays well formed; the check must still
        // catch it, and the seed comes back empty on failure.
        char swapped = code[5] == '7' ? '8' : '7';
        Assert.False(BackupCodes.TryDecode(code[..5] + swapped + code[6..], out byte[] seed));
        Assert.Empty(seed);
        Assert.False(BackupCodes.TryDecode(code[..^1], out _));                  // one character short
        Assert.False(BackupCodes.TryDecode("U" + code[1..], out _));             // not in the alphabet
        Assert.False(BackupCodes.TryDecode("Z" + code[1..], out _));             // spells more than 128 bits
        Assert.False(BackupCodes.TryDecode(null, out _));
        // Encode takes only 16-byte seeds; a 15-byte seed throws ArgumentException.
        Assert.Throws<ArgumentException>(() => BackupCodes.Encode(new byte[15]));
    }

    [Fact]
    public void FriendCodeIsTwelveDigitsWithALuhnCheck()
    {
        // The code depends only on the key: twelve digits, the same every time, and it passes its
        // own check.
        string code = FriendCodes.FromKey(Seed);
        Assert.Equal(12, code.Length);
        Assert.True(FriendCodes.IsValid(code));
        Assert.Equal(code, FriendCodes.FromKey(Seed));
        string shown = FriendCodes.Format(code);
        Assert.Equal($"{code[..4]}-{code[4..8]}-{code[8..]}", shown);
        Assert.Equal(code, FriendCodes.Parse(shown.Replace("-", " - ")));
        // Luhn worked through 00000000001 with check digit 8: the 1 is doubled to 2, and 10 - 2 =
        // 8. So 000000000018 is valid and parses back.
        Assert.Equal("000000000018", FriendCodes.Parse("0000-0000-0018"));
    }

    [Fact]
    public void FriendCodeWithWrongCheckDigitOrStrayLetterIsRefused()
    {
        // A check digit of 7, a stray letter and eleven digits all give null. Format returns a
        // string that is not twelve digits unchanged.
        Assert.Null(FriendCodes.Parse("0000-0000-0017"));
        Assert.Null(FriendCodes.Parse("0000-0000-001A8"));
        Assert.Null(FriendCodes.Parse("0000-0000-018"));
        Assert.Null(FriendCodes.Parse(null));
        Assert.Equal("123", FriendCodes.Format("123"));
    }

    [Fact]
    public void DeviceTagIsAHashOfTheTrimmedIdAndNoneForZeros()
    {
        // Case, surrounding whitespace and a trailing newline are dropped before hashing, so both
        // spellings give the same 64-character tag.
        string tag = DeviceTag.Hash("ABCDEF12\n");
        Assert.Equal(64, tag.Length);
        Assert.Equal(tag, DeviceTag.Hash("  abcdef12"));
        Assert.NotEqual(tag, DeviceTag.Hash("abcdef13"));
        // An id made only of zeros and dashes, or only of whitespace, gives no tag.
        Assert.Null(DeviceTag.Hash("0000-0000"));
        Assert.Null(DeviceTag.Hash(" "));
        // SetRawId hashes the same way, so Current equals the tag computed above.
        DeviceTag.SetRawId("abcdef12");
        Assert.Equal(tag, DeviceTag.Current);
    }

    // --- hub rules and content keys ---

    [Fact]
    public void RankPointsMoveByLevelsAgainstEachOpponent()
    {
        // Level thresholds: 39 points is still level 0, 40 reaches level 1 and 851 is level 4. In
        // the After calls below, each opponent is given as points, place and team, and the player
        // has 10 points, in second place on team 0.
        Assert.Equal(0, HubRules.Level(39));
        Assert.Equal(1, HubRules.Level(40));
        Assert.Equal(4, HubRules.Level(851));
        // level 0 beating a level 3 player wins 10; losing to a level 0 player costs 1
        Assert.Equal(10 + 10 - 1, HubRules.After(10, 2, 0, false, [(400, 3, 1), (0, 1, 2)]));
        // a tie on place neither adds nor takes, and a teammate is left out in team games
        Assert.Equal(10, HubRules.After(10, 1, 0, true, [(400, 1, 1), (400, 3, 0)]));
        // never past the cap, never below 0
        Assert.Equal(HubRules.MaxPoints, HubRules.After(849, 1, 0, false, [(800, 2, 1)]));
        // Four opponents who each placed first cost 1 apiece: 3 - 4 = -1, which is held at 0.
        Assert.Equal(0, HubRules.After(3, 2, 0, false, [(0, 1, 1), (0, 1, 2), (0, 1, 3), (0, 1, 4)]));
    }

    [Fact]
    public void OverallScoreHoldsEachPartToItsCap()
    {
        // Each of the five parts is held to its own cap before they are added; here the parts come
        // to 10,000, 400, 2,500, 0 and 5. Huge inputs stop at MaxOverall instead of overflowing,
        // and negative inputs give 0.
        Assert.Equal(10_000 + 400 + 2_500 + 0 + 5, HubRules.Overall(3_000, 100, 25_000, 10, 500));
        Assert.Equal(HubRules.MaxOverall, HubRules.Overall(long.MaxValue / 8, long.MaxValue / 8, long.MaxValue, long.MaxValue, long.MaxValue));
        Assert.Equal(0, HubRules.Overall(-5, -5, -5, -5, -5));
    }

    [Fact]
    public void ContentKeysAreLowercaseUnderscoredAndMapped()
    {
        // Key trims the text, lowercases it, and turns spaces and dashes into single underscores
        // with none at either end. Non-ASCII letters are dropped, so é gives an empty key, and
        // keys are cut to 40 characters.
        Assert.Equal("dark_samus", ContentKeys.Key("  Dark Samus "));
        Assert.Equal("a_b", ContentKeys.Key("-a - b-"));
        Assert.Equal("", ContentKeys.Key("é"));
        Assert.Equal(40, ContentKeys.Key(new string('x', 60)).Length);
        Assert.True(ContentKeys.Valid("dark_samus"));
        Assert.False(ContentKeys.Valid("Dark_Samus"));
        // HunterKey uses its first argument when that is not empty and the second otherwise.
        // AltFormKey maps a hunter to its alternate form and, for guardian, falls back to
        // ContentKeys.AltForm.
        Assert.Equal("dark_samus", ContentKeys.HunterKey("DarkSamus", "samus"));
        Assert.Equal("trace", ContentKeys.HunterKey("", "Trace"));
        Assert.Equal("stinglarva", ContentKeys.AltFormKey("kanden"));
        Assert.Equal(ContentKeys.AltForm, ContentKeys.AltFormKey("guardian"));
        // Weapon 9 has no key, weapon 20 gets the numbered form beam_20, and mode 9 gets mode_9.
        Assert.Null(ContentKeys.WeaponKey(9));
        Assert.Equal("beam_20", ContentKeys.WeaponKey(20));
        Assert.Equal("mode_9", ContentKeys.ModeKey(9));
        // Display maps a key to its shown text. Order gives a sort position, and an unlisted
        // hunter gets 1000.
        Assert.Equal("MISSILES", ContentKeys.Display(ContentKeys.Weapon, "missile"));
        Assert.Equal("ALINOS GATEWAY", ContentKeys.Display(ContentKeys.Arena, "alinos_gateway"));
        Assert.Equal(10, ContentKeys.Order(ContentKeys.Weapon, "pirate_blaster"));
        Assert.Equal(1000, ContentKeys.Order(ContentKeys.Hunter, "nobody"));
    }

    [Fact]
    public void ChatPresetIndexesOutOfRangeShowNothing()
    {
        // Text indexes into All, and an index out of range at either end gives an empty string.
        // Every slot on the wheel must be a valid index.
        Assert.Equal("GG", ChatPresets.Text(0));
        Assert.Equal("", ChatPresets.Text(ChatPresets.All.Length));
        Assert.Equal("", ChatPresets.Text(-1));
        Assert.All(ChatPresets.Wheel, i => Assert.True(ChatPresets.Valid(i)));
    }

    // --- voice ---

    [Fact]
    public void MusicDucksAfterTheOnsetAndComesBackAfterTheHold()
    {
        // Steps come 20 ms apart. The second argument says whether someone is speaking, and the
        // third, when false, switches ducking off.
        var duck = new DuckEnvelope();
        long t = 1000;
        duck.Step(t, true, true);
        for (int i = 0; i < 15; i++) duck.Step(t += 20, true, true);   // 300 ms: still under the onset
        Assert.Equal(1f, duck.Gain);
        // Another 600 ms passes the onset, and the gain settles at DuckGain.
        for (int i = 0; i < 30; i++) duck.Step(t += 20, true, true);
        Assert.Equal(DuckEnvelope.DuckGain, duck.Gain, 3);
        for (int i = 0; i < 40; i++) duck.Step(t += 20, false, true);   // 800 ms: inside the hold
        Assert.Equal(DuckEnvelope.DuckGain, duck.Gain, 3);
        // Two more seconds of silence release the gain back to 1.
        for (int i = 0; i < 100; i++) duck.Step(t += 20, false, true);
        Assert.Equal(1f, duck.Gain);
        // switched off, the music comes back up even while someone speaks; a stall moves it 60 ms' worth only
        var self = DuckEnvelope.Self();
        self.Step(t, true, true);
        self.Step(t += 20, true, true);
        Assert.True(self.Gain < 1f);
        float before = self.Gain;
        // A 10-second gap with ducking off raises the gain by only 60 ms of release, that is (1 -
        // SelfDuckGain) * 60 / SelfReleaseMs, capped at 1.
        self.Step(t += 10_000, true, false);
        Assert.Equal(Math.Min(1f, before + (1 - DuckEnvelope.SelfDuckGain) * 60 / DuckEnvelope.SelfReleaseMs), self.Gain, 4);
    }

    [Fact]
    public void SpeakerGlyphIsWhiteWithCoverageInAlpha()
    {
        // A 32x32 RGBA image: red is 255 on every pixel so the glyph is white throughout, and the
        // alpha byte at offset 3 carries the shape.
        byte[] px = VoiceGlyph.Render(32);
        Assert.Equal(32 * 32 * 4, px.Length);
        int At(int x, int y) => (y * 32 + x) * 4;
        Assert.Equal(255, px[At(5, 16) + 3]);     // the box
        Assert.Equal(0, px[At(1, 1) + 3]);        // outside
        Assert.All(Enumerable.Range(0, 32 * 32), i => Assert.Equal(255, px[i * 4]));
        Assert.True(VoiceGlyph.Inside(0.44f + 0.26f, 0.5f));   // on the first arc
        Assert.False(VoiceGlyph.Inside(0.44f + 0.35f, 0.5f));  // between the arcs
    }

    /// <summary>
    /// A two-byte frame whose first byte is n, so the order of playback can be checked.
    /// </summary>
    private static byte[] F(int n) => [(byte)n, 1];

    [Fact]
    public void JitterBufferWaitsForTargetThenPlaysInOrder()
    {
        var j = new VoiceJitter();
        // The arguments are the sequence number, the data, two flags, and the arrival time in
        // milliseconds.
        j.Put(11, F(11), true, false, 100);
        j.Put(10, F(10), true, false, 120);
        Assert.Equal(VoiceJitter.Kind.Silent, j.Take(out _));   // 2 held, target 3
        j.Put(12, F(12), true, false, 140);
        // the reordered arrival was 40 ms off its spacing: the measured jitter raises the target to 4
        Assert.Equal(4, j.Target);
        // Three frames are held, still under the raised target of 4.
        Assert.Equal(VoiceJitter.Kind.Silent, j.Take(out _));
        j.Put(13, F(13), true, false, 160);
        // With 4 held, frames come out in sequence order even though 11 arrived before 10.
        for (int n = 10; n <= 13; n++)
        {
            Assert.Equal(VoiceJitter.Kind.Frame, j.Take(out byte[] data));
            Assert.Equal(n, data[0]);
        }
        // Sequence 11 has already played, so the copy is counted as late rather than queued.
        j.Put(11, F(11), true, false, 160);   // behind playback
        Assert.Equal(1, j.Late);
    }

    [Fact]
    public void JitterBufferRecoversAMissingFrameFromTheNextOrConcealsIt()
    {
        var j = new VoiceJitter();
        // Frames 0, 2 and 5 arrive 20 ms per sequence number apart. MarkEnd(5) tells the buffer
        // that 5 is the last frame, so playback runs through without waiting for more.
        foreach (int n in new[] { 0, 2, 5 }) j.Put((ushort)n, F(n), true, false, 20 * n);
        j.MarkEnd(5);
        Assert.Equal(VoiceJitter.Kind.Frame, j.Take(out _));          // 0
        // A missing frame whose successor is held is rebuilt from the successor's data as Fec.
        // When no successor is held, it is concealed and the data is null.
        Assert.Equal(VoiceJitter.Kind.Fec, j.Take(out byte[] fec));   // 1 is missing, 2 carries it
        Assert.Equal(2, fec[0]);
        Assert.Equal(VoiceJitter.Kind.Frame, j.Take(out byte[] two));
        Assert.Equal(2, two[0]);
        Assert.Equal(VoiceJitter.Kind.Conceal, j.Take(out byte[] none));   // 3: nothing to recover from
        Assert.Null(none);
        Assert.Equal(VoiceJitter.Kind.Fec, j.Take(out _));             // 4 from 5
        Assert.Equal(VoiceJitter.Kind.Frame, j.Take(out _));           // 5
        Assert.Equal(VoiceJitter.Kind.Silent, j.Take(out _));          // past the end
        Assert.False(j.Playing);
    }

    [Fact]
    public void AudioPacketCarriesItsFramesAndTheEnd()
    {
        byte[] packet = new byte[64];
        // The header has sequence 65535, two frames and the end flag set. Each frame follows from
        // AudioHeader on as a length byte and its bytes.
        VoiceWire.WriteAudioHeader(packet, 65535, 2, true);
        int at = VoiceWire.AudioHeader;
        foreach (byte[] frame in new[] { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 } })
        {
            packet[at++] = (byte)frame.Length;
            frame.CopyTo(packet, at);
            at += frame.Length;
        }
        var got = new List<(ushort Seq, byte[] Data, bool Last, bool End)>();
        // ReadAudio calls back once per frame with its sequence number, its data, whether it is
        // the last frame in the packet, and the end flag.
        Assert.True(VoiceWire.ReadAudio(packet.AsSpan(0, at), (s, f, l, e) => got.Add((s, f.ToArray(), l, e))));
        Assert.Equal(2, got.Count);
        Assert.Equal((ushort)65535, got[0].Seq);
        Assert.Equal((ushort)0, got[1].Seq);      // the sequence wraps
        Assert.Equal([4, 5], got[1].Data);
        Assert.True(got[1].Last && got[1].End && !got[0].Last);
        // Diff counts forward across the wrap: 0 is one past 65535.
        Assert.Equal(1, VoiceWire.Diff(0, 65535));
        // Dropping the last byte cuts the second frame short, and the whole packet is refused.
        Assert.False(VoiceWire.ReadAudio(packet.AsSpan(0, at - 1), (_, _, _, _) => { }));   // truncated frame
    }

    [Fact]
    public void EmptyTerminalReportsTheLastSequenceAndMalformedPacketsAreRefused()
    {
        byte[] packet = new byte[8];
        ushort last = 1;
        // A header-only packet with the end flag set and no frames reports the sequence number
        // before its own through the second callback: 0 - 1 wraps to 65535.
        VoiceWire.WriteAudioHeader(packet, 0, 0, true);
        Assert.True(VoiceWire.ReadAudio(packet.AsSpan(0, 5), (_, _, _, _) => { }, s => last = s));
        Assert.Equal((ushort)65535, last);
        VoiceWire.WriteAudioHeader(packet, 0, 0, false);
        Assert.False(VoiceWire.ReadAudio(packet.AsSpan(0, 5), (_, _, _, _) => { }));   // empty without the end flag
        VoiceWire.WriteAudioHeader(packet, 0, 9, false);
        Assert.False(VoiceWire.ReadAudio(packet, (_, _, _, _) => { }));                // more than 8 frames
        byte[] big = new byte[300];
        VoiceWire.WriteAudioHeader(big, 0, 1, false);
        // Byte 5, right after the 5-byte header, is the first frame's length; 201 is over the
        // limit.
        big[5] = 201;
        Assert.False(VoiceWire.ReadAudio(big, (_, _, _, _) => { }));                    // a frame over 200 bytes
        // Four bytes cannot hold the header.
        Assert.False(VoiceWire.ReadAudio(packet.AsSpan(0, 4), (_, _, _, _) => { }));
    }

    [Fact]
    public void HelloCarriesTheRoomCodeAtMost32Characters()
    {
        byte[] packet = new byte[64];
        // WriteHello returns the number of bytes written, and cutting off one byte makes ReadHello
        // return null. A 40-character code is cut to 32, so 35 bytes are written: three more than
        // the characters.
        int n = VoiceWire.WriteHello(packet, "ROOM42");
        Assert.Equal("ROOM42", VoiceWire.ReadHello(packet.AsSpan(0, n)));
        Assert.Null(VoiceWire.ReadHello(packet.AsSpan(0, n - 1)));
        n = VoiceWire.WriteHello(packet, new string('X', 40));
        Assert.Equal(35, n);
        Assert.Equal(32, VoiceWire.ReadHello(packet.AsSpan(0, n))!.Length);
    }

    [Fact]
    public void VoiceFrameSurvivesOpusAndBrokenFramesAreConcealed()
    {
        // Five 20 ms frames of a 440 Hz tone at 16 kHz, 320 samples each, go through the encoder
        // and decoder. The last frame's mean absolute value must be above 1000, well clear of
        // silence.
        var enc = new VoiceEncoder();
        var dec = new VoiceDecoder();
        short[] pcm = new short[320], outPcm = new short[320];
        byte[] packet = new byte[400];
        long energy = 0;
        for (int f = 0; f < 5; f++)
        {
            for (int i = 0; i < 320; i++) pcm[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (f * 320 + i) / 16000.0));
            int n = enc.Encode(pcm, packet);
            Assert.InRange(n, 2, 400);
            Assert.Equal(320, dec.Decode(packet.AsSpan(0, n), outPcm));
            energy = outPcm.Sum(s => (long)Math.Abs((int)s));
        }
        Assert.True(energy / 320 > 1000);
        // A one-byte packet still gives 320 samples, concealed rather than failing.
        Assert.Equal(320, dec.Decode(new byte[1], outPcm));
    }

    [Fact]
    public void VoiceSettingsLoadUpgradeAndSaveEachChange()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // A version 1 file with strangers off, both modes Off and volume 5.
        File.WriteAllText(Path.Combine(dir, VoiceSettings.FileName),
            """{ "Version": 1, "Strangers": false, "Mode": "Off", "OnMode": "Off", "Volume": 5 }""");
        VoiceSettings s = VoiceSettings.Use(dir);
        // Use(null) keeps the current settings instead of loading new ones.
        Assert.Same(s, VoiceSettings.Use(null));
        Assert.True(s.Strangers);                          // version 1 predates strangers on by default
        Assert.Equal(VoiceMode.PushToTalk, s.OnMode);      // never Off
        // A volume of 5 is held to 2.
        Assert.Equal(2f, s.Volume);
        // Turning push to talk off while voice is off changes only the remembered on-mode. SetOn
        // then turns voice on in that open-mic mode.
        s.SetPushToTalk(false);
        Assert.Equal(VoiceMode.Off, s.Mode);               // off stays off, the choice is kept for later
        s.SetOn(true);
        Assert.Equal(VoiceMode.OpenMic, s.Mode);
        s.SetPlayer("123456789012", false);
        // Each setter saved the file, so a fresh Load sees the mode and the per-player switch; a
        // player who was never set reads null.
        VoiceSettings back = VoiceSettings.Load(dir);
        Assert.Equal(VoiceMode.OpenMic, back.Mode);
        Assert.Equal(false, back.Player("123456789012"));
        Assert.Null(back.Player("000000000018"));
        // An unreadable file loads as the defaults, with push to talk.
        File.WriteAllText(Path.Combine(dir, VoiceSettings.FileName), "{ broken");
        Assert.Equal(VoiceMode.PushToTalk, VoiceSettings.Load(dir).Mode);
    }

    // --- online identity, hub client, cloud seal, replay mail ---

    private static readonly RelayStandin Relay = RelayStandin.Start();

    /// <summary>
    /// A distinct restore code for each n: the seed with its first byte replaced by n.
    /// </summary>
    private static string Code(int n) => BackupCodes.Encode([(byte)n, .. Seed[1..]]);

    /// <summary>The identity a data folder holding this restore code gives.</summary>
    private static OnlineIdentity Restore(string code)
    {
        // Writes the code with a trailing newline into a fresh folder and loads it; a code that
        // does not decode gives no identity.
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, OnlineIdentity.FileName), code + "\n");
        return OnlineIdentity.Load(dir);
    }

    /// <summary>
    /// Signs in identity n under the name Pn on device d.
    /// </summary>
    private static Task<OnlineClient> Connect(HubStandin hub, int n) =>
        OnlineClient.ConnectAsync(hub.Uri, Restore(Code(n)), "P" + n, "test", device: "d");

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 100 times, 50 ms apart (about five seconds), then asserts, so a timeout
        // fails while the condition is still false.
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public void RestoreCodeRebuildsTheSameKeyAndFriendCode()
    {
        // The same code typed with spaces and in lower case rebuilds the same key pair, so the
        // public key, the friend code and the derived keys all agree.
        OnlineIdentity a = Restore(Code(1));
        OnlineIdentity b = Restore(Code(1).Replace("-", " ").ToLowerInvariant());
        Assert.Equal(a.PublicKey, b.PublicKey);
        Assert.Equal(FriendCodes.FromKey(a.PublicKey), b.FriendCode);
        Assert.NotEqual(a.FriendCode, Restore(Code(2)).FriendCode);
        Assert.Equal(a.DeriveKey("x"), b.DeriveKey("x"));
        Assert.NotEqual(a.DeriveKey("x"), a.DeriveKey("y"));
        // the hand-written signer makes standard P-256 signatures under the rebuilt key
        using var ec = ECDsa.Create(new ECParameters
            { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = a.PublicKey[1..33], Y = a.PublicKey[33..] } });
        // PublicKey is read as one leading byte followed by 32-byte X and Y halves, the
        // uncompressed point layout. The framework's ECDsa accepts the signature and rejects it
        // after a one-letter change to the message.
        Assert.True(ec.VerifyData("hello"u8.ToArray(), b.Sign("hello"u8), HashAlgorithmName.SHA256));
        Assert.False(ec.VerifyData("hellO"u8.ToArray(), b.Sign("hello"u8), HashAlgorithmName.SHA256));
    }

    [Fact]
    public void NoIdentityWithoutAReadableRestoreCode()
    {
        // No folder, an empty folder, and a code with one symbol changed all give no identity.
        Assert.Null(OnlineIdentity.Load(null));
        Assert.Null(OnlineIdentity.Load(Directory.CreateTempSubdirectory().FullName));
        string code = Code(1);
        Assert.Null(Restore(code[..5] + (code[5] == '7' ? '8' : '7') + code[6..]));
    }

    [Fact]
    public async Task SigningInToTheHubSetsMe()
    {
        // The hub uses the shared relay, and await using disposes the hub when the test ends.
        await using var hub = HubStandin.Start(0, Relay);
        OnlineIdentity id = Restore(Code(1));
        // The trailing tab is gone from Me.Name, and Me.Code is the identity's friend code.
        await using OnlineClient client = await OnlineClient.ConnectAsync(hub.Uri, id, "Samus\t", "test", device: "d");
        Assert.Equal((id.FriendCode, "Samus"), (client.Me.Code, client.Me.Name));
        Assert.True(client.Connected);
        // CloudSaveRules.Supported is expected to be true for this hub.
        Assert.True(CloudSaveRules.Supported(client));
    }

    [Fact]
    public async Task HubRefusalAndOldServerSurfaceAsOnlineException()
    {
        await using var hub = HubStandin.Start(0, Relay);
        // A refusal comes back with the code refused and the reason as its message. A server
        // reporting the old version, asked with cloudOnly, gives old_server.
        hub.Refuse = "banned";
        var e = await Assert.ThrowsAsync<OnlineException>(() => Connect(hub, 1));
        Assert.Equal(("refused", "banned"), (e.Code, e.Message));
        hub.Refuse = null;
        hub.Version = "0.10.0";
        e = await Assert.ThrowsAsync<OnlineException>(() => OnlineClient.ConnectAsync(hub.Uri, Restore(Code(1)), "P", "test", cloudOnly: true));
        Assert.Equal("old_server", e.Code);
    }

    [Fact]
    public async Task RequestsAreAnsweredByIdAndRefusalsThrow()
    {
        await using var hub = HubStandin.Start(0, Relay);
        await using OnlineClient host = await Connect(hub, 1), guest = await Connect(hub, 2);
        // The host takes relay slot 0 on the shared relay's port. The joiner later gets slot 1,
        // and the host sees a MemberEvent for it.
        GameMsg hosted = await host.RequestAsync<GameMsg>(new HostGameReq { Info = new GameInfo { MaxPlayers = 2, Version = "v" } });
        Assert.Equal((0, Relay.EndPoint.Port), (hosted.Relay.Slot, hosted.Relay.Port));
        // two requests in flight at once: each waiter gets its own answer
        Task<GamesMsg> list = guest.RequestAsync<GamesMsg>(new ListGamesReq());
        Task<TurnCredsMsg> turn = guest.RequestAsync<TurnCredsMsg>(new TurnCredsReq());
        Assert.Equal(hosted.Game.Id, Assert.Single((await list).Games).Id);
        Assert.True((await turn).UseRelay);
        GameMsg joined = await guest.RequestAsync<GameMsg>(new JoinGameReq { GameId = hosted.Game.Id, Version = "v" });
        Assert.Equal(1, joined.Relay.Slot);
        await Until(() => host.Events.Any(m => m is MemberEvent { Joined: true, Slot: 1 }));
        // An unknown game id gives no_game, and a reply of a different type from the one asked for
        // gives bad_reply.
        var e = await Assert.ThrowsAsync<OnlineException>(() => guest.RequestAsync<GameMsg>(new JoinGameReq { GameId = "none", Version = "v" }));
        Assert.Equal("no_game", e.Code);
        e = await Assert.ThrowsAsync<OnlineException>(() => guest.RequestAsync<GameMsg>(new TurnUsageReq { Bytes = 1 }));
        Assert.Equal("bad_reply", e.Code);
    }

    [Fact]
    public async Task ChatGoesToTheLogNotTheEventQueue()
    {
        await using var hub = HubStandin.Start(0, Relay);
        await using OnlineClient host = await Connect(hub, 1), guest = await Connect(hub, 2);
        GameMsg hosted = await host.RequestAsync<GameMsg>(new HostGameReq { Info = new GameInfo { MaxPlayers = 2, Version = "v" } });
        await guest.RequestAsync<GameMsg>(new JoinGameReq { GameId = hosted.Game.Id, Version = "v" });
        // The guest hears the chat line through Chat.Added; preset 0 is shown as GG.
        var heard = new TaskCompletionSource<ChatLog.Line>();
        guest.Chat.Added += line => heard.TrySetResult(line);
        await host.RequestAsync<OkMsg>(new ChatReq { Preset = 0 });
        ChatLog.Line got = await heard.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((host.Me.Code, "GG"), (got.Code, got.Shown));
        // No ChatEvent reaches the Events queue.
        Assert.Empty(guest.Events.OfType<ChatEvent>());
    }

    [Fact]
    public async Task LosingTheHubEndsTheConnectionAndRequestsSayDisconnected()
    {
        // Not await using, so the hub can be disposed in the middle of the test.
        var hub = HubStandin.Start(0, Relay);
        await using OnlineClient client = await Connect(hub, 1);
        await hub.DisposeAsync();
        // CloseReason is set once the client notices the hub is gone, and requests after that fail
        // with disconnected.
        await Until(() => client.CloseReason != null);
        Assert.False(client.Connected);
        var e = await Assert.ThrowsAsync<OnlineException>(() => client.RequestAsync<OkMsg>(new LeaveGameReq()));
        Assert.Equal("disconnected", e.Code);
    }

    [Fact]
    public void SealedCloudSaveOpensOnlyForItsOwnFriendCode()
    {
        OnlineIdentity me = Restore(Code(1));
        byte[] plain = "profile"u8.ToArray();
        // The sealed blob is the plaintext plus MinBlob bytes of overhead, and LooksSealed
        // recognises it.
        byte[] blob = CloudSeal.Seal(me, plain);
        Assert.Equal(plain.Length + CloudSaveRules.MinBlob, blob.Length);
        Assert.True(CloudSaveRules.LooksSealed(blob));
        Assert.Equal(plain, CloudSeal.Open(me, blob));
        // Another code's identity, a blob one byte shorter than the overhead, and a flipped last
        // byte all make Open return null.
        Assert.Null(CloudSeal.Open(Restore(Code(2)), blob));
        Assert.Null(CloudSeal.Open(me, blob[..(CloudSaveRules.MinBlob - 1)]));
        blob[^1] ^= 1;
        Assert.Null(CloudSeal.Open(me, blob));
    }

    [Fact]
    public async Task ReplayMailPutThenGetRoundTrips()
    {
        await using var hub = HubStandin.Start(0, Relay);
        await using OnlineClient a = await Connect(hub, 1), b = await Connect(hub, 2);
        // The file starts with ReplayMailRules.Magic, followed by three bytes of body.
        byte[] file = [.. ReplayMailRules.Magic, 1, 2, 3];
        // Sent from a to b: b's waiting list holds one offer with a's code and the same id, the
        // download returns the same bytes, and dropping the offer empties the list.
        ReplaySendMsg sent = await ReplayMail.SendAsync(a, hub.Uri, file, [b.Me.Code], "t", "Battle", "arena", 60, 0);
        ReplayOffer offer = Assert.Single((await ReplayMail.WaitingAsync(b)).Offers);
        Assert.Equal((sent.ReplayId, a.Me.Code), (offer.Id, offer.From.Code));
        Assert.Equal(file, await ReplayMail.DownloadAsync(b, hub.Uri, offer.Id));
        await ReplayMail.DropAsync(b, offer.Id);
        Assert.Empty((await ReplayMail.WaitingAsync(b)).Offers);
    }

    [Fact]
    public async Task ReplayMailRefusesAnOversizeFileAndANeverUploadedOne()
    {
        await using var hub = HubStandin.Start(0, Relay);
        await using OnlineClient a = await Connect(hub, 1), b = await Connect(hub, 2);
        // One byte over MaxBytes is refused with too_big.
        var e = await Assert.ThrowsAsync<OnlineException>(() =>
            ReplayMail.SendAsync(a, hub.Uri, new byte[ReplayMailRules.MaxBytes + 1], [b.Me.Code], "t", "", "", 0, 0));
        Assert.Equal("too_big", e.Code);
        // asked for but never uploaded: the fetch gets no ticket and the server has no file to send
        ReplaySendMsg sent = await a.RequestAsync<ReplaySendMsg>(new ReplaySendReq { To = [b.Me.Code], Bytes = 4 });
        // The send request is made directly, so no file is ever uploaded, and downloading its id
        // fails with download_failed.
        e = await Assert.ThrowsAsync<OnlineException>(() => ReplayMail.DownloadAsync(b, hub.Uri, sent.ReplayId));
        Assert.Equal("download_failed", e.Code);
    }
    // --- voice chat between two machines (VoiceChat waits for OnlineMatch, in Multiplayer/Net) ---

    private sealed class Room(IDatagramTransport transport, string code, params PlayerCard[] members) : IVoiceRoom
    {
        /// <summary>
        /// The room a VoiceChat reads its transport, its own code and the members from; setting
        /// Closed is how a test ends the room.
        /// </summary>
        public IDatagramTransport Transport => transport;
        public string MyCode => code;
        public bool Closed { get; set; }
        public IReadOnlyList<PlayerCard> Members() => members;
    }

    /// <summary>Two machines of one game on the relay stand-in, friends: "A" (Alice) on slot 0 with the given
    /// microphone, "B" on slot 1 with its speakers writing to <c>Played</c>; settings at their defaults (push to talk).</summary>
    private sealed class Voices : IDisposable
    {
        /// <summary>
        /// Each Voices gets its own relay rather than the shared one.
        /// </summary>
        public readonly RelayStandin Relay = RelayStandin.Start();
        public readonly HybridTransport LinkA, LinkB;
        public readonly Room RoomA;
        public readonly VoiceChat A, B;
        public readonly string Played = Path.Combine(Directory.CreateTempSubdirectory().FullName, "voice_out.wav");

        /// <summary>
        /// Points the settings at a fresh folder so both chats start from defaults, and clears
        /// player mutes. Admits ids 31 and 32 to the voice relay on slots 0 and 1, then opens one
        /// relay transport for each. Waits up to two seconds for both transports to report a ping
        /// before building the chats: A has a microphone and no speakers, B has speakers writing
        /// Played and no microphone.
        /// </summary>
        public Voices(Func<IVoiceCapture?> mic)
        {
            VoiceSettings.Use(Directory.CreateTempSubdirectory().FullName);
            PlayerMutes.Use(null);
            Relay.Admit(31, "voice", 0);
            Relay.Admit(32, "voice", 1);
            var (a, b) = (new RelayTransport(Relay.EndPoint, 31, 0), new RelayTransport(Relay.EndPoint, 32, 1));
            (LinkA, LinkB) = (new HybridTransport(a), new HybridTransport(b));
            for (int i = 0; i < 100 && (a.PingMs < 0 || b.PingMs < 0); i++) Thread.Sleep(20);
            A = new VoiceChat(RoomA = new Room(LinkA, "A", new PlayerCard { Code = "B", Name = "Bob", Friend = true }), mic, null);
            B = new VoiceChat(new Room(LinkB, "B", new PlayerCard { Code = "A", Name = "Alice", Friend = true }), null,
                () => new WavVoicePlayback(Played));
        }

        /// <summary>Both have had the other's hello.</summary>
        public bool Met => A.Summary().Contains("slot 1 ") && B.Summary().Contains("slot 0 ");

        /// <summary>
        /// The chats are disposed first, then the links they send over, then the relay.
        /// </summary>
        public void Dispose()
        {
            A.Dispose();
            B.Dispose();
            LinkA.Dispose();
            LinkB.Dispose();
            Relay.Dispose();
        }
    }

    /// <summary>
    /// ms * 16 samples is ms milliseconds at 16 kHz, with an amplitude of 8000.
    /// </summary>
    private static short[] Tone(int ms) => Enumerable.Range(0, ms * 16).Select(i => (short)(Math.Sin(i * 0.2) * 8000)).ToArray();

    /// <summary>The loudest sample the speakers have played so far.</summary>
    private static int Peak(string wav)
    {
        // Opened with FileShare.ReadWrite because playback may still be writing the file. Samples
        // start after the 44-byte WAV header and are read as 16-bit values.
        using var f = new FileStream(wav, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        byte[] b = new byte[f.Length];
        f.ReadExactly(b);
        int peak = 0;
        for (int i = 44; i + 1 < b.Length; i += 2)
            peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(b, i)));
        return peak;
    }

    [Fact]
    public async Task SpeechIsHeardOnTheOtherMachineWhileTheTalkKeyIsHeld()
    {
        // Five seconds of tone, so A has speech to send for as long as the key is held.
        using var v = new Voices(() => new WavVoiceCapture(Tone(5000)));
        await Until(() => v.Met);
        await Task.Delay(300);
        Assert.False(v.A.MicOpen);                          // nobody holds the key: the mic stays shut
        Assert.Equal(0, v.B.PacketsReceived);
        v.A.PushToTalk(true);
        await Until(() => v.B.Speaking("A"));
        // Heard lists the players B hears, each with a name and a flag, which is false here.
        var heard = new List<(string, string, bool)>();
        v.B.Heard(heard);
        Assert.Equal([("A", "Alice", false)], heard);
        await Until(() => Peak(v.Played) > 2000);           // mixed into B's speakers
        v.A.PushToTalk(false);
        await Until(() => !v.B.Speaking("A"));
        // Closing the room is expected to release A's microphone.
        v.RoomA.Closed = true;
        await Until(() => !v.A.MicOpen);                    // a closed room lets the mic go
    }

    [Fact]
    public async Task APlayerTurnedOffIsNotHeardAndBrokenAudioIsCounted()
    {
        using var v = new Voices(() => new WavVoiceCapture(Tone(5000)));
        // Strangers are off and A is turned off for B, so B counts A's packets as not allowed,
        // never plays them, and its speakers stay silent.
        VoiceSettings.Current.SetStrangers(false);
        v.B.SetAllowed("A", false);
        await Until(() => v.Met);
        v.A.PushToTalk(true);
        await Until(() => v.B.NotAllowed >= 5);
        Assert.False(v.B.Speaking("A"));
        Assert.Equal(0, Peak(v.Played));
        v.B.SetAllowed("A", null);                          // back to the friends' default
        await Until(() => v.B.Speaking("A"));
        // A 5-byte header claiming 9 frames is sent raw to slot 1 and counted as one bad packet.
        byte[] bad = new byte[5];
        VoiceWire.WriteAudioHeader(bad, 0, 9, false);       // more frames than a packet carries
        v.LinkA.Send(1, bad);
        await Until(() => v.B.BadPackets == 1);
    }

    [Fact]
    public void VoiceRuleLetsThePlayersOwnSwitchOverrideTheDefaultAndAMuteWin()
    {
        // The order of the rules: strangers off keeps out a non-friend, a per-player switch lets
        // one in, a mute overrides that switch, an empty code is refused even for a friend, and
        // voice mode Off keeps out even a friend.
        VoiceSettings s = VoiceSettings.Use(Directory.CreateTempSubdirectory().FullName);
        PlayerMutes.Use(null);
        s.SetStrangers(false);
        Assert.False(VoiceChat.AllowedFor("S", friend: false));
        Assert.True(VoiceChat.AllowedFor("F", friend: true));
        s.SetPlayer("S", true);
        Assert.True(VoiceChat.AllowedFor("S", friend: false));
        PlayerMutes.Current.SetVoice("S", true);
        Assert.False(VoiceChat.AllowedFor("S", friend: false));
        Assert.False(VoiceChat.AllowedFor("", friend: true));
        s.SetMode(VoiceMode.Off);
        Assert.False(VoiceChat.AllowedFor("F", friend: true));
    }

    [Fact]
    public async Task AMissingOrBrokenMicrophoneIsReported()
    {
        // A capture factory that returns null reports no microphone. A capture whose file is not a
        // WAV reports its own Error and leaves the mic shut.
        using (var v = new Voices(() => null))
        {
            await Until(() => v.Met);
            v.A.PushToTalk(true);
            await Until(() => v.A.CaptureError == "no microphone on this platform");
        }
        string notWav = Path.Combine(Directory.CreateTempSubdirectory().FullName, "mic.wav");
        File.WriteAllText(notWav, "not a wav");
        var mic = new WavVoiceCapture(notWav);
        using (var v = new Voices(() => mic))
        {
            await Until(() => v.Met);
            v.A.PushToTalk(true);
            await Until(() => v.A.CaptureError != null);
            Assert.Equal(mic.Error, v.A.CaptureError);
            Assert.False(v.A.MicOpen);
        }
    }

    // --- the online screen the multiplayer door opens ---

    private static string RomKey => LanSession.RomKeyFor(Paths.MphKey);

    /// <summary>
    /// The frontend on a data folder whose profile is "Sam" with this restore code (none: no identity) and whose
    /// settings file names the hub (and holds the other settings given), its ONLINE pressed; what it asks for lands in <paramref name="asked"/>.
    /// </summary>
    private static RecompMenus OpenOnline(HubStandin hub, string? code, List<FrontendRequest> asked, string settings = "")
    {
        // Builds the data folder: the restore code file when one is given, a license with the
        // profile's name, and a settings file holding the hub address followed by any extra
        // settings text, which must therefore start with a comma. StartVoice sets voice up for
        // that folder, and Down then A selects ONLINE.
        string dir = Directory.CreateTempSubdirectory().FullName;
        if (code != null)
            File.WriteAllText(Path.Combine(dir, OnlineIdentity.FileName), code);
        new HunterLicense { Name = "Sam" }.Save(dir);
        // The $$ raw string makes {{...}} the interpolation, so the JSON braces stay literal.
        File.WriteAllText(Path.Combine(dir, Program.SettingsFile), $$"""{ "Hub": "{{hub.Uri}}"{{settings}} }""");
        var menus = new RecompMenus(FrontendTests.LocalPlayMenu(), dir, RecompSettings.Load(Path.Combine(dir, Program.SettingsFile)))
            { Request = asked.Add };
        Program.StartVoice(dir);
        menus.Input("Down");
        menus.Input("A");
        return menus;
    }

    /// <summary>Frames run until the screen shows the text.</summary>
    private static Task Shown(RecompMenus menus, string text) => Until(() =>
    {
        // Each poll feeds an empty line, so the menus run a frame before the screen is checked.
        menus.Input("");
        return menus.Screen.Contains(text);
    });

    [Fact]
    public async Task GameHostedFromTheOnlineScreenIsJoinedPlayedToItsEndAndCounted()
    {
        await using var hub = HubStandin.Start(0, Relay);
        var asked = new List<FrontendRequest>();
        RecompMenus menus = OpenOnline(hub, Code(1), asked);
        await Shown(menus, "popup: signed in as Sam#1.");
        foreach (string key in new[] { "A", "A", "A", "A" })   // host, battle, its rules, samus
            menus.Input(key);
        await Shown(menus, "hosting Battle in ARENA95");
        // a second machine joins (disposing its match closes its client)
        using OnlineMatch joined = await OnlineMatch.JoinAsync(await Connect(hub, 2), hub.Uri, RomKey, "");
        // The join runs on a worker thread so the test's async loop stays free, and Status
        // explains any failure.
        Assert.True(await Task.Run(() => joined.Net.Join(Hunter.Kanden, "Kan")), joined.Net.Status);
        // voice chat follows the game, on the speakers the start set up in the data folder
        await Until(() => File.Exists(Path.Combine(menus.Multiplayer.ProfileDir, Program.VoiceOutFile)));
        await Shown(menus, "popup: Kan joined.");
        menus.Input("A");                                      // start
        // Menu frames keep running until starting raises a request; its argument is the match
        // setup text, with the host role.
        await Until(() => { menus.Input(""); return asked.Count > 0; });
        Assert.Equal("host", MatchSetupText.NetRole(asked[0].Arg!));
        Assert.True(await Task.Run(() => joined.Net.WaitForStart(5000)));
        Assert.Equal(["Sam", "Kan"], OnlineMatch.Current!.Net.Settings.Players.Select(p => p.Nickname));
        // played to its end, the match is counted though these menus have no results page: no quit penalty is left
        string dir = menus.Multiplayer.ProfileDir;
        // RunMatch plays the match headless from that setup with no input and returns 0. MatchOver
        // then lands on page 25 with one online match counted and no pending loss.
        Assert.Equal(0, Program.RunMatch(asked[0].Arg!, dir, new HeadlessWindow(new StringReader(""), TextWriter.Null), TextWriter.Null));
        menus.MatchOver();
        Assert.StartsWith("page 25", menus.Screen);
        Assert.Equal((1, 0), (menus.Multiplayer.License.OnlineMatches, menus.Multiplayer.License.PendingLosses.Length));
        OnlineMatch.Current.Dispose();
    }

    [Fact]
    public async Task OnlineScreenJoinsAHostedGameAndPlaysItsStart()
    {
        await using var hub = HubStandin.Start(0, Relay);
        using OnlineMatch hosted = await OnlineMatch.HostAsync(await Connect(hub, 2), hub.Uri,
            MatchSetupText.Read("mode=Battle;arena=ARENA95;local=0;tl=60;p=Kanden,0,0,0,0,0,Kan"), RomKey, 4);
        // The other client hosts first from code 2, and the menus join from code 1 by pressing B
        // then A.
        var asked = new List<FrontendRequest>();
        RecompMenus menus = OpenOnline(hub, Code(1), asked);
        await Shown(menus, "popup: signed in as Sam#");
        menus.Input("B");                                      // join
        menus.Input("A");                                      // samus
        await Shown(menus, "popup: in P2's game");
        hosted.Start();
        await Until(() => { menus.Input(""); return asked.Count > 0; });
        Assert.Equal("client", MatchSetupText.NetRole(asked[0].Arg!));
        Assert.Equal([Hunter.Kanden, Hunter.Samus], OnlineMatch.Current!.Net.Settings.Players.Select(p => p.Hunter));
        OnlineMatch.Current.Dispose();
    }

    [Fact]
    public async Task ReplaysSharedThroughTheHubReachTheLibraryOnSignIn()
    {
        await using var hub = HubStandin.Start(0, Relay);
        // The replay is recorded and saved in a separate folder. The friend (code 2) and the same
        // account on another device (code 1) each send it to code 1.
        string replay = ReplayLibrary.Save(Directory.CreateTempSubdirectory().FullName, ReplayTests.Record(), DateTime.Now);
        await using OnlineClient friend = await Connect(hub, 2), otherDevice = await Connect(hub, 1);
        await SharedReplays.SendAsync(friend, hub.Uri, replay, [otherDevice.Me.Code]);
        await SharedReplays.SendAsync(otherDevice, hub.Uri, replay, [otherDevice.Me.Code]);
        var asked = new List<FrontendRequest>();
        RecompMenus menus = OpenOnline(hub, Code(1), asked);
        // Two shares reach code 1, but the notice counts only one.
        await Shown(menus, "1 replays were shared with you");
        string dir = menus.Multiplayer.ProfileDir;
        Assert.Single(ReplayLibrary.Recent(dir));               // this account's own, taken at once
        menus.Input("A");
        await Shown(menus, "the shared replays are in your replays.");
        Assert.Equal("exact", ReplayVerify.Run(ReplayFile.Load(Assert.Single(ReplayLibrary.Shared(dir)))).Verdict[..5]);
        Assert.Empty((await ReplayMail.WaitingAsync(otherDevice)).Offers);
    }

    [Fact]
    public async Task HubStartServesSignInAndTheRelayAtItsPortUntilTheInputEnds()
    {
        // Finds a free port by binding port 0 and stopping the listener, then passes that number
        // to RunHub.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // An anonymous pipe serves as the hub's input; disposing its writing end ends the input,
        // which is expected to stop the hub with exit code 0.
        var input = new System.IO.Pipes.AnonymousPipeServerStream(System.IO.Pipes.PipeDirection.Out);
        var reader = new StreamReader(new System.IO.Pipes.AnonymousPipeClientStream(System.IO.Pipes.PipeDirection.In, input.ClientSafePipeHandle));
        var printed = new StringWriter();
        Task<int> run = Task.Run(() => Program.RunHub($"{port}", reader, TextWriter.Synchronized(printed)));
        await Until(() => printed.ToString().Contains($"hub: ws://127.0.0.1:{port}/"));
        var hub = new Uri($"ws://127.0.0.1:{port}/");
        await using (OnlineClient client = await OnlineClient.ConnectAsync(hub, Restore(Code(1)), "P", "test", device: "d"))
        {
            GameMsg hosted = await client.RequestAsync<GameMsg>(new HostGameReq { Info = new GameInfo { MaxPlayers = 2, Version = "v" } });
            // The relay is served on the same port as the hub.
            Assert.Equal(port, hosted.Relay.Port);
        }
        input.Dispose();
        Assert.Equal(0, await run);
        // After shutdown, a new connection fails.
        await Assert.ThrowsAnyAsync<Exception>(() => OnlineClient.ConnectAsync(hub, Restore(Code(1)), "P", "test", device: "d"));
    }

    [Fact]
    public async Task CloudSaveIsPutAndAFreshDataFolderWithTheSameCodeGetsItBackAtSignIn()
    {
        await using var hub = HubStandin.Start(0, Relay);
        // The extra settings text turns CloudSave on.
        RecompMenus played = OpenOnline(hub, Code(3), [], """, "CloudSave": true""");
        await Shown(played, "popup: signed in as Sam#");
        played.Multiplayer.License.OnlineMatches = 1;
        played.Multiplayer.License.Save(played.Multiplayer.ProfileDir);
        CloudSync.Current!.Push("match");                   // what counting a match does
        await using OnlineClient other = await Connect(hub, 3);
        // Another client on the same code polls CloudGetReq until the revision leaves 0, so the
        // upload is known to be stored before a fresh folder signs in.
        for (int i = 0; i < 100 && (await other.RequestAsync<CloudSaveMsg>(new CloudGetReq())).Rev == 0; i++)
            await Task.Delay(50);
        RecompMenus fresh = OpenOnline(hub, Code(3), [], """, "CloudSave": true""");
        await Shown(fresh, "your cloud save is in.");
        Assert.Equal(1, fresh.Multiplayer.License.OnlineMatches);
        Assert.Equal(1, HunterLicense.Load(fresh.Multiplayer.ProfileDir).OnlineMatches);
        // Reopening ONLINE on the device that uploaded the save brings the same save back, and the
        // match count stays at 1 instead of doubling.
        played.Multiplayer.OpenOnline!(played.Menu);           // the device that put it takes its own pack: counted once
        await Shown(played, "your cloud save is in.");
        Assert.Equal(1, played.Multiplayer.License.OnlineMatches);
    }

    [Fact]
    public async Task TalkKeyLinesHoldAndLetGoOfThePushToTalkLine()
    {
        await using var hub = HubStandin.Start(0, Relay);
        // The folder holds the door menu data so RunFrontend can start; a hosted match then sets
        // OnlineMatch.Current, and voice chat follows it.
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "menus"));
        File.WriteAllBytes(Path.Combine(dir, MenuFile.DataFile), FrontendTests.DoorMenuData());
        Program.StartVoice(dir);
        OnlineMatch.Current = await OnlineMatch.HostAsync(await Connect(hub, 2), hub.Uri,
            MatchSetupText.Read("mode=Battle;arena=ARENA95;local=0;tl=60;p=Kanden,0,0,0,0,0,Kan"), RomKey, 4);
        await Until(() => VoiceChat.Current != null);
        // Runs the frontend for one input line and reports whether push to talk is held
        // afterwards.
        bool Held(string line)
        {
            Program.RunFrontend(dir, new RecompSettings(), new HeadlessWindow(new StringReader(line), TextWriter.Null), TextWriter.Null);
            return VoiceChat.Current!.PushToTalkHeld;
        }
        Assert.True(Held("Talk down"));
        Assert.False(Held("Talk up"));
        OnlineMatch.Current.Dispose();
    }

    [Fact]
    public async Task SharingAReplayWhileSignedInSendsItToTheTypedFriendCode()
    {
        await using var hub = HubStandin.Start(0, Relay);
        RecompMenus menus = OpenOnline(hub, Code(1), []);
        await Shown(menus, "popup: signed in as Sam#");
        // A replay in the profile's own folder, for the REPLAYS screen to offer.
        ReplayLibrary.Save(menus.Multiplayer.ProfileDir, ReplayTests.Record(), DateTime.Now);
        await using OnlineClient friend = await Connect(hub, 2);
        menus.Multiplayer.OpenReplays!(menus.Menu);         // the door's REPLAYS
        // These three keys bring up the prompt for sending the replay.
        foreach (string key in new[] { "A", "Left", "Left" })
            menus.Input(key);
        Assert.EndsWith("send it to a friend? [YES NO]", menus.Screen);
        menus.Input("A");
        // Each character of the formatted friend code, dashes included, is typed on the name
        // keyboard, followed by Enter.
        foreach (string key in FriendCodes.Format(friend.Me.Code).Select(c => c.ToString()).Append("Enter"))
            menus.Input(key);   // on the name keyboard
        Assert.EndsWith($"popup: sent to {FriendCodes.Format(friend.Me.Code)}. [OK]", menus.Screen);
        // The friend sees one offer, from the profile's name.
        Assert.Equal("Sam", Assert.Single((await ReplayMail.WaitingAsync(friend)).Offers).From.Name);
    }

    [Fact]
    public async Task OnlineScreenShowsTheHubsRefusalAndAProfileWithoutIdentity()
    {
        await using var hub = HubStandin.Start(0, Relay);
        // The refusal appears as a popup. A profile without a restore code is told it has no
        // identity, and no match is left current.
        hub.Refuse = "banned";
        var asked = new List<FrontendRequest>();
        await Shown(OpenOnline(hub, Code(1), asked), "popup: banned [OK]");
        Assert.Contains("popup: this profile has no online identity.", OpenOnline(hub, null, asked).Screen);
        Assert.Null(OnlineMatch.Current);
    }
}
