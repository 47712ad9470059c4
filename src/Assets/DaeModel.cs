using System.Globalization;
using System.Numerics;
using System.Xml.Linq;

namespace MphRecomp.Assets;

// A Collada (.dae) file read as one DaeMesh per <triangles> group, in file order, each triangle
// corner its own vertex (three in a row make a triangle). The group's material is followed
// through instance_material, material and effect to its colour and its textures' file names.
public sealed class DaeModel
{
    public readonly List<DaeMesh> Meshes = [];

    public static DaeModel Load(string path)
    {
        XDocument doc = XDocument.Load(path);
        XNamespace ns = doc.Root!.Name.Namespace;
        var ids = new Dictionary<string, XElement>();
        foreach (XElement e in doc.Descendants())
        {
            if (e.Attribute("id") is { } id) ids.TryAdd(id.Value, e);
        }
        XElement? Ref(string? url) => url != null && ids.TryGetValue(url.TrimStart('#'), out XElement? e) ? e : null;

        var model = new DaeModel();
        foreach (XElement tris in doc.Descendants(ns + "triangles"))
        {
            var mesh = new DaeMesh { Material = (string?)tris.Attribute("material") ?? "" };
            // (semantic, values, stride, offset into each corner's indices); only the first uv set and colour set
            var inputs = new List<(string Semantic, float[] Values, int Stride, int Offset)>();
            foreach (XElement input in tris.Elements(ns + "input"))
            {
                int offset = (int?)input.Attribute("offset") ?? 0;
                XElement src = Ref((string?)input.Attribute("source"))!;
                IEnumerable<XElement> sources = (string?)input.Attribute("semantic") == "VERTEX" ? src.Elements(ns + "input") : [input];
                foreach (XElement s in sources)
                {
                    string semantic = (string)s.Attribute("semantic")!;
                    if (inputs.Any(i => i.Semantic == semantic)) continue;
                    XElement data = Ref((string?)s.Attribute("source"))!;
                    int stride = (int?)data.Descendants(ns + "accessor").FirstOrDefault()?.Attribute("stride") ?? 1;
                    inputs.Add((semantic, Floats(data.Element(ns + "float_array")?.Value), stride, offset));
                }
            }
            int step = inputs.Count == 0 ? 1 : inputs.Max(i => i.Offset) + 1;
            int[] p = Floats(tris.Element(ns + "p")?.Value).Select(f => (int)f).ToArray();
            for (int c = 0; c + step <= p.Length; c += step)
            {
                foreach ((string semantic, float[] v, int stride, int offset) in inputs)
                {
                    int at = p[c + offset] * stride;
                    switch (semantic)
                    {
                        case "POSITION": mesh.Positions.Add(new Vector3(v[at], v[at + 1], v[at + 2])); break;
                        case "NORMAL": mesh.Normals.Add(new Vector3(v[at], v[at + 1], v[at + 2])); break;
                        case "TEXCOORD": mesh.Uvs.Add(new Vector2(v[at], v[at + 1])); break;
                        case "COLOR": mesh.Colors.Add(new Vector4(v[at], v[at + 1], v[at + 2], stride > 3 ? v[at + 3] : 1)); break;
                    }
                }
            }

            XElement? bound = doc.Descendants(ns + "instance_material").FirstOrDefault(m => (string?)m.Attribute("symbol") == mesh.Material);
            XElement? material = Ref((string?)bound?.Attribute("target") ?? mesh.Material);
            XElement? effect = Ref((string?)material?.Element(ns + "instance_effect")?.Attribute("url"));
            if (effect != null)
            {
                // a channel's texture names a sampler newparam, whose surface names the image (or names the image itself)
                string? Texture(string channel)
                {
                    string? sid = (string?)effect.Descendants(ns + channel).FirstOrDefault()?.Element(ns + "texture")?.Attribute("texture");
                    if (sid == null) return null;
                    string? Param(string? name, string child) => effect.Descendants(ns + "newparam")
                        .FirstOrDefault(n => (string?)n.Attribute("sid") == name)?.Descendants(ns + child).FirstOrDefault()?.Value;
                    string? image = Param(Param(sid, "source"), "init_from") ?? sid;
                    return Ref(image)?.Element(ns + "init_from")?.Value;
                }
                mesh.TextureFile = Texture("diffuse");
                mesh.SpecFile = Texture("specular");
                mesh.IncandFile = Texture("emission");
                mesh.OpacityFile = Texture("transparent");
                if (effect.Descendants(ns + "diffuse").FirstOrDefault()?.Element(ns + "color")?.Value is { } colour)
                {
                    float[] f = Floats(colour);
                    mesh.FlatColor = new Vector4(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1);
                }
            }
            model.Meshes.Add(mesh);
        }
        return model;
    }

    private static float[] Floats(string? text) => (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
        .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
}
