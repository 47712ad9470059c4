/*
 * Decides which queued guest input the host consumes each frame, and how far the guest should
 * shift its pace. TryTakeInput runs under the session lock. It first gives Pace the current spare
 * backlog, then takes the oldest queued input (or the newest), merging the presses of any inputs
 * it skips. Pace collects starves and the smallest spare count over a 60-call window and turns
 * them into a signed frame step with a serial. PaceByte packs that into every snapshot, and
 * ReadPace unpacks it on the guest.
 */
using MphRead;
using MphRead.Entities;
using MphRecomp.Campaign;

namespace MphRecomp.Multiplayer.Net;

public sealed partial class NetMatchSession
{
    // the host judges each guest's input queue once per pace window: starved windows ask
    // the guest to hurry one frame, inputs to spare ask it to slow; the step rides the
    // snapshot's pace byte
    public const int PaceStepEvery = 4;
    /// <summary>
    /// The number of Pace calls per judgement. The same figure converts milliseconds to frames
    /// elsewhere, so one window is one second of frames.
    /// </summary>
    private const int PaceWindow = 60;
    /// <summary>
    /// The floor of MaxBacklog: an unpaced guest may always keep three inputs queued before the
    /// catch-up jump.
    /// </summary>
    private const int MinBacklog = 3;

    // the host merges the presses of every input it skips, so a press survives a skip.
    // LatestInputOnly takes the newest input instead of the oldest queued one
    public static bool LatestInputOnly = false;

    // pacing stays off under fruity sync
    public static bool PaceInputs = true;

    // a guest whose packets arrive in bursts (three frames of jitter or more) is asked
    // to keep a few inputs queued instead of being slowed
    private const int BurstyJitter = 3;
    /// <summary>
    /// When inputs are skipped, only these bits are ORed into the taken input, so a tap in a
    /// skipped frame still fires; other buttons of skipped inputs are lost.
    /// </summary>
    private const CampaignButtons PressButtons = CampaignButtons.Shoot | CampaignButtons.Jump | CampaignButtons.Morph | CampaignButtons.Boost
        | CampaignButtons.AltAttack | CampaignButtons.Zoom | CampaignButtons.NextWeapon | CampaignButtons.PrevWeapon
        | CampaignButtons.AffinitySlot | CampaignButtons.ZoomIn | CampaignButtons.ZoomOut;
    public static bool BurstBuffer = true;
    private const int BurstWindows = 4;
    /// <summary>
    /// The backlog over which a paced guest is jumped forward anyway, since a pace step corrects
    /// only a few frames at a time.
    /// </summary>
    private const int EmergencyBacklog = 15;

    public bool TryTakeInput(int seat, out NetInput input)
    {
        input = default;
        lock (_lock)
        {
            Joiner? j = _joiners.FirstOrDefault(x => x.Seat == seat && !x.Left);
            if (j == null)
            {
                return false;
            }

            if (j.Applied >= 0 && Paced)
            {
                // Spare counts the inputs queued beyond the next one: with newest 10 and applied 7
                // it is 2. An empty queue reports -1, which Pace counts as a starve.
                Pace(j, j.Queue.Count == 0 ? -1 : j.NewestSeq - j.Applied - 1);
            }

            if (j.Queue.Count == 0)
            {
                if (j.Applied >= 0)
                {
                    // Held counts frames with no new input and rides each snapshot; the next take
                    // sets it back to 0.
                    j.Held++;
                    j.Starved++;
                }

                return false;
            }

            int take = LatestInputs ? j.Queue.Keys.Last() : j.Queue.Keys.First();
            // Unpaced with MaxBacklog 3: applied 5 and newest 9 gives a gap of 4, over the limit,
            // so the take jumps to 8 unless 6 or 7 starts a Shoot press.
            if (!LatestInputs && j.NewestSeq - j.Applied > (Paced ? EmergencyBacklog : j.MaxBacklog) && j.Applied >= 0)
            {
                // too far behind: jump to the newest but one, stopping early at a fresh Shoot press
                take = j.NewestSeq - 1;
                bool wasShooting = (j.LastButtons & CampaignButtons.Shoot) != 0;
                foreach (int seq in j.Queue.Keys)
                {
                    if (seq >= take)
                    {
                        break;
                    }

                    bool shooting = (j.Queue[seq].Buttons & CampaignButtons.Shoot) != 0;
                    if (shooting && !wasShooting)
                    {
                        take = seq;
                        break;
                    }

                    wasShooting = shooting;
                }
            }

            CampaignButtons merged = CampaignButtons.None;
            int skipped = 0;
            foreach (int seq in j.Queue.Keys.ToList())
            {
                if (seq > take)
                {
                    break;
                }

                NetInput queued = j.Queue[seq];
                j.Queue.Remove(seq);
                if (seq < take)
                {
                    merged |= queued.Buttons;
                    skipped++;
                }
                else
                {
                    input = queued;
                }
            }

            // Press bits survive a skip, while everything else comes from the taken input alone.
            input.Buttons |= merged & PressButtons;
            j.LastButtons = input.Buttons;
            j.Merged += skipped;
            j.Applied = take;
            j.Held = 0;
            LivesInputTaken(j);
            return true;
        }
    }

