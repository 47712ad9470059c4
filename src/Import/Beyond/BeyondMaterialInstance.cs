namespace MphRecomp.Import.Beyond;

// A material instance is a form of type MATI (see BeyondForm) whose PARM chunk lists its
// parameters: u32 count, { fourcc tag; u32 value format; u8 kind - 1 for a texture, then GUID
// texture and u32 uv set, 0 for values, then u32 count and that many f32 }. The program reads only
// these fields of a material, so this is the plainest layout that carries them.

/// <summary>One material instance (<c>.mati</c>): its texture slots and its value parameters.</summary>
public sealed class BeyondMaterialInstance
{
    public readonly List<Parameter> Parameters = new();

    public sealed class Parameter
    {
        public string Tag = "";
        /// <summary>The value format code: 3, 4, 10 and 12 are colours.</summary>
        public int Format;
        public bool IsTexture;
        public Guid Texture;
        public int UvSet;
        public float[] Values = Array.Empty<float>();
    }

    public static BeyondMaterialInstance Parse(byte[] asset, string what)
    {
        BeyondForm.Expect(asset, "MATI", what);
        BeyondChunk ch = BeyondForm.Find(BeyondForm.Chunks(asset, what), "PARM", what);
        var c = new BeyondCursor(asset, ch.DataStart, ch.End, what + " PARM");
        var mati = new BeyondMaterialInstance();
        for (int i = 0, n = c.Count(9, "parameter"); i < n; i++)
        {
            var p = new Parameter { Tag = c.Tag(), Format = checked((int)c.U32()), IsTexture = c.U8() != 0 };
            if (p.IsTexture)
            {
                p.Texture = c.Guid();
                p.UvSet = checked((int)c.U32());
            }
            else
            {
                p.Values = new float[c.Count(4, "parameter value")];
                for (int k = 0; k < p.Values.Length; k++)
                    p.Values[k] = c.F32();
            }
            mati.Parameters.Add(p);
        }
        return mati;
    }
}
