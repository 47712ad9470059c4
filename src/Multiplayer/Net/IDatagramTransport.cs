namespace MphRecomp.Multiplayer.Net;

/// <summary>One datagram from the machine on slot <paramref name="from"/>; the span holds only for the call.</summary>
public delegate void DatagramHandler(int from, ReadOnlySpan<byte> data);

/// <summary>Datagrams between the machines of one match, each machine known by its slot.</summary>
public interface IDatagramTransport : IDisposable
{
    int LocalSlot { get; }

    /// <summary>The most one datagram may carry; a longer one is not sent.</summary>
    int MaxPayload { get; }

    event DatagramHandler? Received;

    void Send(int slot, ReadOnlySpan<byte> payload);

    void SendAll(ReadOnlySpan<byte> payload);
}
