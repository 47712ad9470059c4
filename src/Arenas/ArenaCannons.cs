using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

/// <summary>
/// The arenas' launch pads (the rooms' cannons and lifts), as the recipes and the rooms' own finds give them: each is
/// a jump pad in the arena's entities.
/// </summary>
public static class ArenaCannons
{
    /// <summary>
    /// One pad: where it stands (the slot it sits in and the pad's top), its launch (the vector in room units a
    /// frame), where it aims and lands, how long the launched player has no control, whether the alt form may use it,
    /// whether it was dropped, and the plan that found it with how far its flight misses.
    /// </summary>
    public sealed class Cannon
    {
        public string Name { get; set; } = "";
        public string Rule { get; set; } = "";
        public float[] Slot { get; set; } = [];
        public float[] Pad { get; set; } = [];
        public float[] Marker { get; set; } = [];
        public float[] Launch { get; set; } = [];
        public float[] Target { get; set; } = [];
        public ushort LockFrames { get; set; }
        public bool AltOk { get; set; }
        public bool Dropped { get; set; }
        public string Plan { get; set; } = "";
        public float[] Landed { get; set; } = [];
        public float Miss { get; set; }
        public float AltMiss { get; set; }
        public float[] AltLanded { get; set; } = [];
    }

    /// <summary>How far, at most 4, a body can move from a floor point in every direction: eight ways at chest height,
    /// the nearest wall's distance.</summary>
    public static float Room(ArenaRaycaster ray, Vector3 floor)
    {
        const float Reach = 4f;
        Vector3 chest = floor + Vector3.UnitY;
        float room = Reach;
        for (int k = 0; k < 8; k++)
        {
            float a = k * MathF.PI / 4;
            var way = new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * Reach;
            if (ray.Cast(chest, chest + way) is ({ } t, _))
                room = MathF.Min(room, t * Reach);
        }
        return room;
    }
}
