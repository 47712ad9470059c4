using OpenTK.Mathematics;

namespace MphRecomp.Arenas.Editor;

// Jump-pad launches, simulated one tick at a time.
public static class MapPads {
    public const float Gravity = 0.018798828f;
    public const float PadRadius = 1;
    public const float PadHeight = 1;
    public const ushort Lock = 1;
    public const float MaxSpeed = 1.6f;
    private const int MaxTicks = 600;
    // Standing point below the player's origin.
    public const float Stand = 0.75f;
    // Probe heights above each arc point, checked by Hits.
    private static readonly float[] Body = [ 0.3f, 0.9f, 1.5f ];
    // Raise the apex until the flown arc is no longer blocked, then retry lower apexes.
    private const float ApexStep = 0.5f;
    private const int ApexTries = 80;

    // One sample per tick. While the position is within PadHeight above the pad and inside
    // PadRadius of it, the pad sets the velocity to v; otherwise gravity applies. ticks is the
    // interpolated landing tick, or MaxTicks if the flight never lands.
    public static List<Vector3> Fly(Vector3 p0, Vector3 v, float landY, out float ticks) {
        List<Vector3> arc = [ p0 ];
        Vector3 feet = new(0, MapPads.Stand, 0);
        Vector3 p = p0 + feet;
        Vector3 dv = Vector3.Zero;
        // Positions in the loop carry the Stand offset, so the landing height carries it too.
        float landing = landY + Stand;
        int hold = 0;
        ticks = MaxTicks;
        for (int frame = 1; frame <= MaxTicks; frame++) {
            float dx = p.X - p0.X;
            float dz = p.Z - p0.Z;
            // p starts Stand above p0, inside the PadHeight band, so the first tick always takes
            // v.
            bool engaged =
                p.Y >= p0.Y && p.Y < p0.Y + PadHeight
                && dx * dx + dz * dz < PadRadius * PadRadius;
            if (engaged) {
                dv = v;
                hold = 0;
            }
            else if (hold > 0) {
                hold--;
            }
            else {
                dv.Y -= Gravity;
            }
            Vector3 q = p + dv;
            // Requiring dv.Y < 0 keeps a target level with the pad from counting as landed on the
            // first rising tick.
            if (dv.Y < 0 && q.Y <= landing && p.Y >= landing) {
                // Fraction of this tick spent above the landing height. With p.Y 2, q.Y 1.5 and
                // landing 1.8, f is 0.4 and ticks is frame - 0.6.
                float f = (p.Y - landing) / (p.Y - q.Y);
                arc.Add(Vector3.Lerp(p, q, f) - feet);
                ticks = frame - 1 + f;
                break;
            }
            p = q;
            arc.Add(p - feet);
        }
        return arc;
    }

    // Solves the launch: raise the apex until the arc is no longer blocked, then retry lower
    // apexes; the XZ runout is scaled so the flight lands at the target's height. MaxSpeed is
    // only reported through TooFar, not enforced.
    public static Launch Solve(Vector3 pad, Vector3 target, Func<Vector3, Vector3, bool>? blocked = null) {
        // Clamped so a target below the pad does not lower the apex. With the pad at the origin
        // and the target at (30, 4, 40), apex = 4 + 2.5 + 0.15 * 50 = 14.
        float rise = MathF.Max(0, target.Y - pad.Y);
        float apex = rise + 2.5f + 0.15f * new Vector2(target.X - pad.X, target.Z - pad.Z).Length;
        Launch launch = Solve(pad, target, apex);
        if (blocked == null || !Hits(launch.Arc, blocked)) {
            return launch;
        }
        for (int i = 1; i <= ApexTries; i++) {
            Launch raised = Solve(pad, target, apex + i * ApexStep);
            // Raising stops at the first launch over MaxSpeed.
            if (raised.TooFar) {
                break;
            }
            if (!Hits(raised.Arc, blocked)) {
                return raised;
            }
        }
        // Lowering keeps the apex at least ApexStep above the target's rise.
        for (float lower = apex - ApexStep; lower >= rise + ApexStep; lower -= ApexStep) {
            Launch raised = Solve(pad, target, lower);
            if (raised.TooFar) {
                break;
            }
            if (!Hits(raised.Arc, blocked)) {
                return raised;
            }
        }
        // No tried apex cleared, so the first launch is returned, marked blocked.
        return new Launch(launch.Vector, launch.Arc, launch.TooFar, true);
    }

    // True when any arc segment, probed at each Body height, is blocked.
    private static bool Hits(List<Vector3> arc, Func<Vector3, Vector3, bool> blocked) {
        for (int i = 1; i < arc.Count; i++) {
            foreach (float body in Body) {
                if (blocked(arc[i - 1] + new Vector3(0, body, 0), arc[i] + new Vector3(0, body, 0))) {
                    return true;
                }
            }
        }
        return false;
    }

    public readonly struct Launch(Vector3 v, List<Vector3> arc, bool tooFar, bool blocked = false) {
        public readonly Vector3 Vector = v;
        public readonly List<Vector3> Arc = arc;
        public readonly bool TooFar = tooFar;
        public readonly bool Blocked = blocked;
    }

    private static Launch Solve(Vector3 pad, Vector3 target, float apex) {
        Vector2 toward = new(target.X - pad.X, target.Z - pad.Z);
        float range = toward.Length;
        // With no XZ offset, dir is zero and the launch goes straight up.
        Vector2 dir = range > 0.001f ? toward / range : Vector2.Zero;

        float lo = 0.02f, hi = 3;
        // The bisection assumes Peak rises with vy. An apex above Peak(3) leaves vy near 3.
        for (int i = 0; i < 40; i++) {
            float mid = (lo + hi) / 2;
            if (Peak(pad, mid) < apex) {
                lo = mid;
            }
            else {
                hi = mid;
            }
        }
        float vy = (lo + hi) / 2;

        // Up to six passes: the XZ runout is estimated under the current vector, then rescaled.
        float scale = 0;
        Vector3 v;
        for (int pass = 0; pass < 6 && range > 0.001f; pass++) {
            Fly(pad, new Vector3(dir.X * scale, vy, dir.Y * scale), target.Y, out float t);
            // The first pass flies with no XZ speed to get the airtime, and later passes refine
            // it. MathF.Max(1, t) avoids dividing by a near-zero airtime. A range of 30 over 60
            // ticks gives 0.5 per tick.
            scale = range / MathF.Max(1, t);
        }
        v = new Vector3(dir.X * scale, vy, dir.Y * scale);

        List<Vector3> arc = Fly(pad, v, target.Y, out _);
        return new Launch(v, arc, v.Length > MaxSpeed);
    }

    // Peak height above the pad for an upward vector.
    private static float Peak(Vector3 pad, float vy) {
        float peak = 0;
        // The landing height is far below the pad so the vertical flight is not cut short. The
        // loop stops once the flight falls 0.5 below its peak.
        foreach (Vector3 p in Fly(pad, new Vector3(0, vy, 0), pad.Y - 1000, out _)) {
            if (p.Y - pad.Y > peak) {
                peak = p.Y - pad.Y;
            }
            else if (p.Y - pad.Y < peak - 0.5f) {
                break;
            }
        }
        return peak;
    }
}
