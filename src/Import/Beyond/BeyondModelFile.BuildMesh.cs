namespace MphRecomp.Import.Beyond;

public sealed partial class BeyondModelFile
{
    /// <summary>
    /// One draw call's geometry: its triangle list read from its index buffer, the vertices it
    /// names decoded from its layout's streams, and vertices whose decoded values are equal
    /// merged into one. Skin slots name the skin table's bones; a layout without skin gives zero
    /// slots and weights, one without colours white, one without normals zero normals.
    /// </summary>
    private BeyondModelMesh BuildMesh(DrawRecord rec, int number, BeyondSkinTable skin)
    {
        var m = new BeyondModelMesh
        {
            Number = number, Levels = rec.Levels, Record = rec.Number, MaterialSlot = rec.MaterialSlot,
            Name = MeshName(number, rec.Levels, rec.MaterialSlot), JointNames = skin.Names,
        };
        if (rec.IndexCount == 0)
            return EmptyGeometry(m);
        byte[] ib = IndexBuffers[rec.IndexBuffer];
        bool wide = IndexFormats[rec.IndexBuffer] == 2;
        var source = new int[rec.IndexCount];
        for (long i = 0; i < rec.IndexCount; i++)
        {
            long at = (rec.FirstIndex + i) * (wide ? 4 : 2);
            source[i] = wide ? checked((int)BitConverter.ToUInt32(ib, (int)at)) : BitConverter.ToUInt16(ib, (int)at);
        }

        // Each vertex named, in order of first use, decoded to four values per attribute.
        VertexAttribute[] layout = Layouts[rec.Layout];
        int width = 4 * layout.Length;
        var first = new Dictionary<int, int>();
        var raw = new List<float>();
        Span<float> value = stackalloc float[4];
        foreach (int v in source)
        {
            if (!first.TryAdd(v, first.Count))
                continue;
            foreach (VertexAttribute attr in layout)
            {
                byte[] vb = VertexBuffers[2 * rec.Layout + attr.Stream];
                long at = attr.Offset + (long)v * attr.Stride;
                int size = ValueSize(attr.Format, What);
                if (at + size > vb.Length)
                    throw new InvalidDataException($"{What}: draw record {rec.Number} vertex {v} lies past vertex buffer {2 * rec.Layout + attr.Stream}");
                DecodeValue(vb.AsSpan((int)at, size), attr.Format, value);
                foreach (float f in value)
                    raw.Add(f);
            }
        }

        // Vertices with the same values are one vertex.
        float[] rows = raw.ToArray();
        var bits = new uint[rows.Length];
        for (int i = 0; i < rows.Length; i++)
            bits[i] = BitConverter.SingleToUInt32Bits(rows[i]);
        var merged = new Dictionary<int, int>(new RawVertexComparer(bits, width));
        var slot = new int[first.Count];
        var kept = new List<int>();
        for (int r = 0; r < first.Count; r++)
        {
            if (merged.TryAdd(r, kept.Count))
                kept.Add(r);
            slot[r] = merged[r];
        }
        m.Indices = source.Select(v => slot[first[v]]).ToArray();

        int n = kept.Count;
        m.Positions = new float[3 * n];
        m.Normals = new float[3 * n];
        m.Colors = Enumerable.Repeat(1f, 4 * n).ToArray();
        m.Joints = new int[4 * n];
        m.Weights = new float[4 * n];
        for (int k = 0; k < n; k++)
        {
            for (int a = 0; a < layout.Length; a++)
            {
                ReadOnlySpan<float> v = rows.AsSpan(kept[k] * width + 4 * a, 4);
                switch (layout[a].Meaning)
                {
                    case MeaningPosition: v[..3].CopyTo(m.Positions.AsSpan(3 * k)); break;
                    case MeaningNormal: v[..3].CopyTo(m.Normals.AsSpan(3 * k)); break;
                    case MeaningUv01:
                        v[..2].CopyTo((m.Uv0 ??= new float[2 * n]).AsSpan(2 * k));
                        if (HasFourValues(layout[a].Format))
                            v[2..].CopyTo((m.Uv1 ??= new float[2 * n]).AsSpan(2 * k));
                        break;
                    case MeaningUv2: v[..2].CopyTo((m.Uv2 ??= new float[2 * n]).AsSpan(2 * k)); break;
                    case MeaningColor: v.CopyTo(m.Colors.AsSpan(4 * k)); break;
                    case MeaningSkinSlots:
                        for (int j = 0; j < 4; j++)
                        {
                            int bone = (int)v[j];
                            if (bone >= skin.Count)
                                throw new InvalidDataException($"{What}: draw record {rec.Number} uses skin slot {bone} of {skin.Count}");
                            m.Joints[4 * k + j] = bone;
                        }
                        break;
                    case MeaningSkinWeights:
                        v.CopyTo(m.Weights.AsSpan(4 * k));
                        SkinWeights(m.Weights.AsSpan(4 * k, 4));
                        break;
                }
            }
        }
        return m;
    }
}
