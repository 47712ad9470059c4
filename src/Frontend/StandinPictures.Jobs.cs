using MphRead;
using MphRecomp.Multiplayer;

namespace MphRecomp.Frontend;

// The host's portrait renderer, in software.
public static partial class StandinPictures
{
    /// <summary>
    /// Takes every queued portrait job: draws a stand-in skin, or a copy of a DS model in its look or palette, writes the
    /// two pictures and reports the job finished. A body mesh has no software renderer here, so its job finishes without
    /// pictures. Run once a frame while CharacterPictures.HostRenders is on; returns how many jobs it took.
    /// </summary>
    public static int RenderQueued()
    {
        int taken = 0;
        while (CharacterPictures.TryTake(out CharacterPictureJob job))
        {
            taken++;
            (byte[], byte[])? pictures = null;
            try
            {
                if (job.Standin && Load(job.Skin) is MphRead.Model model)
                {
                    pictures = Draw(model, job.Skin);
                }
                else if (job.DsModel != null)
                {
                    MphRead.Model copy = Read.GetModelInstance(job.DsModel, false, default(MetaDir), true).Model;
                    // A palette copy wears the seat's own look in the copy's variant; a seat without a look its hunter colour.
                    LookAlikes.Look look = job.DsLook == LookAlikes.Look.Palette ? LookAlikes.For(job.Seat) : job.DsLook;
                    int recolor = look == LookAlikes.Look.None ? HunterColours.RecolorFor(job.DsModel, job.Copy)
                        : LookAlikes.RecolorFor(look, CharacterPictures.VariantOf(job.Copy), job.DsModel);
                    pictures = DrawColour(copy, job.Rig, job.Float, Math.Max(0, recolor));
                }
                if (pictures is (byte[] full, byte[] head))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(job.Full)!);
                    Import.PngOut.Write(job.Full, full, CharacterPictures.FullW, CharacterPictures.FullH);
                    Import.PngOut.Write(job.Head, head, CharacterPictures.HeadW, CharacterPictures.HeadH);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"character picture: {job.Key}: {e.Message}");
                pictures = null;
            }
            CharacterPictures.Finished(job, pictures != null);
        }
        return taken;
    }
}
