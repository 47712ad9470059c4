/*
 * Automates a boss fight by damaging its exposed parts every frame once the player has had control
 * for a while. Step is called once per frame: it resets tracking when the room or host movie
 * changes, then waits until a tracked enemy is present with no camera sequence or dialog pause for
 * ControlFrames frames. It then records the movie serial and starts hitting. It finishes when a
 * Gorea movie starts after a fight began, or when no tracked enemy remains outside the Gorea rooms
 * after at least one fight frame.
 */
using System;
using MphRead;
using MphRead.Entities;
using MphRead.Entities.Enemies;
using MphRead.Formats;

namespace MphRecomp.Campaign;

public sealed class GoreaSkip {
    private int _movieSerial = -1;
    private int _room = -1;
    private int _readyFrames = 0;

    private const int ControlFrames = 60;

    private const ushort ArmHit = 20;
    private const ushort SphereHit = 20;
    private const ushort OmegaHit = 120;

    public static bool IsGoreaRoom(int roomId) => roomId == GoreaRoomId || roomId == GoreaMirrorId;
    private const int GoreaRoomId = 91;
    private const int GoreaMirrorId = 92;

    private int _frames = 0;
    private int _hits = 0;
    private BeamProjectileEntity? _omega;

    public bool Done { get; private set; }
    public bool Fighting => _movieSerial >= 0 && !Done;
    public Action<string>? Trace { get; set; }
    public string Report => $"{_hits} hits over {_frames} frames";

    public void Step(Scene scene) {
        if (Done) {
            return;
        }
        // A new movie serial mid-fight means a cutscene started. A Gorea movie ends the skip; any
        // other movie makes it wait for control again.
        if (_movieSerial >= 0 && scene.HostMovieSerial != _movieSerial) {
            if (scene.HostMovie is Movie.Gorea1Movie or Movie.Gorea2Movie or Movie.Gorea3Movie) {
                Done = true;
                return;
            }
            _movieSerial = -1;
            _readyFrames = 0;
        }
        // Entering another room clears the cached Omega projectile, so it is built again on next
        // use.
        if (scene.RoomId != _room) {
            _room = scene.RoomId;
            _movieSerial = -1;
            _readyFrames = 0;
            _omega = null;
        }
        Enemy28Entity? gorea = null;
        bool present = false;
        foreach (EntityBase entity in scene.Entities) {
            if (entity is Enemy24Entity or Enemy31Entity) {
                present = true;
            } else if (entity is Enemy28Entity boss) {
                present = true;
                gorea = boss;
            }
        }
        if (_movieSerial < 0) {
            // No tracked enemy, an active camera sequence or a dialog pause each restart the wait
            // for control.
            if (!present || CameraSequence.Current is not null || GameState.DialogPause) {
                _readyFrames = 0;
                // won
                if (!present && _frames > 0 && GameState.TransitionState == TransitionState.Inactive &&
                        !IsGoreaRoom(scene.RoomId)) {
                    Done = true;
                }
                return;
            }
            // Because of the pre-increment, hitting starts on the 60th ready frame in a row.
            if (++_readyFrames < ControlFrames) {
                return;
            }
            _movieSerial = scene.HostMovieSerial;
        }
        _frames++;
        foreach (EntityBase entity in scene.Entities) {
            switch (entity) {
                case Enemy26Entity arm when Open(arm): {
                    if (!arm.ArmFlags.TestFlag(GoreaArmFlags.Dead)) {
                        Hit(arm, ArmHit, null, $"arm #{entity.Id} damage {arm.Damage}");
                    }
                    break;
                }
                case Enemy29Entity sphere1 when Open(sphere1): {
                    if (gorea is not null) {
                        // Caps sphere damage per phase. With 3 phases left, required is 1000; at
                        // 950 damage the hit is min(20, 50) = 20, and at 990 it is 10, so it never
                        // passes the cap.
                        int required = SphereDamagePerPhase * (4 - gorea.PhasesLeft);
                        if (sphere1.Damage < required) {
                            Hit(sphere1, (ushort)Math.Min(SphereHit, required - sphere1.Damage),
                                null, $"seal sphere 1 damage {sphere1.Damage} " +
                                $"(phases left {gorea.PhasesLeft})");
                        }
                    }
                    break;
                }
                case Enemy32Entity sphere2 when Open(sphere2): {
                    // The projectile is made once per room and moved onto the sphere, so the hit
                    // carries the main player's Omega beam.
                    _omega ??= new BeamProjectileEntity(scene) { Owner = PlayerEntity.Main, Beam = BeamType.Omega, BeamKind = BeamType.Omega };
                    _omega.Position = sphere2.Position;
                    Hit(sphere2, OmegaHit, _omega, $"seal sphere 2 damage {sphere2.Damage}");
                    break;
                }
            }
        }
    }

    private const int SphereDamagePerPhase = 1000;

    /// <summary>
    /// A part is only hit while it is flagged instantly vulnerable and is not frozen.
    /// </summary>
    private static bool Open(EnemyInstanceEntity part) => part.Flags.TestFlag(EnemyFlags.VulnInstant) &&
        !part.Flags.TestFlag(EnemyFlags.Frozen);

    /// <summary>
    /// Counts each hit for Report and passes its label to Trace when one is set.
    /// </summary>
    private void Hit(EnemyInstanceEntity part, ushort damage, EntityBase? source, string what) {
        part.TakeDamage(damage, source);
        _hits++;
        Trace?.Invoke("hit " + what);
    }
}
