using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using MphRecomp.Import.Switch;
using Xunit;

namespace MphRecomp.Tests;

public class ImportTests
{
    // Switch game files: the test's own random keys, and a one-NCA NSP built and encrypted with them.
    static readonly byte[] HeaderKey = RandomNumberGenerator.GetBytes(32);
    static readonly byte[] AreaKey = RandomNumberGenerator.GetBytes(16);
    static readonly byte[] TitleKek = RandomNumberGenerator.GetBytes(16);
    const string Text = "hello from the romfs";

    [Fact]
    public void NspRomFsFileIsReadWithTheUsersKeys()
    {
        using var rom = SwitchGame.Open(Nsp(), Keys(), verify: true);
        Assert.Equal(Text, Encoding.ASCII.GetString(rom.ReadFile("sub/hello.txt")));
        using var s = rom.OpenRead("SUB/hello.txt");
        Assert.Equal(Text, new StreamReader(s).ReadToEnd());
    }

    [Fact]
    public void TicketTitleKeyDecryptsTheRomFs()
    {
        using var rom = SwitchGame.Open(Nsp(ticket: true), Keys(), verify: true);
        Assert.Equal(Text, Encoding.ASCII.GetString(rom.ReadFile("sub/hello.txt")));
    }

    [Fact]
    public void MissingKeyAreaKeyNamesTheSystemVersion()
    {
        var e = Assert.Throws<SwitchKeyRequiredException>(() => SwitchGame.Open(Nsp(), Keys(area: false)));
        Assert.Equal("1.0.0", e.Firmware);
    }

    [Fact]
    public void KeysWithoutHeaderKeyAreRefused()
    {
        var e = Assert.Throws<SwitchKeyRequiredException>(() => SwitchGame.Open(Nsp(), Keys(header: false)));
        Assert.Null(e.Firmware);
    }

    [Fact]
    public void WrongHeaderKeyDoesNotDecryptTheNca() =>
        Assert.Throws<SwitchKeyRequiredException>(() => SwitchGame.Open(Nsp(), Keys(headerKey: RandomNumberGenerator.GetBytes(32))));

