/*
 * Runs a static, untargetable enemy entity that serves as the base under an EchoesTurretEntity and
 * rises and sinks with that turret's state. The constructor links the base to the turret and
 * places it at the center of the spot's base box, at the box's lowest Y. Initialization adds a box
 * collision in slot 0 and, when the column bounds have three values each, a column collision in
 * slot 1. Each Process call moves a rise fraction toward 1 or 0 and shifts the box collision up by
 * the resulting height.
 */
using System;
using MphRead;
using MphRead.Entities;
using MphRead.Formats.Culling;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas
{
    public sealed class EchoesTurretBaseEntity : EnemyInstanceEntity
    {
        private readonly TurretSpot _t;
        private readonly EchoesTurretEntity _turret;
        /// <summary>
        /// Rise fraction kept within 0..1; Height scales the spot's BaseRise by it.
        /// </summary>
        private float _f;

        public float Height => _f * _t.BaseRise;

        public EchoesTurretBaseEntity(int id, TurretSpot t, EchoesTurretEntity turret, Scene scene)
            : base(new EnemyInstanceEntityData(EnemyType.CarnivorousPlant, null), NodeRef.None, scene)
        {
            Id = id;
            _t = t;
            _turret = turret;
            turret.BaseEntity = this;
            Position = new Vector3((t.BaseMin[0] + t.BaseMax[0]) / 2f, t.BaseMin[1], (t.BaseMin[2] + t.BaseMax[2]) / 2f);
        }

        /// <summary>
        /// Acts only on slot 1, which is set up only when the column bounds are valid; otherwise
        /// this does nothing.
        /// </summary>
        internal void Column(bool on)
        {
            var c = EntityCollision[1]?.Collision;
            if (c != null) c.Active = on;
        }

        protected override void EnemyInitialize()
        {
            NodeRef = _scene.GetNodeRefByName("rmMain");
            Flags = EnemyFlags.Invincible | EnemyFlags.NoMaxDistance | EnemyFlags.Static;
            _hurtVolumeInit = _hurtVolume = new CollisionVolume(Position.AddY(-10_000.0f), 0.0f);
            SetCollision(EchoesTurretEntity.BoxShape(_t.BaseMin, _t.BaseMax, true), 0, null);
            UpdateCollisionTransform(0, Matrix4.Identity);
            UpdateLinkedInverse(0);
            if (_t.ColumnMin is float[] cmn && cmn.Length == 3 && _t.ColumnMax is float[] cmx && cmx.Length == 3)
            {
                SetCollision(EchoesTurretEntity.ColumnShape(cmn, cmx, EchoesTurretEntity.RestBottom(_t)), 1, null);
                UpdateCollisionTransform(1, Matrix4.Identity);
                UpdateLinkedInverse(1);
                Column(_turret.ColumnOn);
            }
        }

        public override bool GetTargetable() => false;

        public override bool Process()
        {
            // With BaseTime 0.5 the step is 1/30, so a full rise takes 30 calls; when BaseTime is
            // zero or less, the base jumps fully up or down in one call.
            float step = _t.BaseTime > 0 ? 1.0f / 60.0f / _t.BaseTime : 1.0f;
            switch (_turret.State)
            {
                case EchoesTurretEntity.TurretState.Entering:
                case EchoesTurretEntity.TurretState.Active: _f = Math.Min(1.0f, _f + step); break;
                // Destroyed drops the base at once, while any state not listed here lowers it step
                // by step.
                case EchoesTurretEntity.TurretState.Destroyed: _f = 0.0f; break;
                default: _f = Math.Max(0.0f, _f - step); break;
            }
            UpdateLinkedInverse(0);
            UpdateCollisionTransform(0, Matrix4.CreateTranslation(0, Height, 0));
            return base.Process();
        }
        protected override bool EnemyGetDrawInfo() => true;
    }
}
