// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Models by name: the stand-in reads no model files, so a model is what HostBuildModel builds for the name,
// or else an empty model of that name. Loaded models are kept by name until removed.
using System.Runtime.InteropServices;

namespace MphRead;

public static partial class Read
{
    /// <summary>Asked first for every model built, with its name: the model, or null to pass. Builders chain the
    /// value they find.</summary>
    public static Func<string, Model?>? HostBuildModel;

    private static readonly Dictionary<string, Model> _modelCache = new();
    private static readonly Dictionary<string, Model> _fhModelCache = new();

    /// <summary>An instance of the named model, loaded once; with copy, a model built anew for this instance
    /// alone.</summary>
    public static ModelInstance GetModelInstance(string name, bool firstHunt = false, MetaDir dir = MetaDir.Models,
        bool copy = false)
    {
        if (copy)
        {
            return new ModelInstance(Build(name, firstHunt));
        }
        Dictionary<string, Model> cache = firstHunt ? _fhModelCache : _modelCache;
        lock (cache)
        {
            if (!cache.TryGetValue(name, out Model? model))
            {
                model = Build(name, firstHunt);
                cache[name] = model;
            }
            return new ModelInstance(model);
        }
    }

    /// <summary>An instance of a room's model, by the room's name.</summary>
    public static ModelInstance GetRoomModelInstance(string name) => GetModelInstance(name);

    /// <summary>A room's model, built anew.</summary>
    public static Model ReadRoomModelUncached(RoomMetadata meta) => Build(meta.Name, false);

    /// <summary>A model from its file (and animation file), under the given name, built anew.</summary>
    public static Model ReadModelFile(string name, string path, string? animationPath, bool firstHunt) => Build(name, firstHunt);

    private static Model Build(string name, bool firstHunt)
    {
        if (HostBuildModel?.Invoke(name) is Model model)
        {
            return model;
        }
        // The model the stand-in cannot read has no parts; its recolours are the ones the host adds.
        IReadOnlyList<Recolor> recolors = HostExtraRecolors?.Invoke(name, [])?.ToList() ?? [];
        return new Model(name, firstHunt, new Header { Scale = Fixed.One }, [], [], [], [], [], new AnimationResults(), [],
            recolors, [], [], [], [], []);
    }

    /// <summary>A struct from its bytes, in its marshalled layout.</summary>
    public static T ReadStruct<T>(byte[] bytes) where T : struct
    {
        GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
        }
        finally
        {
            handle.Free();
        }
    }
}
