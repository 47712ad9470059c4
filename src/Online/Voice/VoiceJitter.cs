namespace MphRecomp.Online.Voice;

/// <summary>
/// Reorders and paces one sender's voice frames. The receive loop Puts, the audio thread Takes;
/// the frames are copied into the ring, so the caller's receive buffer can be reused. Playback
/// starts once <see cref="Target"/> frames are held (or the stream's end is known), and the target
/// follows the measured interarrival jitter. A missing frame is recovered from the next frame's FEC
/// when that one is held, and concealed otherwise.
/// </summary>
public sealed class VoiceJitter
{
	public enum Kind
	{
		/// <summary>Nothing to say now: wait for a datagram.</summary>
		Silent,
		/// <summary>data is one Opus frame to decode normally.</summary>
		Frame,
		/// <summary>data is the NEXT frame: decode it with FEC set to recover the missing one. It
		/// stays buffered and is returned again, to decode normally, by the next Take.</summary>
		Fec,
		/// <summary>This frame was not received: conceal it. data is null.</summary>
		Conceal,
	}

	/// <summary>
	/// Each frame goes in slot seq % Ring. 65536 is a multiple of 64, so slots stay in step across
	/// the 16-bit sequence wrap.
	/// </summary>
	private const int Ring = 64;
	public const int MinTarget = 3;
	/// <summary>The jitter-scaled target never climbs past this many frames.</summary>
	public const int MaxTarget = 12;
	/// <summary>Holes the pump walks before declaring the stream stopped and dropping its buffer.</summary>
	private const int MaxMissRun = 10;
	/// <summary>A frame this long after the last one, and not ahead of playback, restarts the stream.</summary>
	private const int RestartGapMs = 1000;

	private readonly object _lock = new();
	private readonly byte[][] _frames = new byte[Ring][];
	private readonly ushort[] _seqs = new ushort[Ring];

	private bool _playing;
	private bool _any;      // a frame is buffered
	private bool _played;   // a frame has played since the last restart
	private bool _endKnown;
	private ushort _next;        // playing: the playback sequence
	private ushort _oldest;      // buffering: the earliest held frame
	private ushort _newest;
	private ushort _endSeq;
	private ushort _lastPlayed;
	private int _missRun;

	// Timing: the RTP interarrival jitter estimator, once per packet.
	private double _jitter;
	private long _lastArrival;
	private ushort _lastArrivalSeq;
	private bool _haveArrival;
	// For restart detection.
	private long _lastPutMs;
	private bool _havePut;

	/// <summary>Readable from anywhere; written under the lock.</summary>
	public int Target { get; private set; } = MinTarget;

	public double JitterMs { get { return _jitter; } }

	// Diagnostics, for the log.
	public int Received;
	public int Late;
	public int Played;
	public int Fecs;
	public int Concealed;
	public int Dropped;
	public int Spurts;
	public int Restarts;

	/// <summary>Dropped when it is older than playback; a frame a whole ring or more ahead of
	/// playback restarts it.</summary>
	public void Put(ushort seq, ReadOnlySpan<byte> frame, bool firstOfPacket, bool end, long nowMs)
	{
		lock (_lock)
		{
			Received++;
			// A frame far behind playback, or one after a long enough silence, restarts the stream.
			if (StartedOver(seq, nowMs))
			{
				ClearLocked();
				// Clearing _played keeps the Late test below from dropping the new stream as older
				// than the last frame played.
				_playing = _played = false;
				_haveArrival = false;
				Restarts++;
			}
			_lastPutMs = nowMs;
			_havePut = true;

			if (firstOfPacket)
			{
				// Interarrival jitter per packet, on the first frame only.
				if (_haveArrival)
				{
					// This assumes 20 ms frames. Packets whose first frames are 2 apart are
					// expected 40 ms apart.
					double spacing = VoiceWire.Diff(seq, _lastArrivalSeq) * 20.0;
					double delta = nowMs - _lastArrival - spacing;
					// A gap of 500 ms or more is a pause, not jitter, so it is left out of the
					// estimate.
					if (double.Abs(delta) < 500)
					{
						_jitter += (double.Abs(delta) - _jitter) / 16;
						// Jitter 0 gives 3 frames, and 20 ms gives 3 + ceil(1.5) = 5. The 12-frame
						// cap is reached above about 107 ms.
						Target = int.Clamp(MinTarget + (int)double.Ceiling(1.5 * _jitter / 20.0), MinTarget, MaxTarget);
					}
				}
				_lastArrival = nowMs;
				_lastArrivalSeq = seq;
				_haveArrival = true;
			}
			// The next arrival starts a fresh measurement, so the silence between bursts never
			// counts as jitter.
			if (end)
				_haveArrival = false;

			if (_playing ? VoiceWire.Diff(seq, _next) < 0 : _played && VoiceWire.Diff(seq, _lastPlayed) <= 0)
			{
				Late++;
				return;
			}

			// Far ahead of playback: same restart as StartedOver, without the silence.
			if (_playing && VoiceWire.Diff(seq, _next) >= Ring)
			{ ClearLocked(); _playing = false; }
			// A slot may still hold a frame from another lap. _seqs records which sequence it
			// holds, and every read checks it.
			int slot = seq % Ring;
			_frames[slot] = frame.ToArray();
			_seqs[slot] = seq;
			if (!_any) { _oldest = _newest = seq; _any = true; }
			else
			{
				if (VoiceWire.Diff(seq, _newest) > 0) _newest = seq;
				if (!_playing && VoiceWire.Diff(seq, _oldest) < 0) _oldest = seq;
			}
			if (end)
			{
				_endKnown = true;
				_endSeq = seq;
			}
			else if (_endKnown && VoiceWire.Diff(seq, _endSeq) > 0)
			{
				// A frame past the terminal: the stream went on.
				_endKnown = false;
			}
		}
	}

