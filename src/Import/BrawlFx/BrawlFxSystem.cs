/*
 * Runs one particle effect frame by frame and turns its live particles into camera-facing quads.
 * The constructor places a root emitter for the named effect. Each Step first re-places every
 * emitter and lets live ones spawn particles, then ages, moves and removes particles, whose
 * kind-26 track keys add child emitters, and finally drops emitters that are finished. Collect
 * samples each particle's tracks at its age for scale, colour and texture and appends six vertices
 * per particle to batches grouped by texture and blend. All randomness comes from one seeded
 * Random, so the same seed and the same sequence of calls give the same result.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using MphRecomp.Import.Brawl;

namespace MphRecomp.Import.BrawlFx
{
    /// <summary>
    /// Running instance of one effect: bone-emitters, the particles they spawn and the emitters those
    /// particles spawn (track kind 26).
    /// </summary>
    public sealed class BrawlFxSystem
    {
        /// <summary>
        /// Used by Children to look up child effects by name.
        /// </summary>
        private readonly BrawlFxLibrary _lib;
        /// <summary>
        /// Shared by emission, spawning and the spread and direction helpers, so results depend on
        /// both the seed and the order of these calls.
        /// </summary>
        private readonly Random _rng;

        /// <summary>Matrix the fx is bound to (bone matrix). Root emitters are placed with it; spawned
        /// emitters keep its rotation and scale at their own position.</summary>
        public Matrix4x4 Transform;

        /// <summary>
        /// Stopping only halts emission; existing particles keep moving and expiring.
        /// </summary>
        public bool Stopped { get; private set; }
        /// <summary>
        /// An unknown effect name leaves no emitters, so a system built with one is Done at once.
        /// </summary>
        public bool Done => (Stopped && _particles.Count == 0) || (_emitters.Count == 0 && _particles.Count == 0);
        /// <summary>
        /// Counts Step calls; emitters keep their own ages.
        /// </summary>
        public int Age { get; private set; }
        /// <summary>
        /// When set, child emitters keep emitting after the particle that spawned them has expired.
        /// </summary>
        public bool KeepChildren;
        /// <summary>
        /// Forces every particle and child emitter to follow its emitter, whatever the effect's
        /// follow flags say.
        /// </summary>
        public bool FollowAll;

        /// <summary>
        /// Per-instance state for one effect; a root emitter has no ParentEmitter and no Source.
        /// </summary>
        private sealed class Emitter
        {
            public BrawlEffect Fx;
            /// <summary>
            /// Frames since creation, compared with EmitStartFrame and EmitterLife.
            /// </summary>
            public int Age;
            public Emitter ParentEmitter;
            public Vector3 Offset;          // spawn position (parent-local if Follows, else world)
            public bool Follows;            // move with the parent emitter
            public Matrix4x4 World;
            public Vector3 LastOrigin;      // for emission subdivision between frames
            public bool HasLast;
            public float Carry;             // fractional particles carried to the next spawn
            public bool Dead;
            public Particle Source;         // the spawning particle
            /// <summary>
            /// Incremented in Spawn and decremented when one of its particles expires; an emitter
            /// is only removed at zero.
            /// </summary>
            public int Live;                // live particles (dead emitters wait for them)
        }

        private sealed class Particle
        {
            public Emitter Em;
            public int Age;
            /// <summary>
            /// At least 1; the particle is removed on the step its Age reaches Life.
            /// </summary>
            public int Life;
            public Vector3 Pos;             // local to Em.World if Follows, else world
            public Vector3 Vel;
            /// <summary>
            /// The default of 1 leaves velocity unchanged; a kind-33 particle track replaces it at
            /// spawn.
            /// </summary>
            public float Drag = 1f;         // velocity factor per frame
            public bool Follows;
            public Vector2 Size;
            public float Spin;
            /// <summary>
            /// World position at the previous Collect, used by stretched particles when velocity is
            /// near zero.
            /// </summary>
            public Vector3 LastWorld;
            public bool Gone;               // died; emitters it spawned stop
        }

        private readonly List<Emitter> _emitters = new();
        private readonly List<Particle> _particles = new();

        /// <summary>
        /// If the effect name is not found, no emitter is added and Step has nothing to emit.
        /// </summary>
        public BrawlFxSystem(BrawlFxLibrary lib, string effect, Matrix4x4 transform, int seed)
        {
            _lib = lib;
            _rng = new Random(seed);
            Transform = transform;
            var fx = lib.Effects.Find(effect);
            if (fx != null)
                _emitters.Add(new Emitter { Fx = fx, World = EmitterWorld(fx, transform) });
        }

        public void Stop() => Stopped = true;

        /// <summary>Scale, then X/Y/Z rotation, then translation (row vectors).</summary>
        private static Matrix4x4 Srt(Vector3 s, Vector3 r, Vector3 t)
            => Matrix4x4.CreateScale(s) * Matrix4x4.CreateRotationX(r.X)
             * Matrix4x4.CreateRotationY(r.Y) * Matrix4x4.CreateRotationZ(r.Z)
             * Matrix4x4.CreateTranslation(t);

        // The emitter's own transform, applied in front of the origin it is attached to.
        private static Matrix4x4 EmitterWorld(BrawlEffect fx, Matrix4x4 origin)
            => Srt(fx.Emitter.EmitterScale, fx.Emitter.EmitterRotation, fx.Emitter.EmitterTranslation) * origin;

        /// <summary>
        /// Keeps the bound matrix's rotation and scale but moves it to the given world point.
        /// </summary>
        private Matrix4x4 At(Vector3 world)
        {
            var m = Transform;
            m.Translation = world;
            return m;
        }

        /// <summary>
        /// Order matters: emitters are placed and emit first, particles then move and spawn
        /// children, and emitter cleanup runs last.
        /// </summary>
        public void Step()
        {
            Age++;
            for (int i = 0; i < _emitters.Count; i++)
            {
                var em = _emitters[i];
                // A following child uses its parent-local offset through the parent's current
                // World, a non-following child its stored world point, and a root the bound
                // translation.
                Vector3 origin = em.ParentEmitter != null && em.Follows
                    ? Vector3.Transform(em.Offset, em.ParentEmitter.World)
                    : (em.ParentEmitter != null ? em.Offset : Transform.Translation);
                // Children are appended after their parent and a parent is kept while any child
                // refers to it, so the parent's World has already been updated this frame.
                em.World = EmitterWorld(em.Fx, em.ParentEmitter == null ? Transform : At(origin));

                // Emission runs before the age increment, so the first Emit sees age 0.
                if (!Stopped && !em.Dead)
                    Emit(em);
                em.Age++;
                var fx = em.Fx.Emitter;
                // 65535 means no end. With EmitStartFrame 5 and EmitterLife 10, the emitter emits
                // at ages 5 to 14 and is marked dead once its age reaches 15.
                if (fx.EmitterLife != 65535 && em.Age >= fx.EmitStartFrame + fx.EmitterLife)
                    em.Dead = true;                 // stop emitting; live particles finish
            }

            // Particles
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not skip the next particle; Children only adds
                // emitters, not particles, so the list is not grown here.
                var p = _particles[i];
                p.Age++;
                if (p.Age >= p.Life)
                {
                    // Marked so that emitters this particle spawned are stopped below.
                    p.Gone = true;
                    p.Em.Live--;
                    _particles.RemoveAt(i);
                    continue;
                }
                // Drag is applied before the move, so with drag 0.9 and velocity v the first step
                // moves 0.9v.
                p.Vel *= p.Drag;
                p.Pos += p.Vel;
                // Kind-26 keys are matched against the new age.
                Children(p);
            }

            // Emitters die with the particle that spawned them.
            foreach (var em in _emitters)
            {
                if (KeepChildren) continue;
                var s = em.Source;
                if (s != null && s.Gone)
                    em.Dead = true;
            }
            // An emitter stays while it still has live particles or any child emitter refers to
            // it, so following children can keep reading its World.
            _emitters.RemoveAll(em => em.Dead && em.Live == 0 && !_emitters.Any(e => e.ParentEmitter == em));
        }

        private void Emit(Emitter em)
        {
            var e = em.Fx.Emitter;
            int age = em.Age - e.EmitStartFrame;
            if (age < 0) return;
            // With EmitInterval 3, emission happens at ages 0, 3, 6 after the start frame.
            if (e.EmitInterval > 0 && age % e.EmitInterval != 0) return;

            var now = em.World.Translation;
            int subdivision = Math.Max(1, (int)e.EmitSubdivision);
            // On the first emission the previous origin is the current one, so sub-steps do not
            // sweep in from elsewhere.
            var prev = em.HasLast ? em.LastOrigin : now;
            em.LastOrigin = now;
            em.HasLast = true;
            // A kind-64 emitter track, sampled at the emitter's age, replaces the body's shape
            // parameters.
            float[] shape = EmitterValue(em, 64) ?? e.ShapeParams;
            for (int rep = 0; rep < subdivision; rep++)
            {
                // The fraction left over is carried into the next sub-step or frame.
                float cc = e.EmitCount * (1f - (float)_rng.NextDouble() * e.EmitCountRandom / 100f) + em.Carry;
                int count = (int)cc;
                em.Carry = cc - count;

                var world = em.World;
                if (subdivision > 1)
                    world.Translation = Vector3.Lerp(prev, now, (rep + 1f) / subdivision);

                // Spawning stops for the frame once 2000 particles are alive.
                for (int n = 0; n < count && _particles.Count < 2000; n++)
                    Spawn(em, world, shape);
            }
        }

        private void Spawn(Emitter em, Matrix4x4 world, float[] shape)
        {
            float R() => (float)_rng.NextDouble();
            var e = em.Fx.Emitter;
            var p = em.Fx.Particle;
            // The low byte of the emission flags selects the shape; unlisted values emit from a
            // point.
            int shapeType = (int)(e.EmissionFlags & 0xFF);
            // shape[1] is a percentage: at 30, dr falls between 0.7 and 1, spreading points inward
            // from the rim.
            float d = shape.Length > 1 ? Math.Clamp(shape[1] / 100, 0, 1) : 1;
            float dr = 1 - d * R();
            // Start angle plus a random part, applied to every shape's angle.
            float ang = shape.Length > 3 ? shape[2] + shape[3] * R() : 0;

            // Emission point in the effect's own space, transformed by the emitter's world afterwards.
            Vector3 pos;
            switch (shapeType)
            {
                case 0: // Circle
                    // Ellipse in the XY plane with radii shape[0] and shape[4]; needs at least
                    // five values.
                    pos = new Vector3(MathF.Cos(ang) * shape[0] * dr, MathF.Sin(ang) * shape[4] * dr, 0);
                    break;
                case 7: // Cylinder
                    // Ring in XZ with radii shape[0] and shape[5], placed at random across height
                    // shape[4] on Y; needs six values.
                    pos = new Vector3(MathF.Cos(ang) * shape[0] * dr, (R() - .5f) * shape[4], MathF.Sin(ang) * shape[5] * dr);
                    break;
                case 8: // Sphere
                {
                    // z and s = sqrt(1 - z²) place a point on the unit sphere at azimuth ang, then
                    // the axes scale it by shape[0], shape[4] and shape[5].
                    float z = R() * 2 - 1;
                    float s = MathF.Sqrt(1 - z * z);
                    pos = new Vector3(MathF.Cos(ang) * s * shape[0], z * shape[4], MathF.Sin(ang) * s * shape[5]) * dr;
                    break;
                }
                default:                        // Point
                    pos = default;
                    break;
            }

            Vector3 vel = default;
            // Outward from the centre; a point at the centre gets a random direction instead.
            if (e.SpeedFromCentre != 0)
                vel += (pos.LengthSquared() > 1e-8f ? Vector3.Normalize(pos) : RandomUnit()) * e.SpeedFromCentre;
            if (e.SpeedFromYAxis != 0)
            {
                // Outward from the Y axis in the XZ plane, with the same random fallback on the
                // axis.
                var h = new Vector3(pos.X, 0, pos.Z);
                vel += (h.LengthSquared() > 1e-8f ? Vector3.Normalize(h) : RandomUnit()) * e.SpeedFromYAxis;
            }
            if (e.SpeedRandomDirection != 0)
                vel += RandomUnit() * e.SpeedRandomDirection;
            if (e.SpeedAlongDirection != 0)
            {
                // The direction is +Y rotated by the emitter's X, Y and Z angles.
                var rot = Matrix4x4.CreateRotationX(e.Direction.X) * Matrix4x4.CreateRotationY(e.Direction.Y)
                        * Matrix4x4.CreateRotationZ(e.Direction.Z);
                var dir = Vector3.TransformNormal(Vector3.UnitY, rot);
                if (e.DirectionSpread > 0) dir = Spread(dir, e.DirectionSpread);
                vel += dir * e.SpeedAlongDirection;
            }
            // Random reduction of the initial speed, applied after the four terms.
            vel *= 1 - R() * e.InitialSpeedRandom / 100;

            // Life is shortened by up to ParticleLifeRandom percent: life 60 with random 25 gives
            // 45 to 60 frames, never below 1.
            var pt = new Particle
            {
                Em = em,
                Life = Math.Max(1, (int)MathF.Round(e.ParticleLife * (1 - R() * e.ParticleLifeRandom / 100))),
                Follows = FollowAll || e.ParticleFollow > 0,
                Size = p.Size,
            };
            foreach (var t in em.Fx.ParticleTracks)
            {
                // Kind 10 sets the size, kind 12 the spin and kind 33 the drag; only the first
                // value of each range is read.
                if (t.Kind == 10 && RangeFirsts(t) is { Length: >= 2 } sr)
                {
                    // Random size between the body's size and the track's range.
                    float r = R();
                    pt.Size = new Vector2(p.Size.X + (sr[0] - p.Size.X) * r, p.Size.Y + (sr[1] - p.Size.Y) * r);
                }
                else if (t.Kind == 12 && RangeFirsts(t) is { Length: >= 3 } rr)
                    pt.Spin = rr[2] * R();
                else if (t.Kind == 33 && t.Keys.Count > 0 && t.Keys[0].Floats is { } d0)
                    pt.Drag = d0[0];
            }

            // Following particles keep emitter-local position and velocity and are moved by the
            // emitter's World whenever read; others are fixed in world space using the sub-step
            // matrix.
            if (pt.Follows)
            {
                pt.Pos = pos;
                pt.Vel = vel;
            }
            else
            {
                pt.Pos = Vector3.Transform(pos, world);
                pt.Vel = Vector3.TransformNormal(vel, world);
            }
            pt.LastWorld = World(pt);
            em.Live++;
            _particles.Add(pt);
            Children(pt);                       // age-0 events fire in the spawn frame
        }

        private Vector3 World(Particle p) => p.Follows ? Vector3.Transform(p.Pos, p.Em.World) : p.Pos;

        /// <summary>
        /// Kind-26 keys whose frame equals the particle's age spawn child emitters; bytes 8 and 9
        /// of the key hold a big-endian index into the track's names.
        /// </summary>
        private void Children(Particle p)
        {
            foreach (var t in p.Em.Fx.ParticleTracks)
            {
                if (t.Kind != 26 || t.Names.Count == 0)
                    continue;
                foreach (var key in t.Keys)
                {
                    if (key.Frame != p.Age || key.RawValue.Length < 10) continue;
                    int idx = BinaryPrimitives.ReadUInt16BigEndian(key.RawValue.AsSpan(8));
                    if (idx >= t.Names.Count) continue;
                    var child = _lib.Effects.Find(t.Names[idx]);
                    if (child == null) continue;

                    // A following child keeps its spawn point local to the parent emitter, so it
                    // moves with it; otherwise the spawn point stays in world space.
                    bool follows = FollowAll || p.Em.Fx.Emitter.ChildEmitterFollow > 0;
                    var worldAt = World(p);
                    var child2 = new Emitter
                    {
                        Fx = child,
                        ParentEmitter = p.Em,
                        Source = p,
                        Follows = follows,
                        Offset = follows
                            ? (Matrix4x4.Invert(p.Em.World, out var inv) ? Vector3.Transform(worldAt, inv) : Vector3.Zero)
                            : worldAt,
                    };
                    // Added during the particle pass, the child first emits on the next Step,
                    // which recomputes this World.
                    child2.World = EmitterWorld(child, At(worldAt));
                    // No child emitter is added once 200 emitters exist.
                    if (_emitters.Count < 200)
                        _emitters.Add(child2);
                }
            }
        }

        /// <summary>
        /// A uniform z height with a uniform azimuth gives directions spread evenly over the unit
        /// sphere.
        /// </summary>
        private Vector3 RandomUnit()
        {
            float z = (float)_rng.NextDouble() * 2 - 1;
            float a = (float)_rng.NextDouble() * MathF.PI * 2;
            float s = MathF.Sqrt(1 - z * z);
            return new Vector3(MathF.Cos(a) * s, MathF.Sin(a) * s, z);
        }

        /// <summary>
        /// Builds two axes perpendicular to dir, using a helper axis away from dir so the cross
        /// product is not near zero, then tilts dir by up to spread radians at a random azimuth.
        /// </summary>
        private Vector3 Spread(Vector3 dir, float spread)
        {
            var up = MathF.Abs(dir.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX;
            var a = Vector3.Normalize(Vector3.Cross(dir, up));
            var b = Vector3.Cross(dir, a);
            float tilt = (float)_rng.NextDouble() * spread;
            float around = (float)_rng.NextDouble() * MathF.PI * 2;
            return Vector3.Normalize(dir * MathF.Cos(tilt) + (a * MathF.Cos(around) + b * MathF.Sin(around)) * MathF.Sin(tilt));
        }

        // First value of every range in the track's range block; null if the block has none.
        private static float[] RangeFirsts(BrawlEffectTrack t)
        {
            var b = t.RangesPart;
            // Blocks shorter than 12 bytes or with a leading count of zero have no ranges.
            if (b.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(b) == 0)
                return null;
            var list = new List<float>();
            // Reads a float at offsets 4, 12, 20 and so on: a 20-byte block yields two values.
            for (int i = 4; i + 4 <= b.Length; i += 8)
                list.Add(BinaryPrimitives.ReadSingleBigEndian(b.AsSpan(i)));
            return list.ToArray();
        }

        private static float[] FloatsAt(IReadOnlyList<BrawlEffectTrack> tracks, int kind, float frame, int life = 0)
        {
            foreach (var t in tracks)
            {
                // Only the first track of the kind with float keys is used.
                if (t.Kind != kind || t.Keys.Count == 0 || t.Keys[0].Floats == null) continue;
                // With fit-to-life, age 30 of a 61-frame life on an 11-frame track samples frame
                // 30 / 60 × 10 = 5.
                var (a, b, f) = Between(t, Fit(t, frame, life));
                var av = a.Floats;
                var bv = b.Floats ?? av;
                var r = new float[av.Length];
                for (int i = 0; i < av.Length; i++)
                    r[i] = av[i] + ((i < bv.Length ? bv[i] : av[i]) - av[i]) * f;
                return r;
            }
            return null;
        }

        private static float[] BytesAt(IReadOnlyList<BrawlEffectTrack> tracks, int kind, float frame, int count, int life = 0)
        {
            foreach (var t in tracks)
            {
                if (t.Kind != kind || t.Keys.Count == 0) continue;
                var (a, b, f) = Between(t, Fit(t, frame, life));
                var av = new float[count];
                int Raw(BrawlTrackKey k, int i) => i < k.RawValue.Length ? k.RawValue[i] : 0;
                for (int i = 0; i < count; i++)
                {
                    // Missing bytes read as 0 in the earlier key and as the earlier value in the
                    // later key.
                    float x = Raw(a, i), y = i < b.RawValue.Length ? b.RawValue[i] : x;
                    // Byte channels interpolated and scaled to 0..1.
                    av[i] = (x + (y - x) * f) / 255f;
                }
                return av;
            }
            return null;
        }

        // Tracks flagged fit-to-life are stretched over the particle's life.
        private static float Fit(BrawlEffectTrack t, float frame, int life)
            => t.FitToLife && life > 1 && t.FrameCount > 1 ? frame / (life - 1) * (t.FrameCount - 1) : frame;

        // Before the first key and past the last key the track holds that key's value.
        private static (BrawlTrackKey, BrawlTrackKey, float) Between(BrawlEffectTrack t, float frame)
        {
            // Needs at least one key; callers check Count first.
            var keys = t.Keys;
            if (frame <= keys[0].Frame)
                return (keys[0], keys[0], 0f);
            for (int i = 1; i < keys.Count; i++)
            {
                if (frame <= keys[i].Frame)
                {
                    float span = keys[i].Frame - keys[i - 1].Frame;
                    // Keys at frames 0 and 10 sampled at 4 give a fraction of 0.4; two keys on the
                    // same frame give 1, taking the later key.
                    return (keys[i - 1], keys[i], span <= 0 ? 1f : (frame - keys[i - 1].Frame) / span);
                }
            }
            return (keys[^1], keys[^1], 0f);
        }

        /// <summary>
        /// Sampled at the emitter's age with no fit to life.
        /// </summary>
        private float[] EmitterValue(Emitter em, int kind)
            => FloatsAt(em.Fx.EmitterTracks, kind, em.Age);

        /// <summary>
        /// One quad per particle; the caller handles the batch draws.
        /// </summary>
        public void Collect(List<BrawlFxDraw> draws, Vector3 camPos, Vector3 camRight, Vector3 camUp)
        {
            // The length of the matrix's first row, its X-axis scale, sizes both quad sides.
            float scale = MathF.Sqrt(Transform.M11 * Transform.M11 + Transform.M12 * Transform.M12 + Transform.M13 * Transform.M13);
            foreach (var pt in _particles)
            {
                var fx = pt.Em.Fx;
                var part = fx.Particle;
                var em = fx.Emitter;
                var tracks = fx.ParticleTracks;
                float age = pt.Age;

                // Track kind 11 replaces the body's scale.
                var sx = FloatsAt(tracks, 11, age, pt.Life) ?? new[] { part.Scale.X, part.Scale.Y };
                // A one-value kind-11 key scales both sides by that value.
                float w = pt.Size.X * sx[0] * scale;
                float h = pt.Size.Y * (sx.Length > 1 ? sx[1] : sx[0]) * scale;
                // Particles scaled to zero or below are not drawn.
                if (w <= 0 || h <= 0) continue;

                var c0 = part.Colours[0];
                var c1 = part.Colours[1];
                // Kinds 0, 1 and 2 give primary RGB, alpha and secondary RGB from key bytes;
                // otherwise the body's two colours are used.
                var primary = BytesAt(tracks, 0, age, 3, pt.Life) is { } p0 && p0.Length >= 3
                    ? new Vector3(p0[0], p0[1], p0[2])
                    : new Vector3(c0.R / 255f, c0.G / 255f, c0.B / 255f);
                float alpha = BytesAt(tracks, 1, age, 1, pt.Life) is { Length: >= 1 } pa ? pa[0] : c0.A / 255f;
                var secondary = BytesAt(tracks, 2, age, 3, pt.Life) is { } s0 && s0.Length >= 3
                    ? new Vector3(s0[0], s0[1], s0[2])
                    : new Vector3(c1.R / 255f, c1.G / 255f, c1.B / 255f);

                // Texture swap (kind 14), indexed into the track's texture list.
                string tex = part.TextureNames[0];
                foreach (var t in tracks)
                {
                    if (t.Kind != 14 || t.Names.Count == 0) continue;
                    int idx = 0;
                    // The index is only read from tracks with more than one key and is clamped to
                    // the name list; a later kind-14 track overrides an earlier one.
                    if (t.Keys.Count > 1 && Between(t, Fit(t, age, pt.Life)).Item1.RawValue is { Length: >= 4 } b)
                        idx = (int)BinaryPrimitives.ReadUInt32BigEndian(b);
                    tex = t.Names[Math.Clamp(idx, 0, t.Names.Count - 1)];
                }

                var centre = World(pt);
                Vector3 right, up;

                if (em.ParticleShape == 4)
                {
                    // Stretched along the direction of motion, turned towards the camera.
                    var vel = pt.Follows ? Vector3.TransformNormal(pt.Vel, pt.Em.World) : pt.Vel;
                    // Falls back to the movement since the last Collect, then to camera up, so the
                    // axis is never zero.
                    if (vel.LengthSquared() < 1e-10f) vel = centre - pt.LastWorld;
                    if (vel.LengthSquared() < 1e-10f) vel = camUp;
                    up = Vector3.Normalize(vel);
                    // right is perpendicular to both the motion and the view direction, so the
                    // strip faces the camera as it turns.
                    var facing = Vector3.Cross(up, camPos - centre);
                    right = facing.LengthSquared() > 1e-10f ? Vector3.Normalize(facing) : camRight;
                }
                else
                {
                    // Camera-facing billboard rotated by the particle's spin.
                    float sin = MathF.Sin(pt.Spin), cos = MathF.Cos(pt.Spin);
                    // Rotates the camera axes by the spin angle in the view plane.
                    right = camRight * cos + camUp * sin;
                    up = camUp * cos - camRight * sin;
                }
                // Updated here, so the stretched fallback measures movement between Collect calls.
                pt.LastWorld = centre;

                // Destination factor 1 (One) is drawn additive.
                var draw = DrawFor(draws, tex, additive: em.DstFactor == 1);

                // The same colours go to all six vertices.
                var t_ = new Vector4(primary, alpha);
                var s_ = secondary;
                var hx = right * (w / 2);
                var hy = up * (h / 2);
                // Corners are offset by half the width along right and half the height along up.
                var tl = centre - hx + hy;
                var tr = centre + hx + hy;
                var bl = centre - hx - hy;
                var br = centre + hx - hy;
                Quad(draw, tl, tr, bl, br, t_, s_);
            }
        }

        /// <summary>
        /// Particles sharing texture and blend mode reuse one batch; new batches are appended in
        /// order of first use.
        /// </summary>
        internal static BrawlFxDraw DrawFor(List<BrawlFxDraw> draws, string tex, bool additive)
        {
            foreach (var d in draws)
                if (d.Texture == tex && d.Additive == additive)
                    return d;
            var n = new BrawlFxDraw { Texture = tex, Additive = additive };
            draws.Add(n);
            return n;
        }

        // UVs in [0,1].
        private static void Quad(BrawlFxDraw d, Vector3 tl, Vector3 tr, Vector3 bl, Vector3 br, Vector4 pri, Vector3 sec)
        {
            // Emits two triangles, tl-tr-bl and bl-tr-br, with v = 0 at the top edge.
            BrawlFxVertex V(Vector3 p, float u, float v) => new() { Pos = p, Uv = new Vector2(u, v), Primary = pri, Secondary = sec };
            d.Verts.Add(V(tl, 0, 0));
            d.Verts.Add(V(tr, 1, 0));
            d.Verts.Add(V(bl, 0, 1));
            d.Verts.Add(V(bl, 0, 1));
            d.Verts.Add(V(tr, 1, 0));
            d.Verts.Add(V(br, 1, 1));
        }
    }
}
