using System;
using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

/// <summary>
/// Crawl placement and clip choice for a body that carries the squat clip set.
/// </summary>
public static class BrawlZeroSuitCrawl
{
    private const string Down = "Squat";
    private const string Wait = "SquatWait";
    private const string Forward = "SquatF";
    private const string Back = "SquatB";
    private const float MoveMin = 0.004f;
    private const float TopRate = 1.0f;
    private const float MinRate = 0.35f;

    /// <summary>
    /// Only the forward and wait clips are checked. The squat and back clips are not.
    /// </summary>
    public static bool Has(NativeBody body) => body.Game == "ssbb" && body.Clip(Forward) != null && body.Clip(Wait) != null;

    /// <summary>Places the body below the collision sphere's floor by the hunter's
    /// pickup height, facing the crawl direction.</summary>
    public static Matrix4 ModelMatrix(NativeBody body, PlayerEntity p)
    {
        Vector3 c = p.Volume.SpherePosition;
        float floor = c.Y - p.Volume.SphereRadius;
        // MinPickupHeight is fixed-point and sets how far below the sphere's floor the body sits.
        float pivot = Fixed.ToFloat(Metadata.PlayerValues[(int)p.Hunter].MinPickupHeight);
        var at = new Vector3(c.X, floor - pivot, c.Z);
        return body.ModelMatrix(p.Hunter, at, p.CrawlFacing);
    }

    /// <summary>Player-scoped crawl poser.</summary>
    public sealed class Animator
    {
        private readonly NativeBodyAnimator _a;

        /// <summary>Set once the body is down, so a stop plays the wait loop instead of squatting again.</summary>
        private bool _down;

        public Animator(NativeBody body, BodyClips map) => _a = new NativeBodyAnimator(body, map);

        /// <summary>The underlying animator, so sibling animators drive the same body.</summary>
        public NativeBodyAnimator Clips
        {
            get { return _a; }
        }

        public string Playing => _a.Playing;

        public void Step(PlayerEntity p, bool crawling, float dt)
        {
            if (!crawling)
            {
                // Leaving the crawl clears the flag, so the next crawl begins with the squat
                // again.
                _down = false;
                return;
            }
            var move = new Vector3(p.Speed.X, 0, p.Speed.Z);
            float speed = move.Length;

            if (speed < MoveMin || p.IsMorphing)
            {
                // The first stop plays the squat once and then goes to SquatWait. Stops after
                // moving go straight to the wait loop.
                _a.Step(_down ? new BodyClips.Choice("wait", Wait, true) : new BodyClips.Choice("down", Down, false, 1f, false, Wait), dt);
                return;
            }
            _down = true;
            Vector3 fac = p.CrawlFacing;
            // Movement counts as backward only when it runs against the facing by more than 0.3 of
            // the speed.
            bool back = Vector3.Dot(move, fac) < -0.3f * speed;

            float cap = Fixed.ToFloat(p.Values.WalkSpeedCap) / 4f;
            // Example: a cap of 0.4 gives 0.1, so a speed of 0.05 plays at 0.5. The result is
            // clamped to 0.35..1.2, and a cap of zero or less plays at TopRate.
            float rate = Math.Clamp(cap > 0 ? speed / cap * TopRate : TopRate, MinRate, 1.2f);
            _a.Step(back ? new BodyClips.Choice("back", Back, true, rate) : new BodyClips.Choice("fwd", Forward, true, rate), dt);
        }
    }
}
