namespace MphRecomp.Frontend
{
    public sealed partial class PrimeMap
    {
        /// <summary>
        /// The level's two areas down the right edge, one slot each: the area's octolith (the crystal once found, the
        /// red one once lost) with its three artifacts around it, each once found.
        /// </summary>
        void DrawSlots(float right, float top, float a)
        {
            for (int k = 0; k < 2; k++)
            {
                int area = _pair + k;
                float cy = top + 12.0f + k * 30.0f;
                if ((_info.LostOctoliths & (1u << area)) != 0)
                {
                    Slot(_red[0], right, cy, a);
                }
                else if ((_info.FoundOctoliths & (1 << area)) != 0)
                {
                    Slot(_crystal[0], right, cy, a);
                }
                for (int i = 0; i < ArtifactAt.Length; i++)
                {
                    if ((_info.Artifacts & (1u << (area * 3 + i))) != 0)
                    {
                        Slot(_art[area], right + ArtifactAt[i].Item1 * SlotK, cy + ArtifactAt[i].Item2 * SlotK, a);
                    }
                }
            }
        }
        void Slot(int tex, float cx, float cy, float a)
        {
            UiTexture t = _textures[tex];
            Centred(tex, cx, cy, t.Width, t.Height, a);
        }
    }
}
