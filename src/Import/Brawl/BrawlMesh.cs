/*
 * Parses an MDL0 mesh resource into immutable lists of bones, decoded vertex arrays, material
 * names, objects with triangles, and draw steps. Read walks the header's eleven section offsets
 * and fills the lists in dependency order. Bones and vertex arrays come first. Objects come next,
 * and their index streams are checked against those arrays. Draw steps come last and are checked
 * against bones, materials and objects. Every section is a folder listed by Records, and any
 * bounds or format problem throws InvalidDataException naming the mesh and the part being read.
 */
using System.Numerics;

namespace MphRecomp.Import.Brawl;

/// A MOD0 mesh resource. Brawl draws a mesh by traversing its node tree and drawing the mesh
/// of every MRef it meets, in order, under the matrix each node defines, so the reader keeps
/// this traversal order as a flat step list rather than rebuilding only the tree.
public sealed class BrawlMesh
{
    /// <summary>
    /// Positions in the header's section offset table read by Read; sections with no constant here
    /// are not parsed.
    /// </summary>
    private const int SecDraw = 0;
    private const int SecBones = 1;
    private const int SecPositions = 2;
    private const int SecNormals = 3;
    private const int SecTexCoords = 5;
    private const int SecMaterials = 6;
    private const int SecObjects = 8;

    public string Name { get; }
    public IReadOnlyList<BrawlBone> Bones { get; }
    public IReadOnlyList<BrawlVertexArray> Positions { get; }
    public IReadOnlyList<BrawlVertexArray> Normals { get; }
    public IReadOnlyList<BrawlVertexArray> TexCoords { get; }
    /// Material names in their own folder order. The serialized index of a material is its
    /// position in this list.
    public IReadOnlyList<string> Materials { get; }
    public IReadOnlyList<BrawlMeshObject> Objects { get; }
    public IReadOnlyList<BrawlDrawStep> DrawSteps { get; }

    private BrawlMesh(string name, List<BrawlBone> bones, List<BrawlVertexArray> positions, List<BrawlVertexArray> normals,
        List<BrawlVertexArray> texCoords, List<string> materials, List<BrawlMeshObject> objects, List<BrawlDrawStep> steps)
    {
        Name = name;
        Bones = bones;
        Positions = positions;
        Normals = normals;
        TexCoords = texCoords;
        Materials = materials;
        Objects = objects;
        DrawSteps = steps;
    }

    /// <summary>
    /// Each lookup scans its list and returns the first entry whose field matches, or null when
    /// none does.
    /// </summary>
    public BrawlBone BoneByNumber(int number) => Find(Bones, b => b.Number == number);
    public BrawlBone BoneByNode(int node) => Find(Bones, b => b.Node == node);
    public BrawlBone BoneByName(string name) => Find(Bones, b => b.Name == name);
    public BrawlMeshObject ObjectByNumber(int number) => Find(Objects, o => o.Number == number);
    public BrawlVertexArray PositionArrayByNumber(int number) => Find(Positions, a => a.Number == number);
    public BrawlVertexArray NormalArrayByNumber(int number) => Find(Normals, a => a.Number == number);
    public BrawlVertexArray TexCoordArrayByNumber(int number) => Find(TexCoords, a => a.Number == number);

