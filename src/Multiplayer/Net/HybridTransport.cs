/*
 * Sends datagrams through a relay transport and, per slot, through a TURN allocation once that
 * path is proven. Offers over the relay tell each peer our TURN relayed address (IPv4 plus
 * big-endian port). A received offer maps the peer's address to its slot and binds it on the TURN
 * client. Tick runs every 100 ms to send offers and nonce-carrying probes. An ack echoing a peer's
 * nonce marks it Up, and Send then routes that slot over TURN. Peer state is guarded by _lock, and
 * all delivery to Received is serialized by _deliver.
 */
using System.Buffers.Binary;
using System.Net;
namespace MphRecomp.Multiplayer.Net;
/// <summary>
/// Two paths at once. The relay is always up and always delivers, so nothing waits on TURN. A slot that has a TURN address and has answered a probe
/// there gets its traffic over TURN instead.
///
/// Offers ride the relay unconditionally; probes and their acks go over TURN, and once a probe is acked every later packet to that slot moves to the TURN
/// path. A path whose probes go unanswered for longer than SilentMs is dropped back to the relay.
/// </summary>
public sealed class HybridTransport : IDatagramTransport, IDisposable
{
    /// <summary>
    /// A first byte equal to Control marks a negotiation packet; such packets are consumed here and
    /// never passed to Received.
    /// </summary>
    public const byte Control = 0xE7;
    private const byte Offer = 1, Probe = 2, Ack = 3;
    /// <summary>
    /// Intervals in milliseconds; since Tick fires every 100 ms, each one effectively rounds up to
    /// the next tick.
    /// </summary>
    private const int OfferEveryMs = 1000, ProbeEveryMs = 250, KeepAliveMs = 500, SilentMs = 1500;

    private sealed class Peer
    {
        public int Slot;
        public IPEndPoint? Relayed;
        /// <summary>
        /// Up decides whether Send uses TURN for this slot.
        /// </summary>
        public bool Up;
        /// <summary>
        /// Set once the peer has probed or acked us; it stretches the offer interval to 5000 ms.
        /// </summary>
        public bool TheyKnowUs;
        public long LastOffer;
        public long LastProbe;
        public long LastTurnHeard;
        public long LastAck;
        /// <summary>
        /// Random per peer and echoed back in acks; an ack carrying any other value is ignored.
        /// </summary>
        public uint Nonce;
        public int Switches;
        public int Fallbacks;
    }

    private readonly object _lock = new();
    /// <summary>
    /// A separate lock so handlers are called without _lock held, and relay and TURN callbacks
    /// never run Received concurrently.
    /// </summary>
    private readonly object _deliver = new();
    private readonly Dictionary<int, Peer> _peers = new();
    /// <summary>
    /// Maps a peer's TURN relayed address back to its peer; OnRelay keeps it in step with
    /// Peer.Relayed.
    /// </summary>
    private readonly Dictionary<IPEndPoint, Peer> _byAddress = new();
    private readonly IDatagramTransport _relay;
    private volatile TurnClient? _turn;
    private readonly Timer _timer;
    private volatile bool _running = true;
    private long _turnPackets, _relayPackets;

    public int LocalSlot => _relay.LocalSlot;
    public int MaxPayload => _relay.MaxPayload;
    public event DatagramHandler? Received;

    public TurnClient? Turn => _turn;
    public long TurnPackets => Interlocked.Read(ref _turnPackets);
    public long RelayPackets => Interlocked.Read(ref _relayPackets);

    public int Fallbacks
    {
        get
        {
            lock (_lock)
            {
                return _peers.Values.Sum(p => p.Fallbacks);
            }
        }
    }

    public HybridTransport(IDatagramTransport relay, TurnClient? turn = null)
    {
        _relay = relay;
        _relay.Received += OnRelay;
        if (turn is not null)
        {
            Attach(turn);
        }
        // First tick after 100 ms, then every 100 ms.
        _timer = new Timer(_ => Tick(), null, 100, 100);
    }

    /// <summary>
    /// Takes over a TURN allocation that is already running. One that can't be used — the transport is closed, already has one, or the allocation has
    /// failed or has no relayed address — is disposed.
    /// </summary>
    public bool Attach(TurnClient turn)
    {
        lock (_lock)
        {
            // Checked under the lock so two concurrent calls cannot both install a client.
            if (_running && _turn is null && turn.Relayed is not null && !turn.Failed)
            {
                turn.Received += OnTurn;
                _turn = turn;
                return true;
            }
        }
        turn.Dispose();
        return false;
    }

