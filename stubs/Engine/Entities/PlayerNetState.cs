// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A player's state as a network snapshot carries it.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial struct PlayerNetState
{
    public byte Flags;
    public Vector3 Position;
    public Vector3 Speed;
    public Vector3 Facing;
    public Vector3 Up;
    public float Yaw;
    public float Pitch;
    public ushort Health;
    public sbyte Weapon;
    public ushort Weapons;
    public short Ammo0;
    public short Ammo1;
    public ushort Controls;
}
