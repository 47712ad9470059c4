namespace MphRecomp.Import.Brawl
{
    // One RGBA colour.
    public readonly record struct BrawlRgba(byte R, byte G, byte B, byte A);

    // One texture-environment stage: the colour and alpha combiner settings, their four inputs
    // each, and the konst colour and alpha selections.
    public sealed class BrawlTevStage
    {
        public byte ColourOperation { get; init; }
        public byte ColourBias { get; init; }
        public byte ColourScale { get; init; }
        public byte ColourClamp { get; init; }
        public byte ColourOutput { get; init; }
        /// <summary>
        /// Each stage gets its own zeroed four-byte array unless an initializer supplies one. The
        /// array stays writable even though the property is init-only.
        /// </summary>
        public byte[] ColourInputs { get; init; } = new byte[4];
        public byte AlphaOperation { get; init; }
        public byte AlphaBias { get; init; }
        public byte AlphaScale { get; init; }
        public byte AlphaClamp { get; init; }
        public byte AlphaOutput { get; init; }
        /// <summary>
        /// Same as the colour inputs.
        /// </summary>
        public byte[] AlphaInputs { get; init; } = new byte[4];
        public byte KonstColourSelect { get; init; }
        public byte KonstAlphaSelect { get; init; }
    }
}
