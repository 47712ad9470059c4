/*
 * Holds an immutable value pairing a request kind with an optional slot and argument.
 */
namespace MphRecomp.Frontend {
    /// <summary>
    /// Slot defaults to -1 and Arg to null when callers omit them.
    /// </summary>
    public readonly record struct FrontendRequest(
        FrontendRequestKind Kind,
        int Slot = -1,
        string? Arg = null);
}
