using MphRead;
using MphRead.Effects;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Holiday;

/// <summary>
/// Every few seconds, spawns a short-lived cloud of breath in front of the face of each visible remote player
/// that is alive, not in alt form and not under a roof.
/// </summary>
public static class HolidayBreath {
    private const float Every = 3.2f;
    private const float Spread = 1.4f;
    private const float Ahead = 0.45f;
    private const float AheadMain = 0.7f;
    private const float Down = 0.15f;
    private const float DownMain = 0.3f;

    // the cosmetic effect spawned as the breath
    private static int _puff = 39;

    // the longest a breath particle may live, in seconds
    private static float _life = 1.2f;

    private static readonly Random _random = new();
    private static readonly Dictionary<int, float> _next = new();
    private static readonly List<(EffectElementEntry effect, float creationTime)> _puffs = new();

    private static Scene? _scene;

    public static void Frame(Scene scene, Func<Vector3, bool> roofAbove) {
        // Player indices and spawned effects belong to one scene, so both are dropped when the
        // scene changes.
        if (!ReferenceEquals(scene, _scene)) {
            _scene = scene;
            _next.Clear();
            _puffs.Clear();
        }
        Shorten();
        float elapsed = scene.ElapsedTime;
        IReadOnlyList<PlayerEntity> players = PlayerEntity.Players;
        for (int index = 0; index < players.Count && index < PlayerEntity.PlayerCount; index++) {
            PlayerEntity? player = players[index];
            if (player == null || !player.LoadFlags.TestFlag(LoadFlags.MPK) || player.Health <= 0 || player.IsAltForm || player.IsMainPlayer) {
                continue;
            }
            // A player seen for the first time gets a random first delay within Every, so players
            // do not all puff together. A due time beyond the longest interval ever scheduled
            // means elapsed time went back, and it is redrawn the same way.
            if (!_next.TryGetValue(index, out float due) || due > elapsed + Every + Spread) {
                _next[index] = elapsed + (float) _random.NextDouble() * Every;
                continue;
            }
            if (elapsed < due) {
                continue;
            }
            // Rescheduled before the roof test, so a covered player is tried again next interval
            // rather than every frame.
            _next[index] = elapsed + Every + (float) _random.NextDouble() * Spread;
            Vector3 eye = player.CameraInfo.Position;
            if (roofAbove(eye)) {
                continue;
            }
            Vector3 ahead = player.CameraInfo.Facing;
            bool isMain = player.IsMainPlayer;
            Vector3 start = eye + ahead * (isMain ? AheadMain : Ahead) - new Vector3(0f, isMain ? DownMain : Down, 0f);
            EffectElementEntry? effect = scene.HostSpawnCosmeticEffect(_puff, Matrix4.CreateTranslation(start));
            if (effect != null) {
                // The creation time is kept so Shorten can tell when this entry has been reused by
                // another effect.
                _puffs.Add((effect, effect.CreationTime));
            }
        }
    }

    // Drops puffs that were reused or have finished, and caps the lifespan of the particles of the rest.
    private static void Shorten() {
        // Walks backward so RemoveAt does not skip the following entry.
        for (int i = _puffs.Count - 1; i >= 0; i--) {
            (EffectElementEntry effect, float creationTime) = _puffs[i];
            if (effect.CreationTime != creationTime || effect.Expired && effect.Particles.Count == 0) {
                _puffs.RemoveAt(i);
                continue;
            }
            foreach (EffectParticle particle in effect.Particles) {
                if (particle.Lifespan > _life) {
                    particle.Lifespan = _life;
                    // Expiration moves with the lifespan, so the particle dies at the capped age.
                    particle.ExpirationTime = particle.CreationTime + _life;
                }
            }
        }
    }
}