    [Fact]
    public void FileWithoutPartitionMagicIsRefused()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "x.nsp");
        File.WriteAllBytes(path, new byte[1024]);
        Assert.Throws<InvalidDataException>(() => SwitchGame.Open(path, Keys()));
    }

    [Fact]
    public void DamagedRomFsBlockFailsVerification() =>
        Assert.Throws<InvalidDataException>(() => SwitchGame.Open(Nsp(ctr: false, damage: true), Keys(), verify: true).ReadFile("sub/hello.txt"));

    static SwitchKeys Keys(bool header = true, bool area = true, byte[] headerKey = null)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "prod.keys");
        File.WriteAllText(path, (header ? $"header_key = {Convert.ToHexStringLower(headerKey ?? HeaderKey)}\n" : "")
            + (area ? $"key_area_key_application_00 = {Convert.ToHexStringLower(AreaKey)}\n" : "")
            + $"titlekek_00 = {Convert.ToHexStringLower(TitleKek)}\n");
        return SwitchKeys.FromFile(path);
    }

    static void U32(byte[] b, int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o), v);
    static void U64(byte[] b, int o, ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(o), v);

    static byte[] Ecb(byte[] key, byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptEcb(data, PaddingMode.None);
    }

    // A RomFS: root -> "sub" -> "hello.txt".
    static byte[] RomFs()
    {
        var r = new byte[0x100 + Text.Length];
        U64(r, 0, 0x50);
        U64(r, 24, 0x50); U64(r, 32, 52);          // directory table
        U64(r, 56, 0x84); U64(r, 64, 44);          // file table
        U64(r, 72, 0x100);                         // file data
        foreach (int o in new[] { 0x54, 0x5C, 0x60, 0x6C, 0x70, 0x78, 0x88, 0x9C }) U32(r, o, 0xFFFFFFFF);
        U32(r, 0x58, 0x18);                        // root's first child directory
        U32(r, 0x7C, 3); "sub"u8.CopyTo(r.AsSpan(0x80));
        U32(r, 0x84, 0x18); U64(r, 0x8C, 0); U64(r, 0x94, (ulong)Text.Length);
        U32(r, 0xA0, 9); "hello.txt"u8.CopyTo(r.AsSpan(0xA4));
        Encoding.ASCII.GetBytes(Text).CopyTo(r, 0x100);
        return r;
    }

    // An NSP (PFS0) holding one program NCA whose RomFS section has a two-level IVFC tree.
    static string Nsp(bool ctr = true, bool ticket = false, bool damage = false)
    {
        byte[] romfs = RomFs();
        int blocks = (romfs.Length + 0x1FF) / 0x200;
        var section = new byte[0x200 + blocks * 0x200];
        romfs.CopyTo(section, 0x200);
        for (int b = 0; b < blocks; b++)
            SHA256.HashData(section.AsSpan(0x200 + b * 0x200, 0x200)).CopyTo(section, b * 32);
        if (damage) section[0x300] ^= 1;

        var h = new byte[0xC00];
        "NCA3"u8.CopyTo(h.AsSpan(0x200));
        U32(h, 0x240, 6); U32(h, 0x244, (uint)(6 + section.Length / 0x200));
        byte[] fs = new byte[0x200];
        fs[3] = 3; fs[4] = (byte)(ctr ? 3 : 1);    // HierarchicalIntegrity, AesCtr or None
        "IVFC"u8.CopyTo(fs.AsSpan(8)); U32(fs, 8 + 12, 3);
        U64(fs, 8 + 24, (ulong)blocks * 32); U32(fs, 8 + 32, 9);
        U64(fs, 8 + 40, 0x200); U64(fs, 8 + 48, (ulong)romfs.Length); U32(fs, 8 + 56, 9);
        SHA256.HashData(section.AsSpan(0, blocks * 32)).CopyTo(fs, 8 + 192);
        ulong upperIv = BinaryPrimitives.ReadUInt64LittleEndian(RandomNumberGenerator.GetBytes(8));
        U64(fs, 0x140, upperIv);
        fs.CopyTo(h, 0x400);
        SHA256.HashData(fs).CopyTo(h, 0x280);
        byte[] sectionKey = RandomNumberGenerator.GetBytes(16);
        var area = new byte[0x40];
        sectionKey.CopyTo(area, 0x20);
        Ecb(AreaKey, area).CopyTo(h, 0x300);
        byte[] rightsId = RandomNumberGenerator.GetBytes(16);
        if (ticket) rightsId.CopyTo(h, 0x230);
        XtsEncrypt(h);

        if (ctr)
            for (int b = 0; b < section.Length / 16; b++)
            {
                var counter = new byte[16];
                BinaryPrimitives.WriteUInt64BigEndian(counter, upperIv);
                BinaryPrimitives.WriteUInt64BigEndian(counter.AsSpan(8), (ulong)(0xC00 / 16 + b));
                byte[] ks = Ecb(sectionKey, counter);
                for (int i = 0; i < 16; i++) section[b * 16 + i] ^= ks[i];
            }

        var files = new List<(string, byte[])>();
        if (ticket)
        {
            var t = new byte[0x2C0];
            U32(t, 0, 0x010004);                   // RSA-2048 signed: the rights block starts at 0x140
            Ecb(TitleKek, sectionKey).CopyTo(t, 0x140 + 0x40);
            rightsId.CopyTo(t, 0x140 + 0x160);
            files.Add(("t.tik", t));
        }
        files.Add(("p.nca", [.. h, .. section]));
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "game.nsp");
        File.WriteAllBytes(path, Pfs0(files));
        return path;
    }

    // The Switch's AES-XTS: 0x200-byte sectors from 0, the sector number big-endian in the tweak.
    static void XtsEncrypt(byte[] data)
    {
        for (int sector = 0; sector < data.Length / 0x200; sector++)
        {
            var tweak = new byte[16];
            BinaryPrimitives.WriteInt64BigEndian(tweak.AsSpan(8), sector);
            var t = BinaryPrimitives.ReadUInt128LittleEndian(Ecb(HeaderKey[16..], tweak));
            for (int o = sector * 0x200; o < (sector + 1) * 0x200; o += 16)
            {
                var block = data[o..(o + 16)];
                var tb = new byte[16];
                BinaryPrimitives.WriteUInt128LittleEndian(tb, t);
                for (int i = 0; i < 16; i++) block[i] ^= tb[i];
                block = Ecb(HeaderKey[..16], block);
                for (int i = 0; i < 16; i++) data[o + i] = (byte)(block[i] ^ tb[i]);
                t = (t << 1) ^ ((t >> 127) * 0x87);
            }
        }
    }

    static byte[] Pfs0(List<(string Name, byte[] Data)> files)
    {
        var names = new MemoryStream();
        var table = new MemoryStream();
        var data = new MemoryStream();
        foreach (var (name, bytes) in files)
        {
            var e = new byte[0x18];
            U64(e, 0, (ulong)data.Length); U64(e, 8, (ulong)bytes.Length); U32(e, 0x10, (uint)names.Length);
            table.Write(e);
            names.Write(Encoding.ASCII.GetBytes(name + "\0"));
            data.Write(bytes);
        }
        var head = new byte[0x10];
        "PFS0"u8.CopyTo(head);
        U32(head, 4, (uint)files.Count); U32(head, 8, (uint)names.Length);
        return [.. head, .. table.ToArray(), .. names.ToArray(), .. data.ToArray()];
    }
}
