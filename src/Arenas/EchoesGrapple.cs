using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MphRead;
using MphRead.Entities;
using MphRecomp.Config;
using MphRecomp.Import;
using MphRecomp.Import.Effects;
using MphRecomp.Import.Retro;
using static MphRecomp.Import.Retro.Mrea;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

// Grapple points in the custom arena rooms in multiplayer. Each one comes from a room's GRAP
// script object, paired with a nearby "Grapple Point Actor" ring, and carries its own grapple
// settings. The beam's look (effects, textures and sounds) is read from the game's paks.
public static class EchoesGrapple
{
    // Whether an arena's grapple points are used at all.
    public static bool Enabled { get; set; } = true;

    // The property ids of the grapple info structure, then of the values it holds.
    public const uint GrappleInfoId = 0x6A28_72D8;
    public const uint LengthId = 0x7A79_7E4F;
    public const uint AttachLengthId = 0x1D85_2415;
    public const uint SpringConstantId = 0xFDF5_CB82;
    public const uint SpringLengthId = 0x2EC2_54E3;
    public const uint SpringTardisId = 0x987F_68C7;
    public const uint SwingForceId = 0x1A6B_49AB;
    public const uint SwingMaxForceId = 0x1E51_24D4;
    public const uint ArcAngleId = 0x450E_A130;
    public const uint TurnAngleId = 0x55F2_BC8F;
    public const uint CameraPitchId = 0xF12B_ACE9;
    public const uint CameraMaxPitchId = 0xF9E4_5827;
    public const uint ConstrainToAxisId = 0x11B6_A17A;

    // The name of the script objects a grapple point is paired with.
    public const string RingName = "Grapple Point Actor";

    // The folder and the manifest the beam look is written to.
    public const string FxDir = "grapple_fx";
    public const string LookFile = "grapple.json";

    // Every GRAP object in an .mrea's script list, with the values of its grapple info
    // structure (or their defaults), each taken with the nearest ring closer than 3 units.
    public static List<GrappleSpot> Read(List<ScriptObject> scripts, Func<float, float, float, Vector3> map)
    {
        // Rings are gathered once per call, so every GRAP object is matched against the same list
        // and two spots may share one ring.
        var rings = scripts.Where(o => o.Name == RingName).ToList();
        var spots = new List<GrappleSpot>();
        foreach (ScriptObject grap in scripts.Where(o => o.Type == "GRAP"))
        {
            Property info = grap.Root.Find(GrappleInfoId);
            // Pos is mapped into the room, while Echoes below keeps the script's own coordinates.
            Vector3 pos = map(grap.Transform[0], grap.Transform[1], grap.Transform[2]);
            // Distances are measured on the unmapped script transforms, so the 3-unit limit is in
            // script units. OrderBy is stable, so at equal distance the ring listed first in the
            // scripts wins.
            ScriptObject ring = rings
                .Select(r => (r, d: Distance(r.Transform, grap.Transform)))
                .Where(x => x.d < 3f)
                .OrderBy(x => x.d)
                .Select(x => x.r)
                .FirstOrDefault();
            Vector3? ringPos = ring is { } rn
                ? map(rn.Transform[0], rn.Transform[1], rn.Transform[2])
                : null;
            // A property that is absent, or whose data is shorter than 4 bytes, yields the
            // fallback. With no grapple info structure at all, every value is its default.
            float Get(uint id, float fallback)
            {
                Property p = info?.Find(id);
                return p is { Data: { Length: >= 4 } } ? p.F32 : fallback;
            }
            spots.Add(new GrappleSpot
            {
                Id = grap.Id,
                Name = grap.Name,
                Active = grap.Active,
                Layer = grap.Layer,
                Pos = R3(pos),
                Echoes = new[] { grap.Transform[0], grap.Transform[1], grap.Transform[2] },
                Ring = ringPos is { } rp ? R3(rp) : null,
                RingId = ring?.Id,
                Length = Get(LengthId, 10f),
                AttachLength = Get(AttachLengthId, 10f),
                SpringConstant = Get(SpringConstantId, 1f),
                SpringLength = Get(SpringLengthId, 1f),
                SpringTardis = Get(SpringTardisId, 1f),
                SwingForce = Get(SwingForceId, 1f),
                SwingMaxForce = Get(SwingMaxForceId, 1f),
                ArcAngle = Get(ArcAngleId, 45f),
                TurnAngle = Get(TurnAngleId, 90f),
                CameraPitch = Get(CameraPitchId, 0f),
                CameraMaxPitch = Get(CameraMaxPitchId, 0f),
                ConstrainToAxis = info?.Find(ConstrainToAxisId)?.Bool == true,
            });
        }

        return spots;
    }