    private static bool LatestInputs => LatestInputOnly || FruitySync.On;

    private static bool Paced => PaceInputs && !FruitySync.On;

    private static void Pace(Joiner j, int spare)
    {
        j.PaceFrame++;
        // After a step the guest is left alone until PaceWaitUntil, so no window judges inputs
        // sent before the guest could apply the step.
        if (j.PaceFrame < j.PaceWaitUntil)
        {
            return;
        }

        if (spare < 0)
        {
            j.PaceStarves++;
        }
        else
        {
            j.PaceSpare = Math.Min(j.PaceSpare, spare);
        }

        if (++j.PaceFrames < PaceWindow)
        {
            return;
        }

        // Fed means no starve and at least one spare in every sample; int.MaxValue means no sample
        // was taken at all.
        bool fed = j.PaceStarves == 0 && j.PaceSpare >= 1 && j.PaceSpare != int.MaxValue;
        j.PaceSpareRun = fed ? j.PaceSpareRun + 1 : 0;
        // Three starves hurry one frame. A lowest spare of 5 slows 4 frames, capped at 7. A spare
        // of 1 slows one frame, but only after two fed windows in a row.
        int step = j.PaceStarves >= 3 ? -1
            : fed && j.PaceSpare >= 2 ? Math.Min(j.PaceSpare - 1, 7)
            : fed && j.PaceSpareRun >= 2 ? 1
            : 0;
        int jitter = Math.Max(j.JitterFrames, j.JitterFramesBefore);
        // A ring of the last four windows' lows, with -1 for a starved window.
        j.PaceLow[j.PaceLowCount++ % BurstWindows] = j.PaceStarves > 0 ? -1 : j.PaceSpare == int.MaxValue ? 0 : j.PaceSpare;
        j.PaceKeep = 0;
        if (BurstBuffer && jitter >= BurstyJitter)
        {
            // Jitter 5 keeps 2 inputs. The guest then slows by one frame only once four windows
            // all kept at least 3 spare.
            j.PaceKeep = Math.Clamp(jitter / 2, 1, 6);
            step = j.PaceStarves >= 3 ? -1
                : j.PaceLowCount < BurstWindows || j.PaceLow.Min() < j.PaceKeep + 1 ? 0
                : 1;
        }

        if (step != 0)
        {
            j.PaceLowCount = 0;
            // The serial cycles 1..15 and never returns to 0, so the guest can tell a new request
            // from the same byte repeated.
            j.PaceSerial = j.PaceSerial % 15 + 1;
            j.PaceFrameCount = step;
            j.PaceSpareRun = 0;
            if (step > 0)
            {
                j.PaceSlowed += step;
            }
            else
            {
                j.PaceHurried -= step;
            }

            int trip = j.RttMs > 0 ? j.RttMs * PaceWindow / 1000 : 30;
            // RTT 100 ms gives 6 frames of trip, so a step of 2 waits 6 + 3 + 8 + 2 = 19 frames
            // before the next judgement.
            j.PaceWaitUntil = j.PaceFrame + trip + BurstyJitter + Math.Abs(step) * PaceStepEvery + 2;
        }

        j.PaceStarves = j.PaceFrames = 0;
        j.PaceSpare = int.MaxValue;
    }

    // four bits of serial above four bits of signed frames; -1 while pacing is off
    private static int PaceByte(Joiner j)
    {
        // The step is kept as four-bit two's complement: serial 3 with step -1 packs to 63.
        return Paced ? j.PaceSerial << 4 | j.PaceFrameCount & 15 : -1;
    }

    // the guest's side of the pace byte: true when it asks for a step
    public static bool ReadPace(int pace, out int serial, out int frames)
    {
        serial = pace < 0 ? 0 : pace >> 4;
        // Bit 3 marks a negative step: 15 reads back as -1, and 4 reads as 4.
        frames = pace < 0 ? 0 : (pace & 8) != 0 ? (pace & 15) - 16 : pace & 15;
        return serial != 0 && frames != 0;
    }

    public int InputsFrom(int seat)
    {
        lock (_lock)
        {
            return _joiners.FirstOrDefault(j => j.Seat == seat)?.Inputs ?? 0;
        }
    }

    public int InputsReceived => _inputsReceived;
}
