using System.Buffers.Binary;
using MphRecomp.Import.Disc;

namespace MphRecomp.Import.Switch;

public static class SwitchGame
{
    // Unknown is a file that simply isn't either of these kinds of game file.
    public static SwitchFileFormat Detect(Stream s) => SwitchPackage.Detect(s);

    // Opens a game file and, if given, its update file as one RomFS.
    public static SwitchRomFs Open(string path, SwitchKeys keys, string? updatePath = null, bool verify = false, bool baseOnly = false)
    {
        FileStream OpenFile(string p) => new(p, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.RandomAccess);
        var file = OpenFile(path);
        FileStream? update = null;
        try
        {
            update = updatePath != null ? OpenFile(updatePath) : null;
            return Open(file, keys, update, verify, leaveOpen: false, baseOnly: baseOnly);
        }
        catch
        {
            file.Dispose();
            update?.Dispose();
            throw;
        }
    }

    // The base program is the lowest content index (largest section if it ties); its patch comes from the update file when given, else from the game file itself unless `baseOnly`.
    public static SwitchRomFs Open(Stream game, SwitchKeys keys, Stream? update = null, bool verify = false, bool leaveOpen = true, bool baseOnly = false)
    {
        List<SwitchPackage> packages = new();
        try
        {
            var basePkg = new SwitchPackage(game, keys, leaveOpen);
            packages.Add(basePkg);
            SwitchPackage? updatePkg = null;
            if (update != null)
            {
                updatePkg = new SwitchPackage(update, keys, leaveOpen);
                packages.Add(updatePkg);
            }
            var bnca = (from p in Programs(basePkg) where !p.Item2.IsPatch select p)
                .OrderBy(p => p.Item1.ContentIndex).ThenByDescending(p => p.Item2.Size)
                .Cast<(Nca, NcaSection)?>().FirstOrDefault()
                ?? throw new InvalidDataException(Programs(basePkg).Any()
                    ? "this file is an update; give the game itself (and the update as its update)"
                    : basePkg.Ncas.Any(n => n.ContentType == NcaContentType.Program)
                    ? "this game has no RomFS (its data is inside its program)"
                    : "this file holds no game program (a DLC or a damaged dump?)");
            var f = bnca.Item2;

            // An update's program id differs from the base's only in bit 11.
            var app = bnca.Item1.ProgramId & ~0x800UL;
            bool Matches((Nca, NcaSection) p) =>
                (p.Item1.ProgramId & ~0x800UL) == app && p.Item1.ContentIndex == bnca.Item1.ContentIndex;
            var bpatch = updatePkg != null
                ? Programs(updatePkg).Where(p => p.Item2.IsPatch).ToList() is { Count: > 0 } up
                    ? up.Where(Matches).Cast<(Nca, NcaSection)?>().FirstOrDefault()
                    ?? throw new InvalidDataException(
                        $"the update is for another game ({up[0].Item1.ProgramId:X16}, not {bnca.Item1.ProgramId:X16})")
                    : throw new InvalidDataException(
                        "the update file holds no update program (is it the game itself, or a DLC?)")
                : baseOnly ? null : Programs(basePkg).Where(p => p.Item2.IsPatch && Matches(p)).Cast<(Nca, NcaSection)?>().FirstOrDefault();
            var inner = bnca.Item1.OpenSection(f);
            var owner = new Owner(packages);
            if (bpatch is { } patch)
            {
                var (pnca, u) = patch;
                return new SwitchRomFs(new PatchedSection(inner, (CtrBlob)pnca.OpenSection(u), u), u.HashData,
                    bnca.Item1.ProgramId, patched: true, verify: verify, owner: owner);
            }
            return new SwitchRomFs(inner, f.HashData, bnca.Item1.ProgramId, patched: false, verify: verify,
                owner: owner);
            
        }
        catch
        {
            foreach (var p in packages)
            {
                p.Dispose();
            }
            throw;
        }
    }

    private static IEnumerable<(Nca, NcaSection)> Programs(SwitchPackage pkg)
    {
        foreach (var n in pkg.Ncas)
        {
            if (n.ContentType != NcaContentType.Program)
            {
                continue;
            }
            foreach (var s in n.Sections)
            {
                if (s is
                    {
                        IsRomFs: true, HashType: NcaHashType.None or NcaHashType.HierarchicalIntegrity,
                    })
                {
                    yield return (n, s);
                }
            }
        }
    }

    private sealed class Owner(List<SwitchPackage> pkgs) : IDisposable
    {
        public void Dispose()
        {
            foreach (var p in pkgs)
            {
                p.Dispose();
            }
        }
    }

    public static readonly string[] Extensions = [".xci", ".nsp"];
}
