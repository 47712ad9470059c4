using System.Text.Json;
using System.Text.Json.Nodes;
using MphRecomp.Import.Beyond;

namespace MphRecomp.Import.Guns;

/// <summary>A converted look: its <c>{stem}.gx.json</c> materials by name and the folder that holds their textures.</summary>
public sealed class Gun4Look
{
    public string Dir = "";
    public readonly Dictionary<string, JsonNode> Materials = new(StringComparer.Ordinal);

    public static Gun4Look Load(string dir, string stem)
    {
        var look = new Gun4Look { Dir = dir };
        foreach (JsonNode? n in JsonNode.Parse(File.ReadAllText(Path.Combine(dir, stem + ".gx.json")))!["materials"]!.AsArray())
            // A material without a name is skipped; a name seen twice keeps the later one.
            if (n?["name"]?.GetValue<string>() is { } name)
                look.Materials[name] = n;
        return look;
    }
}

/// <summary>
/// A Prime 4 gun: the model's triangles skinned to the character file's skeleton, posed by its
/// clips, with its look's materials and textures, written as the gun writer's files.
/// </summary>
public static class Gun4Builder
{
    public static GunImporter.Result Build(BeyondPakModelSource model, Gun4Look look, ChprCharacter character, Gun4Recipe r,
        string outDir, Action<float, string>? progress = null, CancellationToken ct = default)
    {
        var result = new GunImporter.Result();
        void Log(float f, string msg) { result.Log.Add(msg); progress?.Invoke(f, msg); }
        Directory.CreateDirectory(outDir);
        ChprSkeleton sk = character.Skeleton;

        // Every corner on the skeleton's joints, by name.
        var tris = new List<(int Material, GunWriter.Corner[] Corners)>();
        foreach (BeyondModelMesh m in model.ModelMeshes)
        {
            var joint = m.JointNames.Select(n => sk.Index.TryGetValue(n, out int j) ? j : -1).ToArray();
            GunWriter.Corner At(int v) => new(
                [m.Positions[3 * v], m.Positions[3 * v + 1], m.Positions[3 * v + 2]],
                [m.Normals[3 * v], m.Normals[3 * v + 1], m.Normals[3 * v + 2]],
                m.Uv0 is { } uv ? [uv[2 * v], uv[2 * v + 1]] : [0, 0],
                Enumerable.Range(0, 4).Where(k => m.Weights[4 * v + k] > 0).Select(k => joint[m.Joints[4 * v + k]] is >= 0 and var j ? (j, (double)m.Weights[4 * v + k])
                    : throw new InvalidDataException($"{r.Name}: skin joint '{m.JointNames[m.Joints[4 * v + k]]}' is not in the character's skeleton")).ToList());
            for (int t = 0; t + 2 < m.Indices.Length; t += 3)
                tris.Add((m.MaterialSlot, [At(m.Indices[t]), At(m.Indices[t + 1]), At(m.Indices[t + 2])]));
        }
        if (tris.Count == 0)
            throw new InvalidDataException($"{r.Name}: the model draws no triangle");

        // The joints the skin reaches and their ancestors, each after its parent.
        var order = new List<int>();
        var placed = new HashSet<int>();
        void Place(int j) { if (!placed.Add(j)) return; if (sk.Parent[j] >= 0) Place(sk.Parent[j]); order.Add(j); }
        foreach (int j in tris.SelectMany(t => t.Corners).SelectMany(c => c.Skin).Select(s => s.Bone).Distinct().Order())
            Place(j);
        var bix = order.Select((j, i) => (j, i)).ToDictionary(x => x.j, x => x.i);
        var bones = order.Select(j => new GunWriter.Bone(sk.Parent[j] >= 0 ? bix[sk.Parent[j]] : -1,
            ChprMath.Invert(sk.BindWorld.TryGetValue(j, out var bind) ? bind : sk.RestWorld[j]), sk.Names[j])).ToList();
        var draws = GunWriter.Draws(tris.Select(t => (t.Material, t.Corners.Select(c => c with { Skin = c.Skin.Select(s => (bix[s.Bone], s.W)).ToList() }).ToArray())), split: true);
        Log(0.3f, $"{r.Name}: {tris.Count} triangles on {bones.Count} bones, {draws.Count} draws");

        // The clips, every frame of each bone: the clip's own channels, or the rest pose for a joint it leaves out.
        var clips = new List<GunWriter.Clip>();
        string[] names = r.Clips.Length > 0 ? r.Clips : character.Chpr.Anims.Select(a => a.Name).Distinct().ToArray();
        foreach (string name in names)
        {
            ct.ThrowIfCancellationRequested();
            int index = character.FindAnim(name);
            if (index < 0)
                throw new InvalidDataException($"{r.Name}: the character has no animation '{name}'");
            var decoded = character.Decode(index);
            if (!decoded.Ok || decoded.Animation == null)
                throw new InvalidDataException($"{r.Name}: animation '{name}': {decoded.Status} {decoded.Message}");
            ChprAnimation a = decoded.Animation;
            var at = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int j = 0; j < a.Joints.Length; j++) at.TryAdd(a.Joints[j], j);
            var data = new float[a.Frames * order.Count * 10];
            for (int f = 0; f < a.Frames; f++)
                for (int b = 0; b < order.Count; b++)
                {
                    int o = (f * order.Count + b) * 10;
                    if (at.TryGetValue(sk.Names[order[b]], out int cj))
                    {
                        Array.Copy(a.RotXyzw, (f * a.Joints.Length + cj) * 4, data, o, 4);
                        Array.Copy(a.Trans, (f * a.Joints.Length + cj) * 3, data, o + 4, 3);
                        Array.Copy(a.Scale, (f * a.Joints.Length + cj) * 3, data, o + 7, 3);
                        continue;
                    }
                    var (rot, pos) = sk.RestLocal(sk.Names[order[b]]);
                    double[] v = [rot[1], rot[2], rot[3], rot[0], pos[0], pos[1], pos[2], 1, 1, 1];
                    for (int q = 0; q < 10; q++) data[o + q] = (float)v[q];
                }
            double dt = 1 / a.FpsAssumed;
            clips.Add(new GunWriter.Clip(name, a.Frames > 1 ? (a.Frames - 1) * dt : 0, dt, a.Frames, data));
            Log(0.3f + 0.4f * clips.Count / names.Length, $"clip {name}: {a.Frames} frames at {a.FpsAssumed:0.#} fps");
        }
        result.Bytes = GunWriter.Save(Path.Combine(outDir, "gun.bin"), bones, draws, clips);
        (result.Bones, result.Materials, result.Animations) = (bones.Count, draws.Count, clips.Count);