    /// <summary>
    /// Rounds each axis to 4 decimals, e.g. 1.234567 becomes 1.2346, so the stored positions stay
    /// short.
    /// </summary>
    static float[] R3(Vector3 v) => new[] { MathF.Round(v.X, 4), MathF.Round(v.Y, 4), MathF.Round(v.Z, 4) };

    // The ids of the spots to keep, per room key. A room absent from it keeps every spot.
    public static readonly Dictionary<string, uint[]> Real = new();

    // Which spots a room ships: null when it has no active spot or none of them is kept,
    // the kept spots otherwise.
    public static List<GrappleSpot> Import(string key, List<ScriptObject> scripts,
        Func<float, float, float, Vector3> map, List<string> notes)
    {
        // Inactive spots are dropped before the filter, so Real can never bring one back.
        List<GrappleSpot> all = Read(scripts, map).Where(s => s.Active).ToList();
        if (all.Count == 0)
        {
            return null;
        }

        // An id in Real that matches no active spot is ignored. A room listed in Real whose ids
        // match nothing ends up with an empty list.
        List<GrappleSpot> spots = Real.TryGetValue(key, out uint[] ids)
            ? all.Where(s => ids.Contains(s.Id)).ToList()
            : all;
        // The note is written before the null check, so a room whose spots are all left out still
        // records them.
        notes.Add($"{spots.Count} grapple point(s): "
                  + string.Join(", ", spots.Select(s => $"{s.Id:x8} at {s.Pos[0]:0.00} {s.Pos[1]:0.00} {s.Pos[2]:0.00}"))
                  + (spots.Count < all.Count
                     ? $" ({all.Count - spots.Count} left out: "
                       + string.Join(", ", all.Except(spots).Select(s => $"{s.Id:x8}")) + ")"
                     : ""));
        // An empty result becomes null, matching the case of a room with no active spot.
        return spots.Count == 0 ? null : spots;
    }

    // ---- the beam look: its effects in SamGunFx.pak, and its sounds in AudioGrp.pak ----
    private static readonly (string Name, uint Id)[] FxIds =
    {
        ("claw", 0xD5A18910), ("hit", 0xCFC222B0), ("muzzle", 0x2CC7F7F5), ("segment", 0x87C0BDB2), ("swoosh", 0xED0F768F),
    };

    // The sounds rendered from the grapple group; a looping one keeps only its loop.
    private static readonly (string Role, uint Id, bool Loop)[] SoundIds =
    {
        ("fire", 0x258A, false),
        ("loop", 0x2589, true),
    };

    private const uint SoundLookup = 0xB7C1B3A7u;
    private const uint SoundGroup = 0x67FB1C2Eu;

    // The file name a sound of the given role is written to.
    public static string SoundFile(string role) => "grapple_" + role + ".wav";

    // Writes the effects' raw files (and the ones they depend on), their textures as PNGs and
    // the sounds as WAVs into FxDir, with the manifest in LookFile. Whatever was there before
    // is removed; null when nothing is wanted or there is no SamGunFx.pak.
    internal static GrappleLook ImportLook(Pak gunFx, Pak audio, string hdDir, List<string> notes, bool any)
    {
        // Old output is removed before any early return, so a run that wants nothing or lacks
        // SamGunFx.pak leaves no stale files or manifest. LoadLook then returns null.
        string dir = Path.Combine(hdDir, FxDir);
        string file = Path.Combine(hdDir, LookFile);
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }

