namespace MphRecomp.Import.Beyond;

using System;
using System.Collections.Generic;

/// <summary>
/// One model from a pak: the archives holding its model file and its character file, and the
/// meshes built from them.
/// </summary>
public sealed class BeyondPakModelSource : IBeyondModelSource
{
    public string Name { get; }
    public IReadOnlyList<BeyondMesh> Meshes { get; }

    /// <summary>The mesh file and its decoded geometry, kept whole for its other chunks.</summary>
    public BeyondModelFile Model { get; }

    /// <summary>The character file's bone table.</summary>
    public BeyondSkinTable Skin { get; }

    /// <summary>
    /// The model's meshes as built, before they are turned into the BeyondMesh form Meshes holds.
    /// </summary>
    public IReadOnlyList<BeyondModelMesh> ModelMeshes { get; }

    public BeyondPakModelSource(IReadOnlyList<BeyondArchive> archives, Guid modelId, Guid characterId,
        BeyondModelFile.Selection selection = BeyondModelFile.Selection.TopLevel, string? name = null)
    {
        Name = name ?? $"SMDL {modelId}";
        // The model and its character file may sit in different archives, so each is looked up on
        // its own.
        Model = BeyondModelFile.Read(Holder(archives, modelId, "model"), modelId);
        Skin = BeyondSkinTable.FromChpr(Holder(archives, characterId, "character file").ReadAsset(characterId));
        var full = Model.BuildMeshes(selection, Skin);
        var meshes = new List<BeyondMesh>(full.Count);
        // Meshes and ModelMeshes stay in the same order, one entry for each.
        foreach (var m in full)
            meshes.Add(m.ToBeyondMesh());
        ModelMeshes = full;
        Meshes = meshes;
    }

    /// <summary>Which of the archives holds an asset; none is a lookup failure naming what it was for.</summary>
    public static BeyondArchive Holder(IReadOnlyList<BeyondArchive> archives, Guid id, string what = "asset")
    {
        // When several archives hold the id, the first one in the list is used.
        foreach (var archive in archives)
            if (archive.Contains(id))
                return archive;
        throw new KeyNotFoundException($"{what} {id} is in none of the {archives.Count} archives given");
    }
}
