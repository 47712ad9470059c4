namespace MphRecomp.Online;

/// <summary>
/// What the chat shows: the last Keep lines, each carrying the sender's preset index.
/// </summary>
public sealed class ChatLog
{
    public const int Keep = 500;
    private readonly object _lock = new();
    private readonly List<Line> _lines = new();
    private long _seq;

    public event Action<Line>? Added;

    /// <summary>The newest sequence number handed out (0 before any chat).</summary>
    public long Latest { get { lock (_lock) { return _seq; } } }

    public Line Add(ChatEvent e)
    {
        Line line;
        lock (_lock)
        {
            // Seq starts at 1, so after = 0 returns everything. Null text is stored as "".
            line = new Line(++_seq, e.GameId, e.Code, e.Name, e.Preset, e.Text ?? "", DateTime.UtcNow);
            _lines.Add(line);
            if (_lines.Count > Keep)
            {
                // At most one line is added per call, so dropping one keeps the count at Keep. The
                // 501st line evicts the oldest.
                _lines.RemoveAt(0);
            }
        }
        // Added is raised outside the lock, so handlers never run while it is held.
        Added?.Invoke(line);
        return line;
    }

    public List<Line> Recent(int max, PlayerMutes? mutes = null, string? me = null, long after = 0, bool others = true)
    {
        // Your own lines always show; other players' only when others is on and they aren't muted.
        bool chatOn = mutes is null || others;
        lock (_lock)
        {
            // With no mutes, every line shows whatever others is. TakeLast applies after
            // filtering, so it keeps the newest max visible lines.
            return _lines.Where(l => l.Seq > after && (mutes is null || l.Code == me || (chatOn && !mutes.Chat(l.Code)))).TakeLast(max).ToList();
        }
    }

    public void Clear() { lock (_lock) _lines.Clear(); }

    public sealed record Line(long Seq, string GameId, string Code, string Name, int Preset, string Text, DateTime At)
    {
        /// <summary>True when the line is a preset phrase rather than free text.</summary>
        public bool IsPreset => Preset >= 0;
        /// <summary>
        /// An out-of-range preset index shows as empty text instead of throwing.
        /// </summary>
        public string Shown => IsPreset ? ChatPresets.Text(Preset) : Text;
    }
}
