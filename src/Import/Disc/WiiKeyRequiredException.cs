namespace MphRecomp.Import.Disc;

// The Wii disc's game partition is encrypted and the user's common key isn't set (or doesn't decrypt it).
public sealed class WiiKeyRequiredException(string message) : Exception(message);
