/*
 * Reads the First Hunt frontend menu data in two ways. ReadStates walks a byte buffer of
 * animation-state records chained by absolute offsets and returns them keyed by name, each with
 * its timed nodes. ReadScreens reads the screen records and their item arrays straight out of ARM9
 * memory through Int and Str. It unpacks each item's packed coordinates into an FhMenuItem, whose
 * Contains, Top and Left serve hit testing and layout. Nothing is cached, so each call rebuilds
 * its result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MphRead;

namespace MphRecomp.FirstHunt;

public sealed class FhMenuStateNode
{
    public string Node { get; init; } = "";
    public short Start { get; init; }
    public short End { get; init; }
    public short Loop { get; init; }
}

public sealed class FhMenuState
{
    public string Name { get; init; } = "";
    public int Length { get; init; }
    public IReadOnlyList<FhMenuStateNode> Nodes { get; init; } = Array.Empty<FhMenuStateNode>();
}

public sealed class FhMenuItem
{
    public int X0; public int Y0; public int X1; public int Y1;
    public string Label = "";
    public string StateBase = "";
    public string Node = "";
    public uint Flags;
    public uint TextParam;
    public uint Extra;
    /// <summary>
    /// Only items that name a state base count as buttons, and only buttons can be circles, so
    /// plain labels always hit-test as rectangles.
    /// </summary>
    public bool IsButton => StateBase.Length > 0;
    public bool Circle => IsButton && (Flags & 1u) != 0;
    public bool Contains(float x, float y)
    {
        // A circle is centred at (X0, -Y0), and X1 holds the squared radius, so no square root is
        // needed. With X0=10, Y0=20 and X1=25, the point (13, -16) gives 9+16=25 and is inside.
        if (Circle)
        {
            float dx = x - X0, dy = y + Y0;
            return dx * dx + dy * dy <= X1;
        }
        // Rectangles negate the stored Y values to match the screen's downward axis, and take
        // min/max so the corners may come in either order.
        return x >= Math.Min(X0, X1) && x <= Math.Max(X0, X1)
            && y >= Math.Min(-Y0, -Y1) && y <= Math.Max(-Y0, -Y1);
    }
    /// <summary>
    /// For circles, the bounding-box edge is the centre minus the radius, which is the square root
    /// of X1.
    /// </summary>
    public float Top => Circle ? -Y0 - MathF.Sqrt(X1) : Math.Min(-Y0, -Y1);
    public float Left => Circle ? X0 - MathF.Sqrt(X1) : Math.Min(X0, X1);
}

public sealed class FhMenuScreen
{
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    public string Backdrop { get; init; } = "";
    /// <summary>Handler value read from the screen record.</summary>
    public int Handler { get; init; }
    public int OpenSound { get; init; }
    public IReadOnlyList<FhMenuItem> Items { get; init; } = Array.Empty<FhMenuItem>();
    public override string ToString() => $"{Index} {Name} '{Label}' bg {Backdrop} items {Items.Count} sfx {OpenSound}";
}

/// <summary>
/// The screen tables in ARM9, read by value. Each 164-byte record holds the name, label and
/// backdrop strings, the item array pointer at +72, the item count at +76, the handler at +80
/// and the opening sound at +84. Screen order: 0 title, 1 main, 2 training, 3 multiplayer,
/// 4 options, 5 edit name, 6 training hi-score, 7 multi hi-score, 8 host start, 9 configuration,
/// 10 client start, 11 records, 12 popup.
/// </summary>
public static class FhMenuData
{
    /// <summary>Screen table, 164 bytes per screen.</summary>
    public const int ScreenTable = 0x0207C7F0;
    /// <summary>Number of screens in the table.</summary>
    public const int ScreenCount = 13;
    public const int ScreenSize = 164;
    public const int ItemSize = 116;
    public const int Title = 0;
    public const int MainMenu = 1;
    public const int Training = 2;
    public const int Multiplayer = 3;
    public const int Options = 4;
    public const int EditName = 5;
    public const int TrainingHiScore = 6;
    public const int MultiHiScore = 7;
    public const int HostStart = 8;
    public const int Configuration = 9;
    public const int ClientStart = 10;
    public const int Records = 11;
    public const int Popup = 12;

    public static Dictionary<string, FhMenuState> ReadStates(byte[] file)
    {
        Dictionary<string, FhMenuState> result = new(StringComparer.Ordinal);
        // Each record holds a 32-byte name at +0, the node count at +36, the length at +40 and the
        // absolute offset of the next record at +44, with 36-byte nodes from +48. The walk ends on
        // a zero next offset, on an offset with no room for a 48-byte header, or after 4096 hops,
        // which stops a cyclic chain.
        for (int at = 0, guard = 0; guard < 4096 && at >= 0 && at + 48 <= file.Length;)
        {
            string name = CString(file, at, 32);
            int nodes = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(at + 36));
            int length = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(file.AsSpan(at + 40));
            int next = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(at + 44));
            List<FhMenuStateNode> list = new(nodes);
            for (int i = 0; i < nodes; i++)
            {
                // Each node holds a 24-byte name and signed 16-bit start, end and loop values at
                // +30, +32 and +34.
                int node = at + 48 + i * 36;
                list.Add(new FhMenuStateNode
                {
                    Node = CString(file, node, 24),
                    Start = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(file.AsSpan(node + 30)),
                    End = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(file.AsSpan(node + 32)),
                    Loop = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(file.AsSpan(node + 34)),
                });
            }
            // A repeated name replaces the earlier state, so the last record in the chain wins.
            result[name] = new FhMenuState { Name = name, Length = length, Nodes = list };
            if (next == 0)
            {
                break;
            }
            at = next;
            guard++;
        }
        return result;
    }

    /// <summary>Read all 13 screen records and their item arrays from ARM9.</summary>
    public static List<FhMenuScreen> ReadScreens()
    {
        List<FhMenuScreen> result = new();
        for (int i = 0; i < ScreenCount; i++)
        {
            int rec = ScreenTable + i * ScreenSize;
            // A null item pointer gives an empty item list, whatever the count says.
            int items = Int(rec + 72);
            int count = Int(rec + 76);
            List<FhMenuItem> list = new();
            for (int j = 0; j < count && items != 0; j++)
            {
                int it = items + j * ItemSize;
                // Each of the first two words packs two signed 16-bit values, low half then high
                // half: p0 = 0xFFEC000A gives X0 = 10 and Y0 = -20.
                int p0 = Int(it), p1 = Int(it + 4);
                list.Add(new FhMenuItem
                {
                    X0 = (short)p0, Y0 = (short)(p0 >> 16), X1 = (short)p1, Y1 = (short)(p1 >> 16),
                    Label = Str(it + 8, 32),
                    StateBase = Str(it + 40, 32),
                    Node = Str(it + 72, 32),
                    Flags = (uint)Int(it + 104),
                    TextParam = (uint)Int(it + 108),
                    Extra = (uint)Int(it + 112),
                });
            }
            result.Add(new FhMenuScreen
            {
                Index = i,
                Name = Str(rec, 24),
                Label = Str(rec + 24, 24),
                Backdrop = Str(rec + 48, 24),
                Handler = Int(rec + 80),
                OpenSound = Int(rec + 84),
                Items = list,
            });
        }
        return result;
    }

    /// <summary>
    /// Words are little-endian with the low byte first; a NUL ends the string.
    /// </summary>
    public static string Str(int address, int max)
    {
        StringBuilder sb = new();
        for (int w = 0; w < max; w += 4)
        {
            int word = Int(address + w);
            for (int k = 0; k < 4 && w + k < max; k++)
            {
                // Each byte becomes one char directly, without a text encoding. The inner bound
                // keeps a max that is not a multiple of 4 from reading past it. For example, the
                // word 0x00434241 gives "ABC", and then the zero byte ends the string.
                char c = (char)((word >> (8 * k)) & 0xFF);
                if (c == 0)
                {
                    return sb.ToString();
                }
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// A failed ARM9 read yields 0, so a missing pointer or count reads as zero and a missing
    /// string reads as empty.
    /// </summary>
    private static int Int(int address) => FirstHuntRules.ReadArm9Int(address).GetValueOrDefault();

    private static string CString(byte[] b, int at, int max)
    {
        int end = at;
        // Stops at the first NUL, at max bytes or at the buffer end, whichever comes first, then
        // decodes the bytes as ASCII.
        while (end < at + max && end < b.Length && b[end] != 0)
        {
            end++;
        }
        return System.Text.Encoding.ASCII.GetString(b, at, end - at);
    }
}