        if (File.Exists(file))
        {
            File.Delete(file);
        }

        if (!any)
        {
            return null;
        }

        if (gunFx == null)
        {
            notes.Add("grapple beam: no SamGunFx.pak; no beam look");
            return null;
        }

        Directory.CreateDirectory(dir);
        var look = new GrappleLook();
        // Each id is processed once, which stops shared or circular dependencies from being
        // written or followed twice.
        var done = new HashSet<uint>();
        // Sorted, so textures are decoded once each, in ascending id order, after every effect has
        // been walked.
        var wantedTextures = new SortedSet<uint>();
        var queue = new Queue<uint>();
        foreach ((string name, uint id) in FxIds)
        {
            if (!gunFx.Contains(id))
            {
                notes.Add($"grapple beam: {name} ({id:x8}) not in SamGunFx.pak");
                continue;
            }

            look.Fx[name] = new GrappleFx { Kind = gunFx.TypeOf(id).ToLowerInvariant(), Id = id };
            queue.Enqueue(id);
        }

        var missing = new List<uint>();
        while (queue.Count > 0)
        {
            uint id = queue.Dequeue();
            // Duplicates are dropped here at dequeue rather than at enqueue, so an id may sit in
            // the queue more than once.
            if (!done.Add(id))
            {
                continue;
            }

            // Ids the effects refer to but the pak lacks are only reported, and they don't count
            // as files.
            if (!gunFx.Contains(id))
            {
                missing.Add(id);
                continue;
            }

            string type = gunFx.TypeOf(id);
            // Only these three types are written and followed. Any other id is marked done and
            // skipped.
            if (type is not ("PART" or "ELSC" or "SWHC"))
            {
                continue;
            }

            byte[] data = gunFx.Get(id);
            // A SWHC contributes at most its texture. A texture id of 0 or uint.MaxValue means it
            // has none.
            IEnumerable<(string Type, uint Id)> deps = type switch
            {
                "PART" => Part.Load(data, false, true).Dependencies(),
                "ELSC" => Elsc.Load(data, false).Dependencies(),
                _ => Part.Swoosh.Load(data, false).Texture is { } tex and not 0 and not uint.MaxValue
                    ? new[] { ("TXTR", tex) }
                    : Array.Empty<(string, uint)>(),
            };
            // Named by the 8-digit hex id and the lower-cased type, e.g. d5a18910.part.
            File.WriteAllBytes(Path.Combine(dir, $"{id:x8}.{type.ToLowerInvariant()}"), data);
            foreach ((string t, uint d) in deps)
            {
                // Ids of 0 or uint.MaxValue stand for no reference and are never followed.
                if (d is 0 or uint.MaxValue)
                {
                    continue;
                }

                if (t == "TXTR")
                {
                    wantedTextures.Add(d);
                }
                else if (t is "PART" or "ELSC" or "SWHC")
                {
                    // Only effect types are followed. Other dependency types are neither written
                    // nor reported.
                    queue.Enqueue(d);
                }
            }
        }

        int textures = 0;
        foreach (uint id in wantedTextures)
        {
            if (!gunFx.Contains(id))
            {
                continue;
            }

            byte[] txtr = gunFx.Get(id);
            // Format 9 takes the HyperFx path, and every other format takes Txtr.Decode. A null
            // result from either means the texture is skipped with a note.
            byte[] rgba = Txtr.Header(txtr).Format == 9
                ? HyperFx.Rgba8(txtr, out int tw, out int th)
                : Txtr.Decode(txtr, out _, out tw, out th);
            if (rgba == null)
            {
                notes.Add($"grapple beam: texture {id:x8} (format {Txtr.Header(txtr).Format}) not decoded");
                continue;
            }

            PngOut.Write(Path.Combine(dir, $"{id:x8}.png"), rgba, tw, th);
            textures++;
        }

