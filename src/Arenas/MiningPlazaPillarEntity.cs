/*
 * A breakable pillar that topples when hit by a missile whose owner is not an enemy instance,
 * unless EchoesBreakables.Mirror is set, or when a network update reports it down. Once toppling,
 * Process advances a frame counter and Step moves the column collision along the fall animation,
 * then turns off the bottom chunk, then swaps in rubble collision and sets this pillar's room
 * visibility selector. AddPieces reads the same fall time to choose which pieces and lights to
 * draw, so drawn pieces and collision change at the same thresholds.
 */
using System.Collections.Generic;
using OpenTK.Mathematics;
using MphRead;
using MphRead.Entities;
using MphRead.Formats.Culling;
using MphRead.Formats.Collision;

namespace MphRecomp.Arenas
{
    public sealed class MiningPlazaPillarEntity : EnemyInstanceEntity
    {
        private readonly CrateLight _light;
        private readonly CrateLight _downLight;
        private readonly int _index;
        // -1 standing; >= 0 falling, the animation time in frames
        private int _fall = -1;
        private bool _bottomOff;
        private bool _rubbleOn;
        /// <summary>
        /// Breaks value from the last network update; it starts at 0, and a negative stored value
        /// makes the next down report skip straight to the end.
        /// </summary>
        private int _netBreaks;

        public MiningPlazaPillars.PillarSpot Spot { get; }
        public bool Fallen => _fall >= 0;
        public int Breaks => Fallen ? 1 : 0;
        // the animation time in seconds, -1 while standing
        public float FallTime => _fall >= 0 ? _fall / 60f : -1f;

        public MiningPlazaPillarEntity(int id, int index, MiningPlazaPillars.PillarSpot spot,
            CrateLight light, CrateLight? downLight, Scene scene) : base(
                new EnemyInstanceEntityData(EnemyType.HitZone, null),
                NodeRef.None, scene)
        {
            Id = id;
            _index = index;
            Spot = spot;
            _light = light;
            _downLight = downLight;
            var at = spot.Explosion;
            // Only a three-value Explosion array gives a position; any other length leaves the
            // pillar at the origin.
            Position = at.Length == 3 ? new Vector3(at[0], at[1], at[2]) : Vector3.Zero;
        }

        protected override void EnemyInitialize()
        {
            NodeRef = _scene.GetNodeRefByName("rmMain");
            Flags = EnemyFlags.Invincible | EnemyFlags.NoMaxDistance | EnemyFlags.Static;
            // The hurt volume sits 10000 units below the pillar with a zero radius.
            _hurtVolumeInit = _hurtVolume = new CollisionVolume(
                Position.AddY(-10000f), 0f);
            Transform = Matrix4.Identity;
            // Slot 0 holds the column collision and slot 1 the bottom chunk, both starting with
            // identity transforms; Step later replaces slot 1 with rubble.
            SetCollision(MiningPlazaPillars.Shape(
                Spot.ColumnTris, $"plaza_pillar{Spot.Id:x8}", Terrain.Rock, true), 0, null);
            UpdateCollisionTransform(0, Matrix4.Identity);
            UpdateLinkedInverse(0);
            SetCollision(MiningPlazaPillars.Shape(
                Spot.BottomTris, $"plaza_chunk{Spot.Id:x8}", Terrain.Rock, true), 1, null);
            UpdateCollisionTransform(1, Matrix4.Identity);
            UpdateLinkedInverse(1);
        }

        public override bool GetTargetable() => false;
        protected override bool EnemyGetDrawInfo() => true;

        public override bool Process()
        {
            if (_fall >= 0)
            {
                // The counter stops at 210 frames, so FallTime caps at 3.5 seconds while Step
                // still runs each frame with that final time.
                if (_fall < 210)
                    _fall++;
                Step();
            }
            return base.Process();
        }

        private void Step()
        {
            float t = FallTime;
            if (EntityCollision[0] != null)
            {
                UpdateLinkedInverse(0);
                UpdateCollisionTransform(0, MiningPlazaPillars.Model(Spot, t));
            }
            // At 60 frames per second, frame 125 gives about 2.083 s and frame 126 gives 2.1 s, so
            // the chunk goes inactive on frame 126; the flag makes it happen once.
            if (!_bottomOff && t >= 2.098f)
            {
                _bottomOff = true;
                var chunk = EntityCollision[1]?.Collision;
                if (chunk != null)
                    chunk.Active = false;
            }
            if (!_rubbleOn && t >= 2.7f)
            {
                _rubbleOn = true;
                SetCollision(MiningPlazaPillars.Shape(
                    Spot.RubbleTris, $"plaza_rubble{Spot.Id:x8}", Terrain.Rock, true), 1, null);
                UpdateCollisionTransform(1, Matrix4.Identity);
                UpdateLinkedInverse(1);
                var vis = _scene.Room?.NodeData;
                // SetSelector is written only when the pillar index is below the SetIndices count.
                if (vis != null && _index < vis.SetIndices.Count)
                    vis.SetSelector[_index] = true;
            }
        }

        public void Topple()
        {
            if (_fall >= 0)
                return;
            // Step runs at once so the column transform is set on the same frame, before Process
            // first increments the counter.
            _fall = 0;
            Step();
        }

        public override void HandleMessage(MessageInfo info)
        {
            if (info.Message == Message.BeamAttack && !Fallen && !EchoesBreakables.Mirror
                && info.Sender is BeamProjectileEntity beam && beam.Owner?.Type != EntityType.EnemyInstance
                && beam.Beam == BeamType.Missile)
                Topple();
        }

        /// <summary>
        /// A down report on a standing pillar topples it; an up report never raises a fallen one.
        /// </summary>
        public void NetApply(bool up, bool hit, int breaks)
        {
            if (!up && !Fallen)
            {
                if (_netBreaks < 0)
                {
                    // Jumping to frame 210 puts the time past both thresholds, so one Step call
                    // removes the chunk and places the rubble.
                    _fall = 210;
                    Step();
                }
                else
                {
                    Topple();
                }
            }
            _netBreaks = breaks;
        }

        /// <summary>
        /// While standing the time is -1, so Middle is drawn only then; Top vanishes at 1.799 s,
        /// Bottom at 2.098 s, and Cover gives way to Rubble at 2.7 s. After 2.7 s the column and
        /// rubble use the down light, or the main light when there is none.
        /// </summary>
        public void AddPieces(List<(Matrix4 transform, int contour, CrateLight light, float noise)> into)
        {
            float t = FallTime;
            bool rubble = t >= 2.7f;
            var light = _downLight ?? _light;
            if (Spot.Column >= 0)
                into.Add((MiningPlazaPillars.Model(Spot, t), Spot.Column, rubble ? light : _light, 1f));
            if (Spot.Middle >= 0 && t < 0f)
                into.Add((Matrix4.Identity, Spot.Middle, _light, 1f));
            if (Spot.Top >= 0 && t < 1.799f)
                into.Add((Matrix4.Identity, Spot.Top, _light, 1f));
            if (Spot.Bottom >= 0 && t < 2.098f)
                into.Add((Matrix4.Identity, Spot.Bottom, _light, 1f));
            if (Spot.Cover >= 0 && !rubble)
                into.Add((Matrix4.Identity, Spot.Cover, _light, 1f));
            if (Spot.Rubble >= 0 && rubble)
                into.Add((Matrix4.Identity, Spot.Rubble, light, 1f));
        }
    }
}
