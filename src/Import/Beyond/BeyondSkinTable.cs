namespace MphRecomp.Import.Beyond;

using System;
using System.Collections.Generic;

/// <summary>
/// A character file's skin table: one slot per bone id of its render contexts, in order, each
/// named through the file's absolute node list; a bone id no node names gets "?".
/// </summary>
public sealed class BeyondSkinTable
{
    /// <summary>bone names, indexed by slot</summary>
    public string[] Names = Array.Empty<string>();
    /// <summary>the skin's bone reference per slot</summary>
    public ushort[] BoneIds = Array.Empty<ushort>();
    /// <summary>Slots whose bone id matched none of the file's absolute nodes.</summary>
    public readonly List<int> Unmatched = new();

    public int Count => Names.Length;

    public static BeyondSkinTable FromChpr(Chpr chpr)
    {
        var nodeNames = new Dictionary<int, string>();
        for (var i = 0; i < chpr.AbsNodes.Ids.Length; i++)
            nodeNames.TryAdd((int)chpr.AbsNodes.Ids[i] & 0xFFFF, chpr.AbsNodes.Names[i]);
        var names = new List<string>();
        var boneIds = new List<ushort>();
        var table = new BeyondSkinTable();
        foreach (var context in chpr.RenderContexts)
        {
            // Slots run on across contexts: a second context's first bone takes the slot after the
            // first context's last one.
            foreach (ushort boneId in context.BoneIds)
            {
                if (nodeNames.TryGetValue(boneId, out var name))
                {
                    names.Add(name);
                }
                else
                {
                    // names.Count before the add is this bone's slot.
                    table.Unmatched.Add(names.Count);
                    names.Add("?");
                }
                boneIds.Add(boneId);
            }
        }
        table.Names = names.ToArray();
        table.BoneIds = boneIds.ToArray();
        return table;
    }

    public static BeyondSkinTable FromChpr(byte[] chprAsset) => FromChpr(Chpr.Parse(chprAsset));
}
