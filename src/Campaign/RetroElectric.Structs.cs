/*
 * Holds the drawable line record and each bolt's state: endpoints, tangents, an optional moving
 * far end, shape seed, age, life and three widths.
 */
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

public sealed partial class RetroElectric
{
    public readonly record struct Line(Vector3[] Points, float WidthPx, Vector4 Color, int Layer, uint Texture);

    private sealed class Bolt
    {
        public Vector3 P0;
        public Vector3 V0;
        public Vector3 P1;
        public Vector3 V1;
        public Func<Vector3>? EndAt;
        public int Seed;
        public int Age;
        public int Life;
        public Vector3[] Points = [];
        /// <summary>
        /// One width per line layer, read from LWD1 to LWD3 at the bolt's age.
        /// </summary>
        public readonly float[] Width = new float[3];
    }
}
