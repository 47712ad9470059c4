namespace MphRecomp.Campaign;

// One of a cart's three save files, as CartSave.TryParse found it.
public sealed class CartSaveFile
{
    public int Index { get; init; }
    public bool Used { get; init; }
    /// <summary>
    /// A used tag with no copy that checks out.
    /// </summary>
    public bool Damaged { get; init; }
    /// <summary>
    /// The newest story block, without its eight-byte header; null for an empty file.
    /// </summary>
    public byte[]? Story { get; init; }
    public int CompletionPercent { get; init; }
    public int Octoliths { get; init; }
    public long PlaySeconds { get; init; }
    public bool Cleared { get; init; }

    // files A, B and C
    public char Letter => (char)('A' + Index);
}