        // The file count is every id visited minus the missing ones, and it includes ids of other
        // types that were skipped.
        notes.Add($"grapple beam: {look.Fx.Count} effects ({string.Join(", ", look.Fx.Keys)}), "
                  + $"{done.Count - missing.Count} files, {textures} textures"
                  + (missing.Count > 0
                      ? "; not in the pak: " + string.Join(", ", missing.Select(id => $"{id:x8}"))
                      : ""));

        // Both the lookup table and the group are needed. Without either, the manifest still gets
        // written, only with no sounds.
        if (audio == null || !audio.Contains(SoundLookup) || !audio.Contains(SoundGroup))
        {
            notes.Add("grapple sounds: no AudioGrp.pak (or its grapple group); none written");
        }
        else
        {
            short[] lookup = MusyX.Lookup(audio.Get(SoundLookup));
            var group = Agsc.Parse(audio.Get(SoundGroup));
            foreach ((string role, uint soundId, bool loops) in SoundIds)
            {
                // A negative index means the sound id has no translation, so nothing is rendered
                // for it.
                int sfx = MusyX.Translate(lookup, soundId);
                Agsc.Rendered rendered = sfx >= 0 ? group.Render((ushort)sfx) : null;
                // A looping sound is judged by its loop part alone, and an empty buffer counts as
                // not rendered.
                if (rendered == null || (loops ? rendered.Loop : rendered.Pcm).Length == 0)
                {
                    notes.Add($"grapple sounds: {role} ({soundId:x4}, sfx {sfx}) not rendered");
                    continue;
                }

                short[] pcm = loops ? rendered.Loop : rendered.Pcm;
                MusyX.WriteWav(Path.Combine(dir, SoundFile(role)), pcm, rendered.Rate);
                // Seconds is sample count over rate, rounded to 3 decimals, e.g. 22050 samples at
                // 32000 Hz gives 0.689.
                look.Sounds.Add(new GrappleSound
                {
                    Role = role, Id = soundId, Sfx = sfx, Loop = loops,
                    Seconds = MathF.Round((float)pcm.Length / rendered.Rate, 3),
                });
            }

            notes.Add("grapple sounds: " + string.Join(", ",
                look.Sounds.Select(s => $"{s.Role} (sfx {s.Sfx}, {s.Seconds:0.00} s)")));
        }