    public bool IsUp(int slot)
    {
        lock (_lock)
        {
            return _peers.TryGetValue(slot, out Peer? p) && p.Up;
        }
    }

    public void Send(int slot, ReadOnlySpan<byte> payload)
    {
        IPEndPoint? path = null;
        lock (_lock)
        {
            if (_turn is not null && _peers.TryGetValue(slot, out Peer? p) && p.Up)
            {
                path = p.Relayed;
            }
        }
        // If the TURN send reports failure, the packet still goes out over the relay.
        if (path is not null && _turn!.Send(path, payload))
        {
            Interlocked.Increment(ref _turnPackets);
            return;
        }
        Interlocked.Increment(ref _relayPackets);
        _relay.Send(slot, payload);
    }

    public void SendAll(ReadOnlySpan<byte> payload)
    {
        // Broadcasts always ride the relay.
        Interlocked.Increment(ref _relayPackets);
        _relay.SendAll(payload);
    }

    private Peer PeerFor(int slot)
    {
        if (!_peers.TryGetValue(slot, out Peer? peer))
        {
            peer = new Peer { Slot = slot, Nonce = (uint)Random.Shared.Next() };
            _peers[slot] = peer;
        }
        return peer;
    }

    #region Receive

    private void OnRelay(int from, ReadOnlySpan<byte> data)
    {
        if (data.Length > 0 && data[0] == Control)
        {
            // Offer layout: Control, Offer, 4 address bytes, 2-byte big-endian port. Offers are
            // ignored while no TURN client is attached.
            if (data.Length >= 8 && data[1] == Offer && _turn is not null)
            {
                var address = new IPAddress(data.Slice(2, 4));
                var ep = new IPEndPoint(address, BinaryPrimitives.ReadUInt16BigEndian(data[6..]));
                bool rebind = false;
                lock (_lock)
                {
                    Peer p = PeerFor(from);
                    // A new or changed address resets Up and TheyKnowUs, so the path must be
                    // proven again by a fresh ack; a repeated identical offer changes nothing.
                    if (p.Relayed is null || !p.Relayed.Equals(ep))
                    {
                        if (p.Relayed is not null)
                        {
                            _byAddress.Remove(p.Relayed);
                        }
                        p.Relayed = ep;
                        p.Up = false;
                        p.TheyKnowUs = false;
                        _byAddress[ep] = p;
                        rebind = true;
                    }
                }
                if (rebind)
                {
                    _turn.Bind(ep);
                }
            }
            // Control packets arriving over the relay are never delivered, including short or
            // unrecognised ones.
            return;
        }
        lock (_lock)
        {
            // Registering every slot heard over the relay makes Tick start offering to it.
            PeerFor(from);
        }
        Deliver(from, data);
    }

    private void OnTurn(IPEndPoint from, ReadOnlySpan<byte> data)
    {
        Peer? peer;
        lock (_lock)
        {
            // TURN traffic from an address no offer has mapped is dropped.
            if (!_byAddress.TryGetValue(from, out peer))
            {
                return;
            }
            peer.LastTurnHeard = Environment.TickCount64;
        }
        if (data.Length > 0 && data[0] == Control)
        {
            // Echoes the first 6 bytes with the kind switched to Ack, so the prober receives its
            // own nonce back.
            if (data.Length >= 6 && data[1] == Probe)
            {
                lock (_lock)
                {
                    peer.TheyKnowUs = true;
                }
                var reply = data.Slice(0, 6).ToArray();
                reply[1] = Ack;
                _turn!.Send(from, reply);
            }
            else if (data.Length >= 6 && data[1] == Ack && BinaryPrimitives.ReadUInt32BigEndian(data[2..]) == peer.Nonce)
            {
                // LastAck takes the time recorded on arrival above; only the down-to-up transition
                // counts as a switch.
                lock (_lock)
                {
                    peer.TheyKnowUs = true;
                    peer.LastAck = peer.LastTurnHeard;
                    if (!peer.Up)
                    {
                        peer.Up = true;
                        peer.Switches++;
                        Console.WriteLine($"TURN: slot {peer.Slot} up (switch {peer.Switches})");
                    }
                }
            }
            return;
        }
        Deliver(peer.Slot, data);
    }

