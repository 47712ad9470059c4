namespace MphRecomp.Import.Retro3;

// A Corruption bone animation (ANIM version 3): laid out as Echoes' compressed animations
// (see Retro.Anim).
public static class Anim3
{
    public static Retro.Anim Load(byte[] b)
    {
        if (b.Length < 4 || Be.U32(b, 0) != 3) throw new InvalidDataException("not a Corruption animation (ANIM version 3)");
        return Retro.Anim.Compressed(b, true);
    }
}
