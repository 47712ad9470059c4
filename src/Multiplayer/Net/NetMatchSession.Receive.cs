namespace MphRecomp.Multiplayer.Net;

public sealed partial class NetMatchSession
{
    // every datagram of the match: a side message goes to the side listeners under the seat it came from (the host's
    // are seat 0), the rest to the host's or the guest's half; a guest hears only its host. A datagram that can't be
    // read is dropped.
    private void OnReceived(int from, ReadOnlySpan<byte> data)
    {
        if (!_running || data.Length == 0)
        {
            return;
        }

        try
        {
            if (data[0] == MsgSide)
            {
                int seat = 0;
                if (IsHost)
                {
                    lock (_lock)
                    {
                        Joiner? joiner = _joiners.FirstOrDefault(j => j.Slot == from && !j.Left);
                        if (joiner == null)
                        {
                            return;
                        }

                        seat = SideSeatOf(joiner);
                    }
                }
                else if (from != _hostSlot)
                {
                    return;
                }

                SideReceived?.Invoke(seat, data[1..].ToArray());
            }
            else if (IsHost)
            {
                HostReceive(from, data);
            }
            else if (from == _hostSlot)
            {
                ClientReceive(data);
            }
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or IndexOutOfRangeException or ArgumentException)
        {
        }
    }
}
