// Plain stand-in for the game's UDP relay server; it holds only what this program sends and expects. It runs
// in-process on 127.0.0.1 at the port the caller picks (0 = any free one). A client's datagram is
// [0x52][token u64 LE][target][payload, at most 1400 bytes], the target a slot 0-8, 254 for a keepalive or 255 for
// everyone else in its game; the relay hands the payload on as [0x52][sender's slot][payload], and answers a
// keepalive with [0x52][254]. A token is good once admitted, for one slot of one game (the hub's ticket); a datagram
// with another token, a bad header or a payload too long is dropped.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Stubs;

public sealed class RelayStandin : IDisposable
{
    const byte Magic = 0x52, KeepAlive = 254, ToAll = 255;
    const int MaxPayload = 1400;

    readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    readonly object _lock = new();
    readonly Dictionary<ulong, (string Game, int Slot)> _tickets = new();
    readonly Dictionary<(string Game, int Slot), IPEndPoint> _seen = new();
    volatile bool _running = true;

    /// <summary>Where clients send: 127.0.0.1 and the port.</summary>
    public IPEndPoint EndPoint { get; }

    /// <summary>Starts the relay on 127.0.0.1:port (0 = any free port).</summary>
    public static RelayStandin Start(int port = 0) => new(port);

    RelayStandin(int port)
    {
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        EndPoint = (IPEndPoint)_socket.LocalEndPoint!;
        new Thread(ReceiveLoop) { IsBackground = true, Name = "RelayStandin" }.Start();
    }

    /// <summary>Lets <paramref name="token"/> speak for <paramref name="slot"/> of <paramref name="game"/>.</summary>
    public void Admit(ulong token, string game, int slot)
    {
        lock (_lock)
            _tickets[token] = (game, slot);
    }

    void ReceiveLoop()
    {
        byte[] buffer = new byte[2048];
        byte[] forward = new byte[2 + MaxPayload];
        while (_running)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int read;
            try { read = _socket.ReceiveFrom(buffer, ref from); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { continue; }
            if (read < 10 || buffer[0] != Magic || read - 10 > MaxPayload)
                continue;
            var sender = (IPEndPoint)from;
            byte target = buffer[9];
            List<IPEndPoint> to = new();
            (string Game, int Slot) seat;
            lock (_lock)
            {
                if (!_tickets.TryGetValue(BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(1)), out seat))
                    continue;
                _seen[seat] = sender;
                if (target == ToAll)
                    to.AddRange(_seen.Where(s => s.Key.Game == seat.Game && s.Key.Slot != seat.Slot).Select(s => s.Value));
                else if (target != KeepAlive && _seen.TryGetValue((seat.Game, target), out IPEndPoint? peer))
                    to.Add(peer);
            }
            forward[0] = Magic;
            forward[1] = target == KeepAlive ? KeepAlive : (byte)seat.Slot;
            int length = target == KeepAlive ? 2 : 2 + read - 10;
            buffer.AsSpan(10, length - 2).CopyTo(forward.AsSpan(2));
            if (target == KeepAlive)
                to.Add(sender);
            foreach (IPEndPoint peer in to)
            {
                try { _socket.SendTo(forward, 0, length, SocketFlags.None, peer); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
            }
        }
    }

    public void Dispose()
    {
        _running = false;
        _socket.Dispose();
    }
}
