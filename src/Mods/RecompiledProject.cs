/*
 * Defines three immutable value records. The first pairs a named operation and type with an
 * integer handle, an X/Y/Z position and a facing. The second carries a message from one integer id
 * to another with two parameters and a delay. The third holds a kind, a type, a position and
 * health. Each record compares by value across all of its properties.
 */
namespace MphRecomp.Mods
{
    /// <summary>
    /// Each property is init-only and set from the positional parameter of the same name. Values
    /// therefore change only by building a new copy with a `with` expression.
    /// </summary>
    public readonly record struct EntityOp(string Mod, string Op, string Type, int Handle, float X, float Y, float Z, float Facing)
    {
        public string Mod { get; init; } = Mod;
        public string Op { get; init; } = Op;
        public string Type { get; init; } = Type;
        public int Handle { get; init; } = Handle;
        public float X { get; init; } = X;
        public float Y { get; init; } = Y;
        public float Z { get; init; } = Z;
        public float Facing { get; init; } = Facing;
    }

    /// <summary>
    /// Type is an MphRead.Message value rather than a string, unlike Type in the other two records.
    /// </summary>
    public readonly record struct MessageOp(string Mod, MphRead.Message Type, int From, int To, int Param1, int Param2, int Delay)
    {
        public string Mod { get; init; } = Mod;
        public MphRead.Message Type { get; init; } = Type;
        public int From { get; init; } = From;
        public int To { get; init; } = To;
        public int Param1 { get; init; } = Param1;
        public int Param2 { get; init; } = Param2;
        public int Delay { get; init; } = Delay;
    }

    /// <summary>
    /// Nothing here keeps Health at or below MaxHealth, or either value non-negative.
    /// </summary>
    public readonly record struct ModEntityInfo(string Kind, string Type, float X, float Y, float Z, int Health, int MaxHealth)
    {
        public string Kind { get; init; } = Kind;
        public string Type { get; init; } = Type;
        public float X { get; init; } = X;
        public float Y { get; init; } = Y;
        public float Z { get; init; } = Z;
        public int Health { get; init; } = Health;
        public int MaxHealth { get; init; } = MaxHealth;
    }
}
