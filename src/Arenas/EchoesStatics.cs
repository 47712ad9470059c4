using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

// The static renderables a room carries: each one's pass, its own lighting
// and, where it spins, the spot that drives its model matrix. The spin axis
// word picks the rotation: 3 spins X, 4 Y, anything else Z. Model matrices
// go by the absolute clock.
public static class EchoesStatics
{
	static readonly Dictionary<int, (int Pass, CrateLight Light, EchoesArena.StaticSpot)[]> _rooms = new();

	internal static void SetRoom(int roomId, EchoesArena.Info info)
	{
		lock (_rooms)
		{
			var defs = info?.Statics;
			if (defs is null || defs.Count == 0) { _rooms.Remove(roomId); return; }
			// A spot is kept as a spinner only under the same test Model uses: at least 9
			// transform values and a positive period. Any other spot stores null and draws
			// unrotated.
			_rooms[roomId] = defs.Select(s => (s.Pass, Light(s), s.SpinXf is float[] v && v.Length >= 9 && s.SpinPeriod > 0 ? s : null)).ToArray();
		}
	}

	public static IReadOnlyList<(int Pass, CrateLight Light, EchoesArena.StaticSpot Spinner)> For(int roomId)
	{
		// The same lock as SetRoom, so a read never sees a room halfway through being replaced.
		lock (_rooms) return _rooms.TryGetValue(roomId, out var defs) ? defs : Array.Empty<(int, CrateLight, EchoesArena.StaticSpot)>();
	}

	internal static Vector3 V(float[] v) => new Vector3(v[0], v[1], v[2]);

	// One spot's own lighting: its ambient and its lights, each row a
	// direction and a color. An absent ambient or light list gives no
	// light; rows of the wrong size are skipped and only the first four
	// are kept.
	internal static CrateLight Light(EchoesArena.StaticSpot s)
	{
		if (s.Ambient is not float[] a || a.Length != 3 || s.Lights is null) return null;
		var arg = s.Lights.Where(l => l.Length == 6).Take(4).ToArray();
		return new CrateLight(V(a), arg.Select(l => new Vector3(l[0], l[1], l[2])).ToArray(),
			arg.Select(l => new Vector3(l[3], l[4], l[5])).ToArray());
	}

	// The renderable's model matrix at the instant: a spin of SpinDegrees
	// per period about its own frame, the frame taken from the spot's
	// transform through MiningPlazaGate.Frame.
	public static Matrix4 Model(EchoesArena.StaticSpot s, double clock)
	{
		float[] m = s.SpinXf;
		if (m is null || m.Length < 9 || s.SpinPeriod <= 0) return Matrix4.Identity;
		// Only the fraction of the current period counts. With a clock of 7.5, a period of 2 and
		// 360 degrees, the fraction is 0.75 and the angle is 270 degrees.
		float theta = MathHelper.DegreesToRadians(s.SpinDegrees * (float)(clock / s.SpinPeriod % 1));
		Matrix4 spin = s.SpinAxis == 3 ? Matrix4.CreateRotationX(theta)
			: s.SpinAxis == 4 ? Matrix4.CreateRotationY(theta)
			: Matrix4.CreateRotationZ(theta);
		var frame = MiningPlazaGate.Frame(m, s.Scale);
		// With OpenTK's row vectors, the inverse frame applies first. The spin turns about the
		// frame's own axes, and the frame is then restored.
		return frame.Inverted() * spin * frame;
	}
}
