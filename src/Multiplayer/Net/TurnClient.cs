/*
 * Runs a TURN client over one connected UDP socket: the constructor starts a background receive
 * thread and a 100 ms timer, Allocate sends an Allocate request and blocks until a relayed address
 * comes back or the timeout passes, Bind gives each peer a channel number, and Send frames
 * datagrams as ChannelData. Requests go through Request and Transmit into a pending table keyed by
 * transaction id; Tick retransmits them with growing timeouts, and ReceiveLoop hands responses to
 * OnResponse, which resends once a 401 or 438 error supplies realm and nonce. The pending table,
 * the channels and the credentials share one lock, and Tick refreshes the allocation and re-sends
 * ChannelBind for every channel every four minutes. Build, ParseAttributes and the XOR address
 * helpers are static and encode or decode the wire format.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace MphRecomp.Multiplayer.Net;

/// <summary>
/// STUN/TURN over UDP (RFC 5766, RFC 8656): the parts of a client that a relay needs to act as
/// UDP-over-UDP for us. Allocate, channels, refresh. No TCP, no TURN-over-TLS, no ICE.
/// </summary>
public sealed class TurnClient : IDisposable
{
    /// <summary>
    /// Fires on the receive thread for ChannelData on a known channel and for Data indications; for
    /// ChannelData the span is a slice of the loop's reusable buffer, so a handler must copy
    /// whatever it keeps.
    /// </summary>
    public delegate void DataHandler(IPEndPoint peer, ReadOnlySpan<byte> data);
    public event DataHandler? Received;

    public IPEndPoint Server { get; }
    public IPEndPoint? Relayed { get; private set; }
    public bool Failed { get; private set; }
    public string? Error { get; private set; }
    /// <summary>
    /// Counted with Interlocked from the receive thread and the senders; they cover whole
    /// datagrams, headers included, and BytesIn counts every datagram received, even those then
    /// ignored.
    /// </summary>
    public long BytesIn => Interlocked.Read(ref _bytesIn);
    public long BytesOut => Interlocked.Read(ref _bytesOut);

    /// <summary>
    /// The STUN magic cookie: ReceiveLoop checks for it at bytes 4 to 7, and the XOR address
    /// helpers mask ports and addresses with it.
    /// </summary>
    public const uint Cookie = 0x2112A442;

    public const ushort MethodAllocate = 0x003;
    public const ushort MethodRefresh = 0x004;
    public const ushort SendInd = 0x016;
    public const ushort DataInd = 0x017;
    public const ushort MethodCreatePermission = 0x008;
    public const ushort MethodChannelBind = 0x009;

    /// <summary>
    /// OnResponse treats a type as an error when (type &amp; 0x110) equals ClassError; any other
    /// type with bit 0x100 set counts as success.
    /// </summary>
    public const ushort ClassSuccess = 0x100;
    public const ushort ClassError = 0x110;

    public const ushort AttrMappedAddress = 0x0001;
    public const ushort AttrUsername = 0x0006;
    public const ushort AttrIntegrity = 0x0008;
    public const ushort AttrErrorCode = 0x0009;
    public const ushort AttrChannelNumber = 0x000C;
    public const ushort AttrLifetime = 0x000D;
    public const ushort AttrPeerAddress = 0x0012;
    public const ushort AttrData = 0x0013;
    public const ushort AttrRealm = 0x0014;
    public const ushort AttrNonce = 0x0015;
    public const ushort AttrRelayedAddress = 0x0016;
    public const ushort AttrRequestedTransport = 0x0019;
    public const ushort AttrMappedXor = 0x0020;
    public const ushort AttrSoftware = 0x8022;
    public const ushort AttrFingerprint = 0x8028;
    public const uint FingerprintXor = 0x5354554E;

    /// <summary>
    /// Seconds asked for on Allocate and Refresh; Tick refreshes after RefreshMs, four minutes,
    /// well inside the 600 s lifetime.
    /// </summary>
    private const int Lifetime = 600;
    private const int RefreshMs = 240000;

    private const int RtoMs = 500;
    private const int MaxTries = 6;

    private readonly Socket _socket;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by the hex form of the 12-byte transaction id; an entry leaves on its response or when
    /// Tick gives up on it.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = [];
    /// <summary>
    /// Two indexes over the same Channel objects; entries are never removed, so the count also
    /// gives the next free channel number.
    /// </summary>
    private readonly Dictionary<IPEndPoint, Channel> _byPeer = [];
    private readonly Dictionary<ushort, Channel> _byNumber = [];
    /// <summary>
    /// Set by Allocate's callback on success, error or give-up, so Allocate's wait can end before
    /// its timeout.
    /// </summary>
    private readonly ManualResetEventSlim _allocated = new();
    /// <summary>
    /// Four bytes of ChannelData header plus at most 1500 bytes of payload; Send guards it with
    /// lock(_sendBuffer).
    /// </summary>
    private readonly byte[] _sendBuffer = new byte[1504];
    private readonly string _username;
    private readonly string _password;
    private readonly Thread _receiver;
    private readonly Timer _timer;

    private string? _realm;
    private string? _nonce;
    /// <summary>
    /// MD5 of "username:realm:password", set once a 401 or 438 brings a realm and nonce; while
    /// null, requests go out without credentials.
    /// </summary>
    private byte[]? _key;
    /// <summary>
    /// Tick count of the last successful Allocate or last Refresh sent; Interlocked because Tick
    /// runs on a timer thread.
    /// </summary>
    private long _refreshedAt;
    private long _bytesIn;
    private long _bytesOut;
    private volatile bool _running = true;
    /// <summary>
    /// While true, SendRaw reports success without touching the socket or the outgoing byte count.
    /// </summary>
    public volatile bool SendOffline;

    public TurnClient(IPEndPoint server, string username, string password)
    {
        Server = server;
        _username = username;
        _password = password;
        _socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        if (OperatingSystem.IsWindows())
        {
            // An ICMP port-unreachable seen on a recvfrom must not kill the receive loop.
            const int SioUdpConnreset = unchecked((int)0x9800000C);
            _socket.IOControl(SioUdpConnreset, [0], null);
        }
        // Binds an ephemeral port on the wildcard address of the server's family.
        _socket.Bind(new IPEndPoint(server.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
        // Connected to its relay: recvfrom drops datagrams from anyone else, and sends do not name the destination.
        _socket.Connect(server);
        _receiver = new Thread(ReceiveLoop) { IsBackground = true, Name = "MphTurnReceive" };
        _receiver.Start();
        // Tick runs every 100 ms, which sets the granularity of retransmit and refresh timing.
        _timer = new Timer(_ => Tick(), null, 100, 100);
    }

    /// <summary>Takes a turn:host[:port][?transport=udp] URL; the port defaults to the standard TURN port.</summary>
    public static (string Host, int Port)? ParseUrl(string url)
    {
        if (!url.StartsWith("turn:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Drops the five characters of "turn:".
        string rest = url[5..];
        int q = rest.IndexOf('?');
        string query = q >= 0 ? rest[(q + 1)..] : "";
        if (q >= 0)
        {
            rest = rest[..q];
        }
        // A query is accepted only if it mentions transport=udp, so "turn:h?transport=tcp" gives
        // null.
        if (query.Length > 0 && !query.Contains("transport=udp", StringComparison.OrdinalIgnoreCase))
        {
            return null;      // we only speak TURN/UDP
        }
        // A colon before a closing bracket belongs to an IPv6 literal: "[::1]" gives host "::1" on
        // port 3478, while "[::1]:5000" gives port 5000.
        int colon = rest.LastIndexOf(':');
        if (colon < 0 || (rest.Contains(']') && colon < rest.IndexOf(']')))
        {
            return (rest.Trim('[', ']'), 3478);
        }
        // A port that does not parse gives null, and Resolve skips that URL.
        return int.TryParse(rest[(colon + 1)..], out int port) ? (rest[..colon].Trim('[', ']'), port) : null;
    }

    public static IPEndPoint? Resolve(IEnumerable<string> urls)
    {
        // The standard TURN port first; a host name resolves to its first IPv4 address.
        foreach ((string host, int port) in urls.Select(ParseUrl).Where(u => u != null).Select(u => u!.Value).OrderBy(u => u.Port != 3478))
        {
            // A failed lookup throws SocketException, which is swallowed so the next URL is tried;
            // a name with no IPv4 address also moves on.
            try
            {
                IPAddress? a = IPAddress.TryParse(host, out IPAddress? literal)
                    ? literal
                    : Dns.GetHostAddresses(host).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                if (a != null)
                {
                    return new IPEndPoint(a, port);
                }
            }
            catch (SocketException)
            {
            }
        }
        return null;
    }

    public bool Allocate(int timeoutMs = 4000)
    {
        // 17 is the IP protocol number for UDP, followed by three reserved zero bytes.
        Request(MethodAllocate, [
            (AttrRequestedTransport, [17, 0, 0, 0]),
            (AttrLifetime, U32(Lifetime))], (ok, attrs) =>
            {
                // Runs on the receive thread for a response, or on the timer thread with ok false
                // when Tick gives up; an error response leaves Relayed null.
                if (ok && attrs.TryGetValue(AttrRelayedAddress, out byte[]? v))
                {
                    Relayed = ReadXorAddress(v);
                    Interlocked.Exchange(ref _refreshedAt, Environment.TickCount64);
                }
                else if (ok)
                {
                    Error = "no relayed address";
                }
                _allocated.Set();
            });
        // The wait result is not used; Relayed alone decides success.
        _allocated.Wait(timeoutMs);
        if (Relayed == null)
        {
            // ??= keeps a more specific message already set by OnResponse or by the callback.
            Error ??= "no answer";
            Failed = true;
        }
        return Relayed != null;
    }

    /// <summary>Binds a channel to the peer, so its datagrams travel with the 4-byte ChannelData header.</summary>
    public void Bind(IPEndPoint peer)
    {
        Channel c;
        lock (_lock)
        {
            // A peer already known is left alone, even if its earlier bind failed; Tick's refresh
            // re-sends its ChannelBind.
            if (_byPeer.ContainsKey(peer))
            {
                return;
            }
            if (_byNumber.Count >= 0x1000)
            {
                return;       // channel numbers run from 0x4000 to 0x4FFF
            }
            // Numbers come from the count, so they are sequential and unique: the third peer gets
            // 0x4002.
            c = new Channel { Number = (ushort)(0x4000 + _byNumber.Count), Peer = peer };
            _byPeer[peer] = c;
            _byNumber[c.Number] = c;
        }
        SendBind(c);
    }

    public bool IsBound(IPEndPoint peer)
    {
        lock (_lock)
        {
            return _byPeer.TryGetValue(peer, out Channel? c) && c.Bound;
        }
    }

    private void SendBind(Channel c)
    {
        lock (_lock)
        {
            // A ChannelBind still outstanding, such as one from a refresh overlapping the first
            // bind, blocks another for the same channel.
            if (c.Binding)
            {
                return;   // one ChannelBind at a time
            }
            c.Binding = true;
        }
        // The CHANNEL-NUMBER value is the number followed by two zero reserved bytes.
        byte[] num = new byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(num, c.Number);
        Request(MethodChannelBind, [(AttrChannelNumber, num), (AttrPeerAddress, XorAddress(c.Peer))], (ok, _) =>
        {
            lock (_lock)
            {
                // A failure only clears Binding, so a channel that was already bound stays usable
                // after a failed rebind.
                c.Binding = false;
                if (ok)
                {
                    c.Bound = true;
                    c.BoundAt = Environment.TickCount64;
                }
            }
        });
    }

    /// <summary>True when the datagram went out through the relay as ChannelData; false while the peer is not bound.</summary>
    public bool Send(IPEndPoint peer, ReadOnlySpan<byte> data)
    {
        // Payloads above 1500 bytes are refused.
        if (!_running || Failed || data.Length > _sendBuffer.Length - 4)
        {
            return false;
        }
        Channel c;
        lock (_lock)
        {
            // An unknown or not yet bound peer gives false; callers Bind first and wait for
            // IsBound.
            if (!_byPeer.TryGetValue(peer, out c!) || !c.Bound)
            {
                return false;
            }
        }
        lock (_sendBuffer)     // the socket is connected: no destination to carry, and one buffer shared by every peer
        {
            // ChannelData header: channel number, then payload length, both big-endian; no padding
            // is added.
            BinaryPrimitives.WriteUInt16BigEndian(_sendBuffer, c.Number);
            BinaryPrimitives.WriteUInt16BigEndian(_sendBuffer.AsSpan(2), (ushort)data.Length);
            data.CopyTo(_sendBuffer.AsSpan(4));
            return SendRaw(_sendBuffer.AsSpan(0, 4 + data.Length));
        }
    }

    private bool SendRaw(ReadOnlySpan<byte> packet)
    {
        if (SendOffline)
        {
            return true;
        }
        try
        {
            // A SocketException, or ObjectDisposedException after Dispose, turns into false, and
            // only successful sends are counted.
            _socket.Send(packet, SocketFlags.None);
            Interlocked.Add(ref _bytesOut, packet.Length);
            return true;
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        return false;
    }

    private void Request(ushort method, List<(ushort, byte[])> attrs, Action<bool, Dictionary<ushort, byte[]>>? done)
    {
        // Returns without waiting; Done runs at most once, since OnResponse and Tick remove the
        // pending entry before calling it.
        var p = new Pending { Method = method, Attrs = attrs, Done = done };
        Transmit(p);
    }

    private void Transmit(Pending p)
    {
        // Each Transmit, including a resend with new credentials, gets a fresh transaction id;
        // Tick's retransmits reuse the old packet and id.
        byte[] txid = RandomNumberGenerator.GetBytes(12);
        lock (_lock)
        {
            byte[]? key = _key;
            string? realm = _realm;
            string? nonce = _nonce;
            // Records whether this attempt carried credentials, so OnResponse resends after a 401
            // only while Authed is false.
            p.Authed = key != null;
            // Credentials are read under the lock so username, realm, nonce and key match in one
            // packet.
            p.Packet = Build(p.Method, txid, p.Attrs, key == null ? null : (_username, realm!, nonce!, key));
            p.SentAt = Environment.TickCount64;
            p.Tries++;
            _pending[Convert.ToHexString(txid)] = p;
        }
        SendRaw(p.Packet);
    }

    private void Tick()
    {
        if (!_running)
        {
            return;
        }
        long now = Environment.TickCount64;
        var retry = new List<Pending>();
        var dead = new List<Pending>();
        lock (_lock)
        {
            foreach ((string key, Pending p) in _pending.ToList())
            {
                // The wait doubles from 500 ms with the shift capped at 4: after sends 1 to 6 it
                // is 500, 1000, 2000, 4000, 8000 and 8000 ms, so a request is given up about 23.5
                // s after its first send.
                if (now - p.SentAt >= RtoMs << Math.Min(p.Tries - 1, 4))
                {
                    if (p.Tries >= MaxTries)
                    {
                        _pending.Remove(key);
                        dead.Add(p);
                    }
                    else
                    {
                        retry.Add(p);
                    }
                }
            }
        }
        // Retransmits reuse the stored bytes and are sent outside the lock.
        foreach (Pending p in retry)
        {
            p.SentAt = now;
            p.Tries++;
            SendRaw(p.Packet);
        }
        foreach (Pending p in dead)
        {
            // No answer to our own Allocate or Refresh means the relay is gone and the allocation ends with it.
            if (p.Method is MethodRefresh or MethodAllocate)
            {
                Error = "no answer from the TURN server (" + MethodName(p.Method) + ")";
                Failed = true;
            }
            // Other methods, such as ChannelBind, only learn of the failure through Done.
            p.Done?.Invoke(false, []);
        }
        if (Relayed != null && !Failed && now - Interlocked.Read(ref _refreshedAt) > RefreshMs)
        {
            // Stamped before sending so later ticks do not send another Refresh while this one is
            // outstanding.
            Interlocked.Exchange(ref _refreshedAt, now);
            Request(MethodRefresh, [(AttrLifetime, U32(Lifetime))], (ok, _) =>
            {
                if (!ok)
                {
                    Error = "the TURN allocation ended";
                    Failed = true;
                }
            });
            List<Channel> cs;
            lock (_lock)
            {
                // A snapshot under the lock; every known channel, bound or not, gets a new
                // ChannelBind outside it.
                cs = _byPeer.Values.ToList();
            }
            foreach (Channel c in cs)
            {
                SendBind(c);
            }
        }
    }

    private void OnResponse(ReadOnlySpan<byte> packet, ushort type)
    {
        // The transaction id sits at bytes 8 to 19; unknown or already answered ids are dropped.
        string key = Convert.ToHexString(packet.Slice(8, 12));
        Pending p;
        lock (_lock)
        {
            if (!_pending.Remove(key, out p!))
            {
                return;
            }
        }
        Dictionary<ushort, byte[]> a = ParseAttributes(packet);
        if ((type & 0x110) == ClassError)
        {
            // ERROR-CODE holds the class in byte 2 and the number in byte 3: class 4, number 1
            // gives 401; a missing attribute gives 0.
            int code = a.TryGetValue(AttrErrorCode, out byte[]? ec) && ec.Length >= 4 ? ec[2] * 100 + ec[3] : 0;
            // A 401 is retried only for a request sent without credentials, a 438 even with them,
            // and either only if realm and nonce are present and tries remain.
            if (code == 401 && !p.Authed || code == 438)
            {
                if (a.TryGetValue(AttrRealm, out byte[]? realm) && a.TryGetValue(AttrNonce, out byte[]? nonce) && p.Tries < MaxTries)
                {
                    lock (_lock)
                    {
                        _realm = Encoding.UTF8.GetString(realm);
                        _nonce = Encoding.UTF8.GetString(nonce);
                        _key = MD5.HashData(Encoding.UTF8.GetBytes($"{_username}:{_realm}:{_password}"));
                    }
                    // Reuses the Pending, so its Tries keep counting toward MaxTries.
                    Transmit(p);
                    return;
                }
            }
            if (p.Method == MethodAllocate)
            {
                // The reason phrase follows the 4-byte code header.
                string reason = ec != null && ec.Length > 4 ? Encoding.UTF8.GetString(ec.AsSpan(4)) : "";
                Error = $"TURN {MethodName(p.Method)} refused: {code} {reason}".TrimEnd();
            }
            p.Done?.Invoke(false, a);
        }
        else
        {
            p.Done?.Invoke(true, a);
        }
    }

    private static string MethodName(ushort method) => method switch
    {
        MethodAllocate => "Allocate",
        MethodRefresh => "Refresh",
        MethodChannelBind => "ChannelBind",
        MethodCreatePermission => "CreatePermission",
        _ => $"0x{method:x3}"
    };

    private void ReceiveLoop()
    {
        byte[] buffer = new byte[2048];
        while (_running)
        {
            int n;
            try
            {
                n = _socket.Receive(buffer);
            }
            catch (Exception) when (!_running)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            Interlocked.Add(ref _bytesIn, n);
            ReadOnlySpan<byte> p = buffer.AsSpan(0, n);
            // Leading bits 01 mark ChannelData, channel numbers 0x4000 to 0x7FFF; STUN messages
            // start with bits 00.
            if (n >= 4 && (p[0] & 0xC0) == 0x40)      // ChannelData: only ever the relay we allocated with
            {
                ushort channel = BinaryPrimitives.ReadUInt16BigEndian(p);
                int length = BinaryPrimitives.ReadUInt16BigEndian(p[2..]);
                Channel? c;
                lock (_lock)
                {
                    _byNumber.TryGetValue(channel, out c);
                }
                // Datagrams on an unknown channel, or whose length runs past the bytes received,
                // are dropped; bytes past the length are ignored.
                if (c != null && length <= n - 4)
                {
                    Received?.Invoke(c.Peer, p.Slice(4, length));
                }
                continue;
            }
            // STUN needs at least the 20-byte header, leading bits 00 and the magic cookie.
            if (n < 20 || (p[0] & 0xC0) != 0 || BinaryPrimitives.ReadUInt32BigEndian(p[4..]) != Cookie)
            {
                continue;
            }
            ushort type = BinaryPrimitives.ReadUInt16BigEndian(p);
            if (type == DataInd)
            {
                Dictionary<ushort, byte[]> a = ParseAttributes(p);
                if (a.TryGetValue(AttrPeerAddress, out byte[]? from) && a.TryGetValue(AttrData, out byte[]? data))
                {
                    IPEndPoint? peer = ReadXorAddress(from);
                    if (peer != null)
                    {
                        Received?.Invoke(peer, data);
                    }
                }
            }
            else if ((type & 0x100) != 0)
            {
                OnResponse(p, type);
            }
        }
    }

    public void Dispose()
    {
        if (!_running)
        {
            return;
        }
        // Asks the relay to drop the allocation with a Refresh of lifetime 0, sent once and never
        // retransmitted or awaited.
        if (Relayed != null && !Failed)
        {
            byte[]? key;
            string? realm;
            string? nonce;
            lock (_lock)
            {
                key = _key;
                realm = _realm;
                nonce = _nonce;
            }
            byte[] txid = RandomNumberGenerator.GetBytes(12);
            var attrs = new List<(ushort, byte[])> { (AttrLifetime, U32(0)) };
            byte[] pkt = Build(MethodRefresh, txid, attrs, key == null ? null : (_username, realm!, nonce!, key));
            SendRaw(pkt);
        }
        // Cleared before the socket is disposed, so the exception from the blocked Receive ends
        // ReceiveLoop instead of looping.
        _running = false;
        _timer.Dispose();
        _socket.Dispose();
        _allocated.Dispose();
    }

    private static byte[] U32(int value)
    {
        byte[] b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, (uint)value);
        return b;
    }

    public static byte[] Build(ushort type, byte[] txid, List<(ushort, byte[])> attrs, (string User, string Realm, string Nonce, byte[] Key)? auth)
    {
        // A copy, so the credential attributes do not pile up in Pending.Attrs when a request is
        // rebuilt.
        var a = new List<(ushort, byte[])>(attrs);
        if (auth != null)
        {
            (string user, string realm, string nonce, _) = auth.Value;
            a.Add((AttrUsername, Encoding.UTF8.GetBytes(user)));
            a.Add((AttrRealm, Encoding.UTF8.GetBytes(realm)));
            a.Add((AttrNonce, Encoding.UTF8.GetBytes(nonce)));
        }
        // Header plus each attribute's 4-byte header and padded value, plus 24 for
        // MESSAGE-INTEGRITY and 8 for FINGERPRINT: the first Allocate, with two 4-byte values, is
        // 20 + 8 + 8 + 8 = 44 bytes.
        int body = 20 + a.Sum(x => 4 + Pad4(x.Item2.Length)) + (auth != null ? 24 : 0) + 8;
        byte[] msg = new byte[body];
        // Bytes 2 and 3, the length, are written later by AppendIntegrity and AppendFingerprint.
        BinaryPrimitives.WriteUInt16BigEndian(msg, type);
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(4), Cookie);
        txid.CopyTo(msg, 8);
        int i = 20;
        foreach ((ushort t, byte[] v) in a)
        {
            BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(i), t);
            BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(i + 2), (ushort)v.Length);
            v.CopyTo(msg, i + 4);
            i += 4 + Pad4(v.Length);
        }
        if (auth != null)
        {
            // Integrity must come before the fingerprint, because the fingerprint's CRC covers it.
            i = AppendIntegrity(msg, i, auth.Value.Key);
        }
        AppendFingerprint(msg, i);
        return msg;
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 5 gives 8, 8 stays 8, 0 stays 0.
    /// </summary>
    private static int Pad4(int n) => (n + 3) & ~3;

    /// <summary>Appends MESSAGE-INTEGRITY over the message so far (header length counted to cover it) and returns the new end.</summary>
    public static int AppendIntegrity(byte[] msg, int at, byte[] key)
    {
        // The length must already count this 24-byte attribute, but not a later fingerprint, when
        // the HMAC-SHA1 is computed over the bytes before it.
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2), (ushort)(at + 24 - 20));
        byte[] mac = HMACSHA1.HashData(key, msg.AsSpan(0, at));
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(at), AttrIntegrity);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(at + 2), 20);
        mac.CopyTo(msg, at + 4);
        return at + 24;
    }

    /// <summary>Appends FINGERPRINT and returns the new end. Must be the last attribute.</summary>
    public static int AppendFingerprint(byte[] msg, int at)
    {
        // The length counts this 8-byte attribute before the CRC is taken over every byte before
        // it.
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2), (ushort)(at + 8 - 20));
        uint fp = Crc32(msg.AsSpan(0, at)) ^ FingerprintXor;
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(at), AttrFingerprint);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(at + 2), 4);
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(at + 4), fp);
        return at + 8;
    }

    /// <summary>
    /// Table for the standard reflected CRC-32 with polynomial 0xEDB88320.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++)
        {
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return c;
    }).ToArray();

    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        // Starts from all ones and inverts the result, as standard CRC-32 does.
        uint c = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        }
        return c ^ 0xFFFFFFFF;
    }

    public static Dictionary<ushort, byte[]> ParseAttributes(ReadOnlySpan<byte> packet)
    {
        var a = new Dictionary<ushort, byte[]>();
        // The header's length field bounds the walk, clipped to the bytes actually present;
        // callers pass at least 20 bytes.
        int end = Math.Min(packet.Length, 20 + BinaryPrimitives.ReadUInt16BigEndian(packet[2..]));
        for (int i = 20; i + 4 <= end;)
        {
            ushort t = BinaryPrimitives.ReadUInt16BigEndian(packet[i..]);
            int len = BinaryPrimitives.ReadUInt16BigEndian(packet[(i + 2)..]);
            // A truncated attribute ends parsing, and anything after it is lost.
            if (i + 4 + len > end)
            {
                break;
            }
            // For a repeated attribute type the first occurrence wins.
            a.TryAdd(t, packet.Slice(i + 4, len).ToArray());
            i += 4 + Pad4(len);
        }
        return a;
    }

    public static byte[] XorAddress(IPEndPoint ep)
    {
        // IPv4 only, family byte 0x01; the port is XORed with the cookie's top 16 bits, 0x2112, so
        // port 5000 (0x1388) is sent as 0x329A.
        byte[] a = ep.Address.MapToIPv4().GetAddressBytes();
        var r = new byte[8];
        r[1] = 0x01;
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(2), (ushort)(ep.Port ^ (Cookie >> 16)));
        BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(4), BinaryPrimitives.ReadUInt32BigEndian(a) ^ Cookie);
        return r;
    }

    public static IPEndPoint? ReadXorAddress(byte[] v)
    {
        // Anything but the IPv4 family gives null.
        if (v.Length < 8 || v[1] != 0x01)
        {
            return null;
        }
        int port = (int)(BinaryPrimitives.ReadUInt16BigEndian(v.AsSpan(2)) ^ (Cookie >> 16));
        byte[] a = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(a, BinaryPrimitives.ReadUInt32BigEndian(v.AsSpan(4)) ^ Cookie);
        return new IPEndPoint(new IPAddress(a), port);
    }

    private sealed class Pending
    {
        public ushort Method;
        /// <summary>
        /// The built bytes, resent unchanged by Tick; Attrs are kept so Transmit can rebuild with
        /// new credentials.
        /// </summary>
        public byte[] Packet = [];
        public long SentAt;
        public int Tries;
        public bool Authed;
        public List<(ushort, byte[])> Attrs = [];
        public Action<bool, Dictionary<ushort, byte[]>>? Done;
    }

    /// <summary>One channel number per peer, for the life of the allocation: it is never unbound.</summary>
    private sealed class Channel
    {
        public ushort Number;
        public IPEndPoint Peer = null!;
        public bool Bound;
        public long BoundAt;
        /// <summary>
        /// True while a ChannelBind for this channel is outstanding; SendBind sets it and its
        /// callback clears it.
        /// </summary>
        public bool Binding;
    }
}
