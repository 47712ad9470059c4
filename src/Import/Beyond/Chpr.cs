namespace MphRecomp.Import.Beyond;

// A character file is a form of type CHPR (see BeyondForm). Its chunks:
//   NODE: u32 count, { u32 id; i32 parent index (-1 for a root); f32 rest rotation w, x, y, z;
//         f32 rest translation x, y, z; string name } - the absolute node list, which is also the
//         skeleton;
//   BIND (optional): u32 count, { u32 node index; f32[16] bind world matrix, row-major };
//   RCTX: u32 count, { u32 bone count; u16 bone ids } - the render contexts' skin bones;
//   ANIM (optional): u32 count, { string name; u32 set; f32 rate factor; u32 frames; u32 length;
//         the clip's track data, which ChprAnimCodec decodes }.
// Strings are a u32 byte length and UTF-8. The program reads nothing else of a character file,
// so this is the plainest layout that carries what it reads.

/// <summary>A character file (<c>.chpr</c>): its nodes, bind poses, render contexts and clips.</summary>
public sealed class Chpr
{
    public NodeList AbsNodes = new();
    /// <summary>Bind world matrices (row-major) by node index, for the nodes that have one.</summary>
    public readonly Dictionary<int, double[]> Binds = new();
    public readonly List<RenderContext> RenderContexts = new();
    public readonly List<Anim> Anims = new();

    public sealed class NodeList
    {
        public uint[] Ids = Array.Empty<uint>();
        public string[] Names = Array.Empty<string>();
        public int[] Parent = Array.Empty<int>();
        /// <summary>Rest rotations, w, x, y, z.</summary>
        public double[][] Rot = Array.Empty<double[]>();
        public double[][] Trans = Array.Empty<double[]>();
    }

    public sealed class RenderContext
    {
        public ushort[] BoneIds = Array.Empty<ushort>();
    }

    /// <summary>One clip as stored: its name, set, rate and frame count, and its undecoded track data.</summary>
    public sealed class Anim
    {
        public string Name = "";
        public int Set;
        public double RateFactor = 1;
        public int Frames;
        public byte[] Data = Array.Empty<byte>();
    }

    public static Chpr Parse(byte[] asset, string what = "CHPR")
    {
        BeyondForm.Expect(asset, "CHPR", what);
        var chunks = BeyondForm.Chunks(asset, what);
        var chpr = new Chpr();
        BeyondChunk node = BeyondForm.Find(chunks, "NODE", what);
        var c = new BeyondCursor(asset, node.DataStart, node.End, what + " NODE");
        int n = c.Count(36, "node");
        var nodes = chpr.AbsNodes = new NodeList
        {
            Ids = new uint[n], Names = new string[n], Parent = new int[n], Rot = new double[n][], Trans = new double[n][],
        };
        for (int i = 0; i < n; i++)
        {
            nodes.Ids[i] = c.U32();
            nodes.Parent[i] = c.I32();
            if (nodes.Parent[i] < -1 || nodes.Parent[i] >= n)
                throw new InvalidDataException($"{what}: node {i} names parent {nodes.Parent[i]} of {n}");
            nodes.Rot[i] = new double[] { c.F32(), c.F32(), c.F32(), c.F32() };
            nodes.Trans[i] = new double[] { c.F32(), c.F32(), c.F32() };
            nodes.Names[i] = c.Str();
        }
        foreach (BeyondChunk bind in chunks.Where(ch => ch.Tag == "BIND"))
        {
            c = new BeyondCursor(asset, bind.DataStart, bind.End, what + " BIND");
            for (int i = 0, count = c.Count(68, "bind"); i < count; i++)
            {
                uint at = c.U32();
                if (at >= n)
                    throw new InvalidDataException($"{what}: a bind names node {at} of {n}");
                var m = new double[16];
                for (int k = 0; k < 16; k++)
                    m[k] = c.F32();
                chpr.Binds[(int)at] = m;
            }
        }
        BeyondChunk ctx = BeyondForm.Find(chunks, "RCTX", what);
        c = new BeyondCursor(asset, ctx.DataStart, ctx.End, what + " RCTX");
        for (int i = 0, count = c.Count(4, "render context"); i < count; i++)
        {
            var rc = new RenderContext { BoneIds = new ushort[c.Count(2, "bone")] };
            for (int k = 0; k < rc.BoneIds.Length; k++)
                rc.BoneIds[k] = c.U16();
            chpr.RenderContexts.Add(rc);
        }
        foreach (BeyondChunk anim in chunks.Where(ch => ch.Tag == "ANIM"))
        {
            c = new BeyondCursor(asset, anim.DataStart, anim.End, what + " ANIM");
            for (int i = 0, count = c.Count(20, "clip"); i < count; i++)
            {
                var a = new Anim { Name = c.Str(), Set = checked((int)c.U32()), RateFactor = c.F32(), Frames = checked((int)c.U32()) };
                a.Data = c.Bytes(c.Count(1, "track byte"));
                chpr.Anims.Add(a);
            }
        }
        return chpr;
    }
}

/// <summary>The three channels a joint's clip can key.</summary>
public enum ChprSlot
{
    Rot,
    Trans,
    Scale,
}

/// <summary>A clip whose tracks cannot be decoded or combined.</summary>
public sealed class ChprAnimException(string message) : Exception(message);
