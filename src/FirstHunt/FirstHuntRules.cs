using System.Buffers.Binary;

namespace MphRecomp.FirstHunt;

/// <summary>
/// First Hunt's own tables and rules, read at their fixed addresses out of the cart's ARM9 binary (the user's own
/// copy), which sits in memory from <see cref="Arm9Address"/>.
/// </summary>
public static class FirstHuntRules
{
    /// <summary>Where the cart's ARM9 binary is loaded.</summary>
    public const int Arm9Address = 0x02000000;

    /// <summary>The ARM9 binary the reads below come from; null when there is none.</summary>
    public static byte[]? Arm9;

    /// <summary>The little-endian word at an address of the ARM9 binary; null when no binary is loaded or the word
    /// lies outside it.</summary>
    public static int? ReadArm9Int(int address)
    {
        byte[]? arm9 = Arm9;
        long at = (long)address - Arm9Address;
        return arm9 != null && at >= 0 && at + 4 <= arm9.Length ? BinaryPrimitives.ReadInt32LittleEndian(arm9.AsSpan((int)at)) : null;
    }
}
