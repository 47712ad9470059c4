/*
 * Pairs a name with raw bytes; record equality compares the array by reference, not its contents.
 */
namespace MphRecomp.Replay
{
    public sealed record ReplayAttachment(
        string Name,
        byte[] Bytes
    );
}
