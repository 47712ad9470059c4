namespace MphRecomp.Online.Voice;

public sealed partial class VoiceChat
{
    /// <summary>
    /// Take this player's code from the room, keep a speaker on each slot whose hello named someone (a fresh one
    /// when the slot names someone else), and decide from the roster and the settings who is allowed. Answers
    /// whether anyone is.
    /// </summary>
    private bool UpdateSpeakers()
    {
        _myCode = _room.MyCode;
        var roster = _room.Members();
        bool any = false;
        for (int slot = 0; slot < MaxSlots; slot++)
        {
            var code = Volatile.Read(ref _hellos[slot]);
            if (code == null)
            {
                continue;
            }
            var s = _speakers[slot];
            if (s == null || s.Code != code)
            {
                // A new player on the slot starts with an empty buffer and a fresh decoder.
                s = new Speaker(slot) { Code = code };
                _speakers[slot] = s;
            }
            s.Friend = roster.FirstOrDefault(m => m.Code == code)?.Friend ?? false;
            s.Allowed = AllowedFor(code, s.Friend);
            any |= s.Allowed;
        }
        return any;
    }
}