        // The look's material for every draw, and the textures its layers name.
        var mats = new JsonArray();
        var textures = new SortedSet<string>(StringComparer.Ordinal);
        foreach (GunWriter.Draw d in draws)
        {
            string name = $"{r.Character}_mat{d.Material}";
            if (!look.Materials.TryGetValue(name, out JsonNode? node))
                throw new InvalidDataException($"{r.Name}: the look has no material {name}");
            mats.Add(node.DeepClone());
            foreach (JsonNode? layer in node["layers"]?.AsArray() ?? new JsonArray())
                if (layer?["name"]?.GetValue<string>() is { } tex) textures.Add(tex);
        }
        foreach (string tex in textures)
        {
            string png = Path.Combine(look.Dir, tex + ".png");
            if (!File.Exists(png)) { Log(0.9f, "  missing texture " + tex); continue; }
            File.Copy(png, Path.Combine(outDir, tex + ".png"), true);
            result.Textures++;
        }
        File.WriteAllText(Path.Combine(outDir, "gun.gx.json"), new JsonObject
        {
            ["source"] = $"{r.Character} gun (Metroid Prime 4: Beyond, the owner's own files)",
            ["materials"] = mats,
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Log(1f, $"gun.bin: {bones.Count} bones, {draws.Count} draws, {clips.Count} clips; {result.Textures} textures");
        return result;
    }
}
