namespace MphRecomp.Multiplayer.Net;

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MphRecomp.Online;

// MatchNet running across a relay server, which is how two people who cannot reach each other directly
// play together. Packets are addressed to a slot and the server forwards them to whoever holds it.
public sealed class RelayTransport : IDatagramTransport, IDisposable
{
    public RelayTransport(IPEndPoint relay, ulong token, int slot)
    {
        Relay = relay;
        _token = token;
        LocalSlot = slot;
        _socket = NewSocket(relay);
        _receiver = new Thread(ReceiveLoop) { IsBackground = true, Name = "MphRelayReceive" };
        _receiver.Start();
        // The keepalive fires at once and then every second, so about three unanswered keepalives
        // reach RebuildAfterMs.
        _keepAlive = new Timer(_ => SendKeepAlive(), null, 0, 1000);
    }

    public static RelayTransport For(RelayInfo info, Uri serverUri)
    {
        string host = string.IsNullOrEmpty(info.Host) ? serverUri.Host : info.Host;
        IPAddress[] addresses = IPAddress.TryParse(host, out var parsed) ? [parsed] : Dns.GetHostAddresses(host);

        // Prefer an IPv4 address where the host has one.
        IPAddress address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
        return new RelayTransport(new IPEndPoint(address, info.Port), RelayWire.ParseToken(info.Token), info.Slot);
    }

    public int LocalSlot { get; }
    public int MaxPayload => 1400;
    public event DatagramHandler? Received;
    public int PingMs => _pingMs;

    // Windows can leave the socket unusable for reasons which have nothing to do with the game. A socket
    // that has been quiet too long is replaced.
    public bool RelayAlive => Environment.TickCount64 - Interlocked.Read(ref _lastHeard) < RebuildAfterMs;
    public IPEndPoint Relay { get; }
    public int Rebuilds { get; private set; }

    const long RebuildAfterMs = 3000;

    /// <summary>
    /// Slot numbers 254 and 255 are taken by the keepalive and by send-to-all.
    /// </summary>
    public void Send(int slot, ReadOnlySpan<byte> payload) => SendTo((byte)slot, payload);
    public void SendAll(ReadOnlySpan<byte> payload) => SendTo(255, payload);

    void SendTo(byte to, ReadOnlySpan<byte> payload)
    {
        if (!_running || payload.Length > MaxPayload) return;
        lock (_sendBuffer)
        {
            RelayWire.WriteHeader(_sendBuffer, _token, to);
            // The header fills the first 10 bytes, so 1400 of payload fits the 1410-byte buffer.
            payload.CopyTo(_sendBuffer.AsSpan(10));
            if (Offline || SendOffline || _socket == _deadSocket) return;  // sends on a socket marked dead are dropped
            try { _socket.Send(_sendBuffer, 0, 10 + payload.Length, SocketFlags.None); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }
    }

    public void KillSocketSends() => _deadSocket = _socket;

    void RebuildIfQuiet()
    {
        long tick = Environment.TickCount64;
        long heard = tick - Interlocked.Read(ref _lastHeard);
        long answered = tick - Interlocked.Read(ref _lastAnswered);
        // Either length of quiet is enough, but at most one rebuild per interval.
        if (!_running || heard < RebuildAfterMs && answered < RebuildAfterMs || tick - _lastRebuild < RebuildAfterMs) return;
        _lastRebuild = tick;
        // The rebuild time is stamped even here, so simulated loss does not retry on every
        // keepalive.
        if (Offline) return;  // simulated latency: let it stay dead so simulated and real look the same

        Socket replacement;
        // If no new socket can be made, the old one stays and the next try comes an interval
        // later.
        try { replacement = NewSocket(Relay); }
        catch (SocketException) { return; }

        Socket dead = _socket;
        // Swapping under the send lock keeps the socket from being disposed in the middle of a
        // send on it.
        lock (_sendBuffer) _socket = replacement;
        Rebuilds++;
        Console.WriteLine($"relay: new socket #{Rebuilds} (heard {heard} ms ago, keepalive answered {answered} ms ago)");
        // Disposing the old socket makes the receive thread's pending Receive on it throw. Because
        // the socket was already replaced, the loop retries at once without sleeping.
        dead.Dispose();
    }

    // On Windows an ICMP port-unreachable coming back otherwise makes the next receive throw
    // (SIO_UDP_CONNRESET); that is turned off.
    static Socket NewSocket(IPEndPoint relay)
    {
        var socket = new Socket(relay.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            if (OperatingSystem.IsWindows()) socket.IOControl(-1744830452 /* SIO_UDP_CONNRESET */, [0], null);
            socket.Bind(new IPEndPoint(relay.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            socket.Connect(relay);  // which also stops it taking datagrams from anywhere else
        }
        catch { socket.Dispose(); throw; }
        return socket;
    }

    void ReceiveLoop()
    {
        byte[] buffer = new byte[1466];

        while (_running)
        {
            int read;
            Socket socket = _socket;
            try { read = socket.Receive(buffer); }
            catch (Exception) when (!_running) { break; }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                // Sleeping only while the failing socket is still current keeps a persistent error
                // from spinning the thread.
                if (socket == _socket) Thread.Sleep(50);  // can still throw while the rebuild is in flight
                continue;
            }

            // Offline drops what arrives too, and it does not count as heard.
            if (Offline || read < 2 || buffer[0] != 82) continue;
            Interlocked.Exchange(ref _lastHeard, Environment.TickCount64);

            byte from = buffer[1];
            if (from == 254)
            {
                // This measures from the most recent keepalive sent, so an answer to an older one
                // reads short.
                _pingMs = (int)(Environment.TickCount64 - Interlocked.Read(ref _pingSentAt));
                Interlocked.Exchange(ref _lastAnswered, Environment.TickCount64);
                continue;
            }
            // The span points into the reused receive buffer and holds only for the length of the
            // callback.
            Received?.Invoke(from, buffer.AsSpan(2, read - 2));
        }
    }

    void SendKeepAlive()
    {
        RebuildIfQuiet();
        // The time is stamped before sending so that an answer arriving quickly is never measured
        // against an old stamp.
        Interlocked.Exchange(ref _pingSentAt, Environment.TickCount64);
        SendTo(254, ReadOnlySpan<byte>.Empty);
    }

    public void Dispose()
    {
        // Clearing _running before disposing the socket sends the receive loop's resulting
        // exception to its break.
        if (!_running) return;
        _keepAlive.Dispose();
        _running = false;
        _socket.Dispose();
    }

    readonly ulong _token;
    readonly byte[] _sendBuffer = new byte[1410];
    readonly Thread _receiver;
    readonly Timer _keepAlive;

    // Replacing the socket locks the send buffer, which also makes sends one at a time.
    volatile Socket _socket;
    long _pingSentAt;
    /// <summary>
    /// These start at the current time, so a new transport counts as alive and is not rebuilt
    /// during its first 3 seconds.
    /// </summary>
    long _lastHeard = Environment.TickCount64;
    long _lastAnswered = Environment.TickCount64;
    long _lastRebuild = Environment.TickCount64;
    volatile Socket? _deadSocket;   // what the next send should treat as dead (tests)

    public volatile bool Offline;   // every datagram silently lost, both directions: simulated latency cutting the line
    public volatile bool SendOffline;
    volatile bool _running = true;
    int _pingMs = -1;
}