    private void Deliver(int from, ReadOnlySpan<byte> data)
    {
        lock (_deliver)
        {
            Received?.Invoke(from, data);
        }
    }

    #endregion
    #region Negotiation

    private void Tick()
    {
        // Reads the volatile field once for the checks below.
        TurnClient? turn = _turn;
        if (!_running || turn is null)
        {
            return;
        }
        long now = Environment.TickCount64;
        var offers = new List<int>();
        var probes = new List<(IPEndPoint, uint)>();
        lock (_lock)
        {
            foreach (Peer p in _peers.Values)
            {
                // When the allocation has failed, every Up peer falls back and no peer is offered
                // or probed this tick.
                if (_turn!.Failed)
                {
                    if (p.Up)
                    {
                        p.Up = false;
                        p.Fallbacks++;
                        Console.WriteLine($"TURN: slot {p.Slot} back to the relay (TURN failed: {_turn.Error})");
                    }
                    continue;
                }
                // Probes unanswered for too long: back to the relay until a probe is acked again.
                if (p.Up && now - p.LastAck > SilentMs)
                {
                    p.Up = false;
                    p.Fallbacks++;
                    Console.WriteLine($"TURN: slot {p.Slot} back to the relay (probes unanswered {now - p.LastAck} ms, heard {now - p.LastTurnHeard} ms ago)");
                }
                if (now - p.LastOffer > (p.TheyKnowUs ? 5000 : OfferEveryMs))
                {
                    p.LastOffer = now;
                    offers.Add(p.Slot);
                }
                // Probes only start once the TURN client reports the peer address as bound; they
                // go every 250 ms while down and every 500 ms while up.
                if (p.Relayed is not null && _turn!.IsBound(p.Relayed) && now - p.LastProbe > (p.Up ? KeepAliveMs : ProbeEveryMs))
                {
                    p.LastProbe = now;
                    probes.Add((p.Relayed, p.Nonce));
                }
            }
        }
        // MapToIPv4 keeps the address at 4 bytes, matching the offer layout; one buffer serves
        // every slot.
        if (offers.Count > 0 && _turn!.Relayed is { } relayed)
        {
            var offer = new byte[8];
            offer[0] = Control;
            offer[1] = Offer;
            relayed.Address.MapToIPv4().GetAddressBytes().CopyTo(offer, 2);
            BinaryPrimitives.WriteUInt16BigEndian(offer.AsSpan(6), (ushort)relayed.Port);
            foreach (int slot in offers)
            {
                _relay.Send(slot, offer);
            }
        }
        // One buffer is reused, with only the nonce rewritten before each send.
        var probePayload = new byte[6];
        probePayload[0] = Control;
        probePayload[1] = Probe;
        foreach ((IPEndPoint ep, uint nonce) in probes)
        {
            BinaryPrimitives.WriteUInt32BigEndian(probePayload.AsSpan(2), nonce);
            _turn!.Send(ep, probePayload);
        }
    }

    #endregion

    public string Summary()
    {
        if (_turn is null)
        {
            return "relay only";
        }
        lock (_lock)
        {
            string list = _peers.Count == 0
                ? "no peers"
                : string.Join(", ", _peers.Values.OrderBy(p => p.Slot).Select(p =>
                    $"slot {p.Slot} {(p.Up ? "up" : p.Relayed is null ? "no offer" : "down")}" +
                    (p.Switches > 0 || p.Fallbacks > 0 ? $" ({p.Switches} up, {p.Fallbacks} back to relay)" : "")));
            // BytesIn is divided by 1024 with integer division, so the KB figure is rounded down.
            return $"TURN {list}; packets relay {RelayPackets} / TURN {TurnPackets}; {_turn!.BytesIn / 1024} KB from TURN" +
                   (_turn.Failed ? "; TURN failed: " + _turn.Error : "");
        }
    }

    /// <summary>
    /// Clearing _running under the lock makes repeat calls no-ops and makes later Attach calls
    /// dispose their client; handlers are unhooked before the clients are disposed.
    /// </summary>
    public void Dispose()
    {
        TurnClient? turn;
        lock (_lock)
        {
            if (!_running)
            {
                return;
            }
            _running = false;
            turn = _turn;
        }
        _timer.Dispose();
        _relay.Received -= OnRelay;
        if (turn is not null)
        {
            turn.Received -= OnTurn;
            turn.Dispose();
        }
        _relay.Dispose();
    }
}