    private static T? Find<T>(IReadOnlyList<T> list, Func<T, bool> match) where T : class
    {
        foreach (T item in list)
        {
            if (match(item))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Reads every mesh in the file's 3DModels(NW4R) folder, in folder order, and stops with an
    /// exception at the first mesh that does not parse.
    /// </summary>
    public static List<BrawlMesh> ReadAll(BrawlResFile file)
    {
        List<BrawlMesh> result = new List<BrawlMesh>();
        foreach (BrawlResItem item in file.Folder("3DModels(NW4R)"))
        {
            result.Add(Read(file, item.Position));
        }
        return result;
    }

    public static BrawlMesh Read(BrawlResFile file, int position)
    {
        ReadOnlySpan<byte> d = file.Data.Span;
        string mesh = $"mesh resource at 0x{position:X}";
        BrawlBytes.Magic(d, position, "MDL0", mesh);
        // The first 0x80 bytes must exist before any header field is read; after that, the whole
        // declared size read at 0x04 must fit in the data as well.
        BrawlBytes.Need(d, position, 0x80, $"{mesh} header");
        uint size = BrawlBytes.U32(d, position + 0x04, mesh);
        BrawlBytes.Need(d, position, size, mesh);
        uint version = BrawlBytes.U32(d, position + 0x08, mesh);
        int offsetOfName = BrawlBytes.I32(d, position + 0x3C, mesh);
        string name = BrawlResFile.Name(d, position + (long)offsetOfName, mesh);
        // From here on, error messages name the mesh instead of its byte position; the name is
        // read before the version check so that error carries it too.
        mesh = $"mesh {name}";
        if (version != 9)
        {
            throw new InvalidDataException($"{mesh}: version {version}, only version 9 is read");
        }
        // Eleven offsets start at 0x10, relative to the resource start. Zero marks an absent
        // section and becomes -1, which every section reader below turns into an empty list.
        long[] sections = new long[11];
        for (int i = 0; i < 11; i++)
        {
            int offset = BrawlBytes.I32(d, position + 0x10 + 4 * i, $"{mesh} section folders");
            sections[i] = offset == 0 ? -1 : position + (long)offset;
        }
        List<BrawlBone> bones = ReadBones(d, sections[SecBones], mesh);
        List<BrawlVertexArray> positions = ReadArrays(d, sections[SecPositions], ArrayKind.Position, mesh);
        List<BrawlVertexArray> normals = ReadArrays(d, sections[SecNormals], ArrayKind.Normal, mesh);
        List<BrawlVertexArray> texCoords = ReadArrays(d, sections[SecTexCoords], ArrayKind.TexCoord, mesh);
        // Only material names are kept, in folder order, because a draw step's material number is
        // a position in this list.
        List<string> materials = new List<string>();
        if (sections[SecMaterials] >= 0)
        {
            foreach ((string recordName, _) in Records(d, sections[SecMaterials], $"{mesh} materials folder"))
            {
                materials.Add(recordName);
            }
        }
        // Objects need the vertex arrays to validate their indices, and draw steps need bones,
        // materials and objects, so these two are read last.
        List<BrawlMeshObject> objects = ReadObjects(d, sections[SecObjects], positions, normals, texCoords, mesh);
        List<BrawlDrawStep> steps = ReadDrawSteps(d, sections[SecDraw], bones, materials, objects, mesh);
        return new BrawlMesh(name, bones, positions, normals, texCoords, materials, objects, steps);
    }

    /// <summary>
    /// Reads bone records of at least 0xD0 bytes in folder order. Parents are linked in a second
    /// pass because a parent's record may come after its child's.
    /// </summary>
    private static List<BrawlBone> ReadBones(ReadOnlySpan<byte> d, long folder, string mesh)
    {
        List<BrawlBone> result = new List<BrawlBone>();
        if (folder < 0)
        {
            return result;
        }
        List<(string Name, long Position)> records = Records(d, folder, $"{mesh} bones folder");
        // Maps each bone record's file position to its bone number, so a parent offset can be
        // turned into the parent's number.
        Dictionary<long, int> numbersByPosition = new Dictionary<long, int>();
        List<long> parentPositions = new List<long>();
        foreach ((string boneName, long pos) in records)
        {
            string bone = $"{mesh} bone {boneName}";
            BrawlBytes.Need(d, pos, 0xD0, bone);
            int offsetOfName = BrawlBytes.I32(d, pos + 0x08, bone);
            string name = BrawlResFile.Name(d, pos + offsetOfName, bone);
            bone = $"{mesh} bone {name}";
            int number = (int)BrawlBytes.U32(d, pos + 0x0C, bone);
            int node = (int)BrawlBytes.U32(d, pos + 0x10, bone);
            int flags = (int)BrawlBytes.U32(d, pos + 0x18, bone);
            Vector3 scale = Vec3(d, pos + 0x20, bone);
            Vector3 rotation = Vec3(d, pos + 0x2C, bone);
            Vector3 translation = Vec3(d, pos + 0x38, bone);
            int offsetOfParent = BrawlBytes.I32(d, pos + 0x5C, bone);
            float[] mtxA = Floats(d, pos + 0x70, 12, bone);
            float[] mtxB = Floats(d, pos + 0xA0, 12, bone);
            // ContainsValue checks every number seen so far, so a repeated bone number fails on
            // its second record.
            if (numbersByPosition.ContainsValue(number))
            {
                throw new InvalidDataException($"{bone}: bone number {number} used twice");
            }
            numbersByPosition[pos] = number;
            // The parent offset is relative to this bone's record; zero marks a root, which keeps
            // Parent at -1.
            parentPositions.Add(offsetOfParent == 0 ? -1 : pos + offsetOfParent);
            result.Add(new BrawlBone(name, number, node, flags, scale, rotation, translation, -1, mtxA, mtxB));
        }
        for (int i = 0; i < result.Count; i++)
        {
            if (parentPositions[i] < 0)
            {
                continue;
            }
            if (!numbersByPosition.TryGetValue(parentPositions[i], out int parent))
            {
                throw new InvalidDataException($"{mesh} bone {result[i].Name}: parent position 0x{parentPositions[i]:X} is not a bone record");
            }
            // Parent holds the parent's bone number, not its index in this list.
            result[i] = result[i] with { Parent = parent };
        }
        return result;
    }

    /// <summary>
    /// Decodes each vertex array record into one Vector3 per vertex, with components past the
    /// array's width left at zero. Array numbers must be unique within the folder.
    /// </summary>
    private static List<BrawlVertexArray> ReadArrays(ReadOnlySpan<byte> d, long folder, ArrayKind kind, string mesh)
    {
        List<BrawlVertexArray> result = new List<BrawlVertexArray>();
        if (folder < 0)
        {
            return result;
        }
        string word = kind == ArrayKind.Position ? "position" : kind == ArrayKind.Normal ? "normal" : "texture coordinate";
        foreach ((string arrayName, long pos) in Records(d, folder, $"{mesh} {word} arrays folder"))
        {
            string part = $"{mesh} {word} array {arrayName}";
            BrawlBytes.Need(d, pos, 0x20, part);
            uint offset = BrawlBytes.U32(d, pos + 0x08, part);
            int offsetOfName = BrawlBytes.I32(d, pos + 0x0C, part);
            string name = BrawlResFile.Name(d, pos + offsetOfName, part);
            part = $"{mesh} {word} array {name}";
            int number = (int)BrawlBytes.U32(d, pos + 0x10, part);
            uint component = BrawlBytes.U32(d, pos + 0x14, part);
            uint valueType = BrawlBytes.U32(d, pos + 0x18, part);
            int fraction = BrawlBytes.U8(d, pos + 0x1C, part);
            int stride = BrawlBytes.U8(d, pos + 0x1D, part);
            int count = BrawlBytes.U16(d, pos + 0x1E, part);
            // Components per vertex: positions have 2 or 3, normals always 3, texture coordinates
            // 1 or 2; any other kind throws.
            int width = kind switch
            {
                ArrayKind.Position => component switch
                {
                    0 => 2,
                    1 => 3,
                    _ => throw new InvalidDataException($"{part}: component kind {component} not supported"),
                },
                ArrayKind.Normal => component switch
                {
                    0 => 3,
                    _ => throw new InvalidDataException($"{part}: component kind {component} not supported"),
                },
                _ => component switch
                {
                    0 => 1,
                    1 => 2,
                    _ => throw new InvalidDataException($"{part}: component kind {component} not supported"),
                },
            };
            // Bytes per component: 0 and 1 are unsigned and signed 8-bit, 2 and 3 unsigned and
            // signed 16-bit, and 4 a 32-bit float, as the decoding switch below reads them.
            int elementSize = valueType switch
            {
                0 or 1 => 1,
                2 or 3 => 2,
                4 => 4,
                _ => throw new InvalidDataException($"{part}: value type {valueType} not supported"),
            };
            // Fixed-point values are divided by 2 to the power fraction; capping fraction at 30
            // keeps 1 << fraction a positive int.
            if (valueType != 4 && fraction > 30)
            {
                throw new InvalidDataException($"{part}: {fraction} fraction bits not supported");
            }
            // Example: signed 16-bit with 12 fraction bits gives scale 1/4096, so a stored 8192
            // decodes to 2.0. Floats are used as stored.
            float scale = valueType == 4 ? 1 : 1.0f / (1 << fraction);
            // The values offset read at 0x08 is relative to the array record.
            long values = pos + offset;
            if (count > 0)
            {
                // The last vertex starts stride*(count-1) bytes in and needs width*elementSize
                // bytes. For 3 vertices, stride 6 and three 16-bit components, that is 12 + 6 = 18
                // bytes.
                BrawlBytes.Need(d, values, stride * (long)(count - 1) + (long)width * elementSize, $"{part} values");
            }
            Vector3[] decoded = new Vector3[count];
            float[] parts = new float[3];
            for (int v = 0; v < count; v++)
            {
                // Cleared for each vertex so components beyond the width stay zero, such as Z of a
                // two-component position.
                Array.Clear(parts);
                long at = values + stride * (long)v;
                for (int c = 0; c < width; c++)
                {
                    long elem = at + (long)c * elementSize;
                    parts[c] = valueType switch
                    {
                        0 => BrawlBytes.U8(d, elem, part) * scale,
                        1 => (sbyte)BrawlBytes.U8(d, elem, part) * scale,
                        2 => BrawlBytes.U16(d, elem, part) * scale,
                        3 => BrawlBytes.I16(d, elem, part) * scale,
                        _ => BrawlBytes.F32(d, elem, part),
                    };
                }
                decoded[v] = new Vector3(parts[0], parts[1], parts[2]);
            }
            // Objects refer to arrays by number, so a number may appear only once per array kind.
            foreach (BrawlVertexArray existing in result)
            {
                if (existing.Number == number)
                {
                    throw new InvalidDataException($"{part}: array number {number} used twice");
                }
            }
            result.Add(new BrawlVertexArray(name, number, width, decoded));
        }
        return result;
    }

    /// <summary>
    /// Reads each object record and uses its vertex descriptor to work out which index fields every
    /// vertex carries. It then decodes the draw list into triangles of position, normal and texture
    /// set 0 indices.
    /// </summary>
    private static List<BrawlMeshObject> ReadObjects(ReadOnlySpan<byte> d, long folder, List<BrawlVertexArray> positions,
        List<BrawlVertexArray> normals, List<BrawlVertexArray> texCoords, string mesh)
    {
        List<BrawlMeshObject> result = new List<BrawlMeshObject>();
        if (folder < 0)
        {
            return result;
        }
        foreach ((string objectName, long pos) in Records(d, folder, $"{mesh} objects folder"))
        {
            string part = $"{mesh} object {objectName}";
            BrawlBytes.Need(d, pos, 0x60, part);
            int drawPriority = BrawlBytes.I32(d, pos + 0x08, part);
            // The low descriptor word holds one-bit flags for fields 0 to 8, then two-bit
            // position, normal and colour fields from bit 9; the high word holds two bits per
            // texture set.
            uint vcdLow = BrawlBytes.U32(d, pos + 0x0C, part);
            uint vcdHigh = BrawlBytes.U32(d, pos + 0x10, part);
            uint drawListSize = BrawlBytes.U32(d, pos + 0x24, part);
            uint offsetOfDraw = BrawlBytes.U32(d, pos + 0x2C, part);
            int offsetOfName = BrawlBytes.I32(d, pos + 0x38, part);
            string name = BrawlResFile.Name(d, pos + offsetOfName, part);
            part = $"{mesh} object {name}";
            int number = (int)BrawlBytes.U32(d, pos + 0x3C, part);
            // Array numbers used by this object; a negative number means the object has no such
            // array.
            int posIndex = BrawlBytes.I16(d, pos + 0x48, part);
            int normIndex = BrawlBytes.I16(d, pos + 0x4A, part);
            int tex0Index = BrawlBytes.I16(d, pos + 0x50, part);
            foreach (BrawlMeshObject existing in result)
            {
                if (existing.Number == number)
                {
                    throw new InvalidDataException($"{part}: object number {number} used twice");
                }
            }
            // The stream holds indices in the fixed field order below; a field takes index
            // bytes only when the descriptor gives it at least one byte. Direct values are
            // not supported, so a field descriptor of any other value is rejected.
            int[] sizes = new int[21];
            // Fields 0 to 8 take a one-byte index when their bit is set.
            sizes[0] = (vcdLow & 1u) != 0 ? 1 : 0;
            for (int mtx = 0; mtx < 8; mtx++)
            {
                // Operator precedence makes this (vcdLow >> (1 + mtx)) & 1.
                sizes[1 + mtx] = (vcdLow >> 1 + mtx & 1u) != 0 ? 1 : 0;
            }
            string[] names = { "position", "normal", "colour 0", "colour 1" };
            for (int f = 0; f < 4; f++)
            {
                sizes[9 + f] = Width(vcdLow >> 9 + 2 * f & 3u, names[f], part);
            }
            for (int t = 0; t < 8; t++)
            {
                sizes[13 + t] = Width(vcdHigh >> 2 * t & 3u, $"texture set {t}", part);
            }
            // An array must exist whenever its indices are present. Only position, normal and
            // texture set 0 are resolved; other fields are read from the stream and dropped.
            BrawlVertexArray? posArray = ArrayFor(positions, posIndex, sizes[9] != 0, "position", part);
            BrawlVertexArray? normArray = ArrayFor(normals, normIndex, sizes[10] != 0, "normal", part);
            BrawlVertexArray? tex0Array = ArrayFor(texCoords, tex0Index, sizes[13] != 0, "texture set 0", part);

            // The draw list offset is relative to the draw list size field at 0x24. The list is
            // sliced out, so command positions below count from its start.
            long drawList = pos + 0x24 + offsetOfDraw;
            string drawPart = part + " draw list";
            BrawlBytes.Need(d, drawList, drawListSize, drawPart);
            ReadOnlySpan<byte> commands = d.Slice((int)drawList, (int)drawListSize);
            List<(BrawlMeshVertex A, BrawlMeshVertex B, BrawlMeshVertex C)> tris = new List<(BrawlMeshVertex A, BrawlMeshVertex B, BrawlMeshVertex C)>();
            List<BrawlMeshVertex> list = new List<BrawlMeshVertex>();
            long at = 0;
            while (at < commands.Length)
            {
                byte opcode = commands[(int)at];
                // A zero byte ends the commands, and any bytes after it are not read.
                if (opcode == 0)
                {
                    break;
                }
                // Masking with 0xF8 drops the low three bits and keeps the primitive kind; only
                // the seven listed kinds are accepted.
                int shape = opcode & 0xF8;
                if (shape != 0x80 && shape != 0x90 && shape != 0x98 && shape != 0xA0
                    && shape != 0xA8 && shape != 0xB0 && shape != 0xB8)
                {
                    throw new InvalidDataException($"{drawPart}: unknown command byte 0x{opcode:X2} at 0x{at:X}");
                }
                // Each command is the opcode byte, a 16-bit vertex count, and then that many
                // vertices of index fields.
                int count = BrawlBytes.U16(commands, at + 1, drawPart);
                at += 3;
                list.Clear();
                for (int v = 0; v < count; v++)
                {
                    int positionIndex = -1;
                    int normalIndex = -1;
                    int texIndex = -1;
                    // Every present field is consumed in order, even one whose value is dropped,
                    // so the next vertex starts at the right byte.
                    for (int field = 0; field < sizes.Length; field++)
                    {
                        int width = sizes[field];
                        if (width == 0)
                        {
                            continue;
                        }
                        int read = width == 1 ? BrawlBytes.U8(commands, at, drawPart)
                            : BrawlBytes.U16(commands, at, drawPart);
                        at += width;
                        if (field == 9)
                        {
                            positionIndex = Index(read, posArray, "position", drawPart);
                        }
                        else if (field == 10)
                        {
                            normalIndex = Index(read, normArray, "normal", drawPart);
                        }
                        else if (field == 13)
                        {
                            texIndex = Index(read, tex0Array, "texture set 0", drawPart);
                        }
                    }
                    // Any field the descriptor leaves out stays -1 in the vertex.
                    list.Add(new BrawlMeshVertex(positionIndex, normalIndex, texIndex));
                }
                // The vertex list is reused for each command; its triangles are copied into tris
                // here.
                AddTriangles(shape, list, tris, drawPart);
            }
            result.Add(new BrawlMeshObject(name, number, drawPriority, posIndex, normIndex, tex0Index, tris));
        }
        return result;
    }

    /// <summary>
    /// Maps a two-bit descriptor field to index bytes: 0 means none, 2 one byte, 3 two bytes; 1 is
    /// direct data and throws.
    /// </summary>
    private static int Width(uint field, string what, string part)
    {
        return field switch
        {
            0 => 0,
            2 => 1,
            3 => 2,
            _ => throw new InvalidDataException($"{part}: {what} stored directly in the draw list, not supported"),
        };
    }

    private static BrawlVertexArray? ArrayFor(List<BrawlVertexArray> arrays, int number, bool present, string what, string part)
    {
        // A negative array number is allowed only when the descriptor has no indices for that
        // field; otherwise the number must match an array.
        if (number < 0)
        {
            if (present)
            {
                throw new InvalidDataException($"{part}: {what} indices present but no {what} array");
            }
            return null;
        }
        foreach (BrawlVertexArray array in arrays)
        {
            if (array.Number == number)
            {
                return array;
            }
        }
        throw new InvalidDataException($"{part}: {what} array number {number} matches no array");
    }

    /// <summary>
    /// Checks an index against its array's value count and returns it unchanged. Stream indices are
    /// read unsigned, so only the upper bound is tested.
    /// </summary>
    private static int Index(int idx, BrawlVertexArray? array, string what, string part)
    {
        if (array is null || idx >= array.Values.Count)
        {
            throw new InvalidDataException($"{part}: {what} index {idx} outside its array ({array?.Values.Count ?? 0} entries)");
        }
        return idx;
    }

    /// <summary>
    /// Appends the triangles for one command. Commands 0xA8, 0xB0 and 0xB8 add none, and trailing
    /// vertices that do not complete a shape are ignored.
    /// </summary>
    private static void AddTriangles(int shape, List<BrawlMeshVertex> v, List<(BrawlMeshVertex A, BrawlMeshVertex B, BrawlMeshVertex C)> tris, string part)
    {
        int n = v.Count;
        switch (shape)
        {
            // Independent triangles.
            case 0x90:
                for (int i = 0; i + 2 < n; i += 3)
                {
                    tris.Add((v[i], v[i + 1], v[i + 2]));
                }
                break;
            // Strip, alternating orientation.
            case 0x98:
                for (int i = 0; i + 2 < n; i++)
                {
                    // Odd strip triangles swap their first two vertices so all triangles face the
                    // same way; vertices 0 to 4 give (0,1,2), (2,1,3), (2,3,4).
                    tris.Add((i & 1) == 0 ? (v[i], v[i + 1], v[i + 2]) : (v[i + 1], v[i], v[i + 2]));
                }
                break;
            // Fan around the first vertex.
            case 0xA0:
                for (int i = 0; i + 2 < n; i++)
                {
                    // Five vertices give (0,1,2), (0,2,3), (0,3,4).
                    tris.Add((v[0], v[i + 1], v[i + 2]));
                }
                break;
            // Quads, each split into two triangles.
            case 0x80:
                for (int i = 0; i + 3 < n; i += 4)
                {
                    tris.Add((v[i], v[i + 1], v[i + 2]));
                    // Quad 0,1,2,3 becomes (0,1,2) and (0,2,3).
                    tris.Add((v[i], v[i + 2], v[i + 3]));
                }
                break;
        }
    }

    /// <summary>
    /// Walks the DrawOpa and DrawXlu byte programs in folder order and keeps only the draw
    /// commands, each checked against materials, objects and bones. Other folder records are
    /// skipped.
    /// </summary>
    private static List<BrawlDrawStep> ReadDrawSteps(ReadOnlySpan<byte> d, long folder, List<BrawlBone> bones, List<string> materials,
        List<BrawlMeshObject> objects, string mesh)
    {
        List<BrawlDrawStep> result = new List<BrawlDrawStep>();
        if (folder < 0)
        {
            return result;
        }
        foreach ((string name, long pos) in Records(d, folder, $"{mesh} draw definitions folder"))
        {
            // Steps from DrawXlu are marked see-through, and steps from DrawOpa opaque.
            bool transparent;
            if (name == "DrawOpa")
            {
                transparent = false;
            }
            else if (name == "DrawXlu")
            {
                transparent = true;
            }
            else
            {
                continue;
            }
            string part = $"{mesh} {name}";
            long at = pos;
            while (true)
            {
                byte opcode = BrawlBytes.U8(d, at, part);
                // Opcode 1 ends the program; the program stores no length, so the walk stops only
                // here or on an error.
                if (opcode == 1)
                {
                    break;
                }
                switch (opcode)
                {
                    // Fixed five-byte steps are skipped once their four argument bytes are known
                    // to exist.
                    case 2:
                    case 5:
                    case 6:
                        BrawlBytes.Need(d, at + 1, 4, part);
                        at += 5;
                        break;
                    case 3:
                    {
                        // A variable-length step has a count byte at offset 3, then six bytes per
                        // entry; the whole step is skipped.
                        int count = BrawlBytes.U8(d, at + 3, part);
                        BrawlBytes.Need(d, at + 4, 6 * count, part);
                        at += 4 + 6 * (long)count;
                        break;
                    }
                    case 4:
                    {
                        // A draw step holds material, object and bone numbers as 16-bit fields,
                        // then a one-byte priority, eight bytes in all.
                        int materialNumber = BrawlBytes.U16(d, at + 1, part);
                        int objectNumber = BrawlBytes.U16(d, at + 3, part);
                        int boneNumber = BrawlBytes.U16(d, at + 5, part);
                        int priority = BrawlBytes.U8(d, at + 7, part);
                        at += 8;
                        // The material number is a position in the materials list, while object
                        // and bone are matched by their Number fields.
                        if (materialNumber >= materials.Count)
                        {
                            throw new InvalidDataException($"{part}: material number {materialNumber} past the materials folder ({materials.Count})");
                        }
                        BrawlMeshObject objectRecord = Find(objects, o => o.Number == objectNumber)
                            ?? throw new InvalidDataException($"{part}: object number {objectNumber} matches no object");
                        if (Find(bones, b => b.Number == boneNumber) is null)
                        {
                            throw new InvalidDataException($"{part}: bone number {boneNumber} matches no bone");
                        }
                        result.Add(new BrawlDrawStep(materials[materialNumber], objectRecord.Name, objectNumber, boneNumber, priority, transparent));
                        break;
                    }
                    default:
                        // at still points at the unknown opcode when this throws.
                        throw new InvalidDataException($"{part}: unknown step 0x{opcode:X2} at 0x{at:X}");
                }
            }
        }
        return result;
    }

    private static Vector3 Vec3(ReadOnlySpan<byte> d, long at, string part)
    {
        // Three consecutive 4-byte floats taken as X, Y and Z.
        return new Vector3(BrawlBytes.F32(d, at, part), BrawlBytes.F32(d, at + 4, part), BrawlBytes.F32(d, at + 8, part));
    }

    private static float[] Floats(ReadOnlySpan<byte> d, long at, int n, string part)
    {
        // Reads n consecutive 4-byte floats; ReadBones uses it for two twelve-float blocks per
        // bone.
        float[] result = new float[n];
        for (int i = 0; i < n; i++)
        {
            result[i] = BrawlBytes.F32(d, at + 4 * i, part);
        }
        return result;
    }

    /// <summary>A revolution-style resource folder's records in stored order: each record's
    /// name, and the position of its value.</summary>
    internal static List<(string Name, long Position)> Records(ReadOnlySpan<byte> d, long at, string part)
    {
        // The folder header has the count at 0x04, then 16-byte entries from 0x08. Entry 0 is not
        // returned, so count + 1 entries must fit.
        uint count = BrawlBytes.U32(d, at + 0x04, part);
        BrawlBytes.Need(d, at + 8, 16 * (count + 1L), $"{part} records");
        List<(string Name, long Position)> result = new List<(string Name, long Position)>((int)count);
        for (long i = 1; i <= count; i++)
        {
            long record = at + 8 + 16 * i;
            string part2 = $"{part} record {i}";
            // Offsets are relative to the start of the folder.
            int offsetOfName = BrawlBytes.I32(d, record + 0x08, part2);
            int offsetOfData = BrawlBytes.I32(d, record + 0x0C, part2);
            string name = BrawlResFile.Name(d, at + offsetOfName, part2);
            long data = at + offsetOfData;
            // Only the start of each record's data is bounds-checked here; the readers that parse
            // a record check its length themselves.
            if (data < 0 || data >= d.Length)
            {
                throw new InvalidDataException($"{part2}: data position 0x{data:X} outside the file (0x{d.Length:X} bytes)");
            }
            result.Add((name, data));
        }
        return result;
    }

    /// <summary>
    /// Selects component widths and wording in messages for ReadArrays.
    /// </summary>
    private enum ArrayKind
    {
        Position,
        Normal,
        TexCoord,
    }
}

/// Scale, rotation and translation of a bone.
public readonly record struct BrawlBonePose(Vector3 Scale, Vector3 Rotation, Vector3 Translation);
