using System.IO;
using MphRead;
using MphRecomp.Anim;
using MphRecomp.Assets;
using OpenTK.Mathematics;

namespace MphRecomp.Import.Hd;

/// <summary>
/// The trophy rig fit: fits the hunter's rig onto the HUNTER READ FROM THE DAE
/// itself, not the EXE's textual hunter positions. The converter recentres an import on the
/// exact vertex mean of the whole model, and its output matches the per-hunter DAE exports
/// vertex for vertex, so the DAE's own read vertex list (in import space) is exactly the cloud
/// other hunters' imports come out in, while the EXE's textual positions are only that cloud by
/// eye. Both variants are always produced: the rigid pose (boot-safe, the game's solver) with its
/// ARROW layout, then the honest retro articulation, which goes on disk as its own file. The
/// playtest compares them in a real hunt.
/// </summary>
public static class HdRigBuild
{
    private const string Crlf = "\r\n";

    /// <summary>
    /// Throws when the name maps to no hunter. Read is every mesh's positions in mesh order, in the
    /// DAE's own space.
    /// </summary>
    private static (Hunter Hunter, Model Skeleton, List<Vector3> Read) Inputs(string daePath, string name)
    {
        if (!TrophyRigs.TryHunterFor(name, out var hunter))
        {
            throw new InvalidDataException($"{name}: no hunter skeleton is mapped to it (TrophyRigs.RigOf)");
        }

        var skeleton = Read.GetModelInstance(Metadata.HunterModels[hunter][0]).Model;
        var dae = DaeModel.Load(daePath);
        return (hunter, skeleton,
            dae.Meshes.SelectMany(m => m.Positions).Select(p => new Vector3(p.X, p.Y, p.Z)).ToList());
    }

    /// <summary>
    /// Re-fits the named variant now and rewrites its file (the asset editor's button; the game
    /// re-fits nothing).
    /// </summary>
    public static bool Refit(string daePath, string name, string key, Action<string>? log = null)
    {
        var (_, skeleton, read) = Inputs(daePath, name);
        // First throws when no variant has this key.
        var v = TrophyRigIO.Variants.First(v => v.Key == key);
        // Returns false when the fit yields nothing.
        return TrophyRigIO.LoadOrFitVariant(daePath, skeleton, read, v, true, log) != null;
    }

    /// <summary>
    /// The import flow: the ARROW rig (the boot-safe pose the game ships today, with the
    /// gear-ring layout RetroLayout generates from the recipe) and the RETRO articulation,
    /// always both, each cached at its own path (the unset variant is the selection), so the
    /// playtest can compare them in a real hunt. Each reports its own steps and budget-cuts.
    /// </summary>
    public static void Run(string daePath, RetroTrophy.Result conv, HdRecipe h,
        Action<float, string> progress, CancellationToken ct)
    {
        var (hunter, skeleton, read) = Inputs(daePath, h.Name);

        // The progress lambdas capture the variable at, not its value, so setting it to 0.9 below
        // moves the retro fit's messages there too.
        float at = 0.75f;
        var rigid = TrophyRigIO.Variants.First(v => v.Key == "rigid");
        var retro = TrophyRigIO.Variants.First(v => v.Key == "retro");

        progress(0.75f, $"fitting the {hunter} rig (rigid)");
        var arrow = TrophyRigIO.LoadOrFitVariant(daePath, skeleton, read, rigid, true,
                        s => progress(at, s)) ?? throw new InvalidDataException(
                            $"{h.Name}: the rigid rig could not be built");
        // Cancellation is only seen between steps, so a fit that is already running completes.
        ct.ThrowIfCancellationRequested();

        // Read triangles as the fit indexes them: by its own position index, dropping any
        // triangle with a vertex it cannot find or that it hides.
        var tris = new List<(int, int, int)>();
        // Read is taken as consecutive triples, and one or two leftover positions form no
        // triangle.
        for (int k = 0; k + 2 < read.Count; k += 3)
        {
            // IndexOf gives a negative index for a position the fit does not know.
            int a = arrow.IndexOf(new System.Numerics.Vector3(read[k].X, read[k].Y, read[k].Z));
            int b = arrow.IndexOf(new System.Numerics.Vector3(read[k + 1].X, read[k + 1].Y, read[k + 1].Z));
            int c = arrow.IndexOf(new System.Numerics.Vector3(read[k + 2].X, read[k + 2].Y, read[k + 2].Z));
            if (a >= 0 && b >= 0 && c >= 0 && !arrow.HidesTriangle(a, b, c))
            {
                tris.Add((a, b, c));
            }
        }

        // Kept in the fit's index order so the triangle indices above point into it.
        var verts = arrow.Vertices.Select(p => new System.Numerics.Vector3(p.X, p.Y, p.Z)).ToList();
        var cuts = new List<string>();
        string layout = RetroLayout.Build(conv, h, verts, tris, cuts);
        foreach (string cut in cuts)
        {
            progress(at, cut);
        }

        // The layout built from the rigid fit is stored at the rigid variant's path, with CRLF
        // line ends. Cancelling after this leaves the layout on disk without the retro fit that
        // follows.
        File.WriteAllText(TrophyRigIO.LayoutPathFor(daePath, rigid), layout.Replace("\n", Crlf));
        ct.ThrowIfCancellationRequested();

        progress(at = 0.9f, "fitting the retro rig");
        // Only a null result matters here, and the fitted rig itself is not used further.
        _ = TrophyRigIO.LoadOrFitVariant(daePath, skeleton, read, retro, true,
            s => progress(at, s)) ?? throw new InvalidDataException(
                $"{h.Name}: the retro rig could not be built");
    }
}