	/// <summary>Whether <paramref name="seq"/> starts a new stream: more than a ring behind
	/// playback, or not ahead of the last played frame after a long enough silence.</summary>
	private bool StartedOver(ushort seq, long nowMs)
	{
		if (_playing)
			return VoiceWire.Diff(seq, _next) < -Ring;
		if (!_played)
			return false;
		int toLast = VoiceWire.Diff(seq, _lastPlayed);
		return toLast < -Ring || (toLast <= 0 && _havePut && nowMs - _lastPutMs > RestartGapMs);
	}

	/// <summary>Records the stream's last sequence, as an empty terminal packet reports it.</summary>
	public void MarkEnd(ushort lastSeq)
	{
		lock (_lock)
		{
			_haveArrival = false;
			// The end only moves forward, so an older report is ignored.
			if (!_endKnown || VoiceWire.Diff(lastSeq, _endSeq) > 0)
			{
				_endKnown = true;
				_endSeq = lastSeq;
			}
		}
	}

	/// <summary>The next frame to play; <c>data</c> is its Opus packet for <see cref="Kind.Frame"/>
	/// and <see cref="Kind.Fec"/>, null otherwise.</summary>
	public Kind Take(out byte[]? data)
	{
		data = null;
		lock (_lock)
		{
			if (!_playing)
			{
				if (!_any)
					return Kind.Silent;
				// Hold until Target frames are buffered, unless the stream's end already arrived.
				if (VoiceWire.Diff(_newest, _oldest) + 1 < Target && !_endKnown)
					return Kind.Silent;
				_playing = true;
				_next = _oldest;
				_missRun = 0;
				Spurts++;
			}
			// Too far behind the newest frame: skip ahead to Target frames of latency, dropping
			// whatever the walk jumps over.
			if (VoiceWire.Diff(_newest, _next) + 1 > Target + 6)
			{
				// This keeps exactly Target frames: newest 100 and Target 5 leave 96..100. The
				// skip starts once more than Target + 6 frames are pending.
				ushort floor = (ushort)(_newest - Target + 1);
				while (_next != floor)
				{
					int dropSlot = _next % Ring;
					if (_frames[dropSlot] != null && _seqs[dropSlot] == _next)
					{ _frames[dropSlot] = null; Dropped++; }
					_next++;
				}
			}

			int seqSlot = _next % Ring;
			if (_frames[seqSlot] != null && _seqs[seqSlot] == _next)
			{
				data = _frames[seqSlot];
				_frames[seqSlot] = null;
				Advance();
				_missRun = 0;
				Played++;
				return Kind.Frame;
			}
			// Past the known last frame there is nothing left to wait for.
			if (_endKnown && VoiceWire.Diff(_next, _endSeq) > 0)
			{
				Stop();
				return Kind.Silent;
			}
			// Missing: prefer the next frame's FEC if it's here.
			if (++_missRun > MaxMissRun)
			{
				// The stream ended without its terminal: stop rather than conceal it forever.
				Stop();
				return Kind.Silent;
			}
			ushort recoverNext = (ushort)(_next + 1);
			int recover = recoverNext % Ring;
			// Advance comes first, so in the Fec case _next names the recovering frame. That frame
			// stays in its slot and plays as Frame on the next Take.
			Advance(); // this frame is gone, walk on regardless of what comes
			if (_frames[recover] != null && _seqs[recover] == recoverNext)
			{
				data = _frames[recover];
				Fecs++;
				return Kind.Fec;
			}
			Concealed++;
			return Kind.Conceal;
		}
	}

	public bool Playing { get { lock (_lock) return _playing; } }

	public void Reset()
	{
		lock (_lock)
		{
			// Unlike a restart, this also forgets the last Put time. The jitter estimate and
			// Target are kept.
			ClearLocked();
			_playing = _played = false;
			_haveArrival = false;
			_havePut = false;
		}
	}

	/// <summary>
	/// _lastPlayed outlives playback: the Late test and StartedOver still read it after Stop.
	/// </summary>
	private void Advance()
	{
		_lastPlayed = _next;
		_played = true;
		_next++;
	}

	private void Stop()
	{
		_playing = false;
		ClearLocked();
	}

	/// <summary>
	/// _seqs is left as is. With the frames nulled, no stale sequence can match.
	/// </summary>
	private void ClearLocked()
	{
		Array.Clear(_frames);
		_any = false;
		_endKnown = false;
	}
}
