using System.Buffers.Binary;

namespace MphRecomp.Replay;

/// <summary>
/// The moving parts of the link: pieces going out at the link's rate within the window and sent again until
/// acknowledged, pieces coming in acknowledged and put back together, and a whole file handed on by its kind.
/// </summary>
public sealed partial class ReplayLink
{
    /// <summary>An acknowledgement: type, the send's 4-byte id, the piece's index in 2.</summary>
    private const int AckBytes = 7;

    private void OnReceived(int from, byte[] data)
    {
        if (data.Length >= AckBytes && data[0] == TypeAck)
        {
            Acked(from, BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(1)), BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(5)));
            return;
        }
        if (data.Length < 10 || data[0] != TypeChunk)
            return;
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(1));
        byte kind = data[5];
        int index = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6));
        int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8));
        if (count == 0 || count > MaxChunks || index >= count)
            return;
        Interlocked.Exchange(ref _lastPieceAt, Environment.TickCount64);
        byte[]? whole = null;
        lock (_lock)
        {
            if (_disposed)
                return;
            if (!_in.TryGetValue((from, id), out Incoming? incoming))
                _in[(from, id)] = incoming = new Incoming(kind, count);
            // a piece that doesn't fit the send it names is dropped unacknowledged
            if (incoming.Kind != kind || incoming.Parts.Length != count)
                return;
            if (!incoming.Done && incoming.Parts[index] == null)
            {
                incoming.Parts[index] = data[10..];
                if (++incoming.Have == count)
                {
                    incoming.Done = true;
                    whole = incoming.Parts.SelectMany(p => p).ToArray();
                    // the send stays known as done, so its late repeats are only acknowledged again
                    Array.Fill(incoming.Parts, []);
                }
            }
        }
        // every piece is acknowledged, repeats too: the first acknowledgement may have been the one lost
        var ack = new byte[AckBytes];
        ack[0] = TypeAck;
        BinaryPrimitives.WriteUInt32LittleEndian(ack.AsSpan(1), id);
        BinaryPrimitives.WriteUInt16LittleEndian(ack.AsSpan(5), (ushort)index);
        Send(from, ack);
        if (whole != null)
            Deliver(from, kind, whole);
    }

    private void Acked(int from, uint id, int index)
    {
        long now = Environment.TickCount64;
        lock (_lock)
        {
            Outgoing? o = _out.Find(x => x.Id == id && x.Seat == from);
            if (o == null || index >= o.Count || o.Acked[index])
                return;
            o.Acked[index] = true;
            o.LastAck = now;
            // only a piece sent once times the way there and back: a resent one's acknowledgement may be the first's
            if (!o.Resent[index])
            {
                double rtt = now - o.SentAt[index];
                o.Srtt = o.Srtt < 0 ? rtt : 0.875 * o.Srtt + 0.125 * rtt;
                o.ResendMs = (int)Math.Clamp(2 * o.Srtt, MinResendMs, MaxResendMs);
            }
            if (--o.Left == 0)
                _out.Remove(o);
        }
    }

    private void Deliver(int from, byte kind, byte[] blob)
    {
        try
        {
            if (kind == KindIdentity)
            {
                using var r = new BinaryReader(new MemoryStream(blob));
                r.ReadByte();   // SendIdentity leads with the kind
                bool wantReplay = r.ReadBoolean();
                // the seat is the one it came from, whatever it says
                ReplaySeatIdentity id = ReadIdentity(r) with { Seat = from };
                bool wantLive = (r.ReadByte() & FlagLive) != 0;
                lock (_lock)
                {
                    _identities[from] = id;
                    if (wantReplay)
                        _wantReplay.Add(from);
                    // each ask is a new generation: the live replay starts over for that seat
                    if (wantLive)
                        _wantLive[from] = ++_liveGeneration;
                }
                IdentityReceived?.Invoke(id);
            }
            else if (kind == KindRequest)
            {
                lock (_lock)
                    _wantReplay.Add(from);
                ReplayRequested?.Invoke(from);
            }
            else if (kind == KindReplay)
                ReplayReceived?.Invoke(blob);
            else if (kind == KindLive)
                LiveReceived?.Invoke(blob);
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or InvalidDataException)
        {
            Console.Error.WriteLine($"replay link: seat {from} sent what doesn't read: {ex.Message}");
        }
    }

    /// <summary>Sends what is due: new pieces while the window and the rate allow, and pieces not acknowledged in
    /// time again, each send taking its turn. A send nothing has come back for in StallMs is given up.</summary>
    private void Pump()
    {
        var packets = new List<(int Seat, byte[] Packet)>();
        var stalled = new List<Outgoing>();
        long now = Environment.TickCount64;
        lock (_lock)
        {
            if (_disposed)
                return;
            _tokens = Math.Min(Burst, _tokens + (now - _tokensAt) * PiecesPerSecond / 1000);
            _tokensAt = now;
            for (int i = _out.Count - 1; i >= 0; i--)
            {
                if (now - _out[i].LastAck > StallMs)
                {
                    // only recordings are worth handing on; the rest is just dropped
                    if (_out[i].Kind == KindReplay)
                        stalled.Add(_out[i]);
                    _out.RemoveAt(i);
                }
            }
            for (int k = 0; k < _out.Count && _tokens >= 1; k++)
            {
                Outgoing o = _out[(_turn + k) % _out.Count];
                int outstanding = 0;
                for (int i = 0; i < o.Count; i++)
                    if (!o.Acked[i] && o.SentAt[i] != NeverSent)
                        outstanding++;
                for (int i = 0; i < o.Count && _tokens >= 1; i++)
                {
                    if (o.Acked[i])
                        continue;
                    bool again = o.SentAt[i] != NeverSent;
                    if (again ? now - o.SentAt[i] < o.ResendMs : outstanding >= Window)
                        continue;
                    if (again)
                    {
                        o.Resent[i] = true;
                        // a loss backs the resend time off, once per resend time
                        if (now - o.BackedOff >= o.ResendMs)
                        {
                            o.ResendMs = Math.Min(MaxResendMs, o.ResendMs * 2);
                            o.BackedOff = now;
                        }
                    }
                    else
                        outstanding++;
                    o.SentAt[i] = now;
                    _tokens--;
                    packets.Add((o.Seat, ChunkPacket(o, i)));
                }
            }
            _turn++;
        }
        foreach ((int seat, byte[] packet) in packets)
            Send(seat, packet);
        if (stalled.Count > 0)
            Failed(stalled);
    }

    private void Send(int seat, byte[] packet)
    {
        try { _net.SendSide(seat, packet); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException)
        {
            Console.Error.WriteLine("replay link: " + ex.Message);
        }
    }
}
