// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
using MphRead.Entities;

namespace MphRead;

/// <summary>What a message carries: the message and who sent it.</summary>
public struct MessageInfo
{
    public Message Message;
    public EntityBase? Sender;
}