        // The manifest is written last, so it exists only for a run that got this far.
        File.WriteAllText(file, JsonSerializer.Serialize(look));
        return look;
    }

    // The look a client reads back out of a manifest, null when there is none.
    public static GrappleLook LoadLook(string hdDir)
    {
        string file = Path.Combine(hdDir, LookFile);
        if (!File.Exists(file))
        {
            return null;
        }

        // A manifest that can't be read or parsed counts as absent.
        try
        {
            return JsonSerializer.Deserialize<GrappleLook>(File.ReadAllText(file));
        }
        catch (Exception)
        {
            return null;
        }
    }

    // The spots per room: the arena's own (SetRoom) and ones set directly (SetRoomSpots, null
    // or empty clears them), which come first.
    static readonly Dictionary<int, GrappleSpot[]> _rooms = new();
    /// <summary>
    /// Guarded by the same lock as _rooms, so both dictionaries always change together.
    /// </summary>
    static readonly Dictionary<int, GrappleSpot[]> _testRooms = new();

    internal static void SetRoom(int roomId, EchoesArena.Info info)
    {
        lock (_rooms)
        {
            if (info?.Grapples is { Count: > 0 } gs)
            {
                // The list is copied, so later changes to info.Grapples don't reach the room.
                _rooms[roomId] = gs.ToArray();
            }
            else
            {
                _rooms.Remove(roomId);
            }
        }
    }

    public static void SetRoomSpots(int roomId, GrappleSpot[] spots)
    {
        lock (_rooms)
        {
            if (spots is { Length: > 0 })
            {
                _testRooms[roomId] = spots;
            }
            else
            {
                _testRooms.Remove(roomId);
            }
        }
    }

    public static bool Has(int roomId)
    {
        lock (_rooms)
        {
            return _testRooms.ContainsKey(roomId) || _rooms.ContainsKey(roomId);
        }
    }

    // The distance between two positions: what Read pairs a spot with its ring by.
    internal static float Distance(float[] a, float[] b) =>
        MathF.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) +
                   (a[2] - b[2]) * (a[2] - b[2]));

    // One grapple point entity per spot of the room, in multiplayer and outside public builds;
    // they are handed to the player as the host's grapple points.
    public static IReadOnlyList<EntityBase> Extra(Scene scene, int roomId, IReadOnlyList<EntityBase> entities)
    {
        // Cleared first, so a room that gets no spots never keeps the previous room's points.
        PlayerEntity.HostGrapplePoints = null;
        if (!Enabled || RecompSettings.PublicBuild || !GameState.Multiplayer)
        {
            return entities;
        }

        GrappleSpot[] gs;
        lock (_rooms)
        {
            // Spots set through SetRoomSpots take precedence over the arena's own, and the two are
            // never merged.
            if (!_testRooms.TryGetValue(roomId, out gs) && !_rooms.TryGetValue(roomId, out gs))
            {
                return entities;
            }
        }

        var all = new List<EntityBase>(entities);
        // New ids start one above the highest existing id (0 for an empty room), so they never
        // collide.
        int id = entities.Count == 0 ? 0 : entities.Max(e => e.Id) + 1;
        var points = new List<GrapplePointEntity>();
        foreach (GrappleSpot g in gs)
        {
            // Pos is already in room coordinates, so no further mapping is done.
            var p = new GrapplePointEntity(id++, new Vector3(g.Pos[0], g.Pos[1], g.Pos[2]), "rmMain", scene);
            points.Add(p);
            all.Add(p);
        }

        PlayerEntity.HostGrapplePoints = points;
        return all;
    }
}

// One grapple point of a room: its position, the ring it was paired with (if any), and its
// own grapple settings.
public sealed class GrappleSpot
{
    public uint Id { get; set; }
    public string Name { get; set; } = "";
    public bool Active { get; set; } = true;
    public int Layer { get; set; }
    public float[] Pos { get; set; } = new float[3];      // the point, mapped into the room
    public float[] Echoes { get; set; } = new float[3];   // the same point as the script has it
    // The ring it was paired with, if any (mapped into the room).
    public float[] Ring { get; set; }
    public uint? RingId { get; set; }
    public float Length { get; set; }
    public float AttachLength { get; set; }
    public float SpringConstant { get; set; }
    public float SpringLength { get; set; }
    public float SpringTardis { get; set; }
    public float SwingForce { get; set; }
    public float SwingMaxForce { get; set; }
    public float ArcAngle { get; set; }
    public float TurnAngle { get; set; }
    public float CameraPitch { get; set; }
    public float CameraMaxPitch { get; set; }
    public bool ConstrainToAxis { get; set; }
}

// The beam's look as ImportLook writes it: its effects by name, and its sounds.
public sealed class GrappleLook
{
    public Dictionary<string, GrappleFx> Fx { get; set; } = new();
    public List<GrappleSound> Sounds { get; set; } = new();
}

public sealed class GrappleFx
{
    public string Kind { get; set; } = "";
    public uint Id { get; set; }
}

public sealed class GrappleSound
{
    public string Role { get; set; } = "";    // fire or loop
    public uint Id { get; set; }
    public int Sfx { get; set; }              // the sound's translated sfx index
    public bool Loop { get; set; }
    public float Seconds { get; set; }
}
