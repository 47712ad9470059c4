using System.Runtime.InteropServices;
using MphRead;
using MphRead.Entities;
using MphRead.Formats;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

public sealed partial class PickupPlacement
{
	// A jump pad standing at `pad` that throws a player onto `target`: the launch is
	// solved around the room's collision, and a pad whose launch would be too fast
	// isn't built. Echoes rooms show the pad in their own look (model 1)
	public static JumpPadEntity? MakeJumpPad(int id, Vector3 pad, Vector3 target, bool echoes, string node,
		Scene scene, out Editor.MapPads.Launch launch)
	{
		launch = Editor.MapPads.Solve(pad, target, (a, b) =>
		{
			CollisionResult hit = default;
			return CollisionDetection.CheckBetweenPoints(a, b, TestFlags.None, scene, ref hit);
		});
		if (launch.TooFar) return null;
		Vector3 v = launch.Vector;
		// The pad faces +Z, so its own frame is the room's and the beam is the launch's direction.
		JumpPadEntityData data = Build<JumpPadEntityData>(EntityType.JumpPad, id, pad, b =>
		{
			var volume = Cylinder(Editor.MapPads.PadRadius, Editor.MapPads.PadHeight);
			MemoryMarshal.Write(b[Offset<JumpPadEntityData>(nameof(JumpPadEntityData.Volume))..], in volume);
			var beam = (v.LengthSquared > 1e-12f ? v.Normalized() : Vector3.UnitY).ToVector3Fx();
			MemoryMarshal.Write(b[Offset<JumpPadEntityData>(nameof(JumpPadEntityData.BeamVector))..], in beam);
			var speed = new Fixed(Fixed.ToInt(v.Length));
			MemoryMarshal.Write(b[Offset<JumpPadEntityData>(nameof(JumpPadEntityData.Speed))..], in speed);
			ushort locked = Editor.MapPads.Lock, model = (ushort)(echoes ? 1 : 0);
			MemoryMarshal.Write(b[Offset<JumpPadEntityData>(nameof(JumpPadEntityData.ControlLockTime))..], in locked);
			MemoryMarshal.Write(b[Offset<JumpPadEntityData>(nameof(JumpPadEntityData.ModelId))..], in model);
			var trigger = TriggerFlags.PlayerBiped;
			MemoryMarshal.Write(b[Offset<JumpPadEntityData>(nameof(JumpPadEntityData.TriggerFlags))..], in trigger);
		});
		return new JumpPadEntity(data, node, scene);
	}
}
