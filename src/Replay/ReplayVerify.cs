using System;
using System.Diagnostics;
using MphRead;
using MphRecomp.Campaign;

namespace MphRecomp.Replay
{
    /// Plays a replay's inputs back through the game, one game frame
    /// each, and checks the game reaches the same place the
    /// recording did.
    public static class ReplayVerify
    {
        /// What replaying the stream found. Exact says whether the
        /// replay followed the recording to its end; ms/step only says
        /// how fast the run went.
        public readonly record struct Result(bool Exact, int Steps, int Recorded, int FailedAt,
            string Refused, double MsPerStep)
        {
            /// <summary>
            /// A refusal wins over everything. FailedAt below zero means no check failed, and Exact
            /// then says whether the length and the end also matched.
            /// </summary>
            public string Verdict
            {
                get
                {
                    if (Refused != null)
                        return $"REFUSED: {Refused}";
                    if (FailedAt < 0)
                        return Exact
                            ? $"exact, {Steps} steps ({MsPerStep:0.000} ms/step)"
                            : $"NOT EXACT: ended at step {Steps}, the recording has {Recorded}";
                    return $"NOT EXACT from step {FailedAt} of {Recorded} ({MsPerStep:0.000} ms/step)";
                }
            }
        }

        /// <summary>
        /// Replays a recording headless. A refusal before or after the
        /// start ends the run at once. started (when set) runs once the
        /// match has started and passed its checks, before the first step;
        /// afterStep (when set) sees the position of each applied input and
        /// the resulting scene.
        /// </summary>
        public static Result Run(ReplayFile file, Action<int, Scene> afterStep = null, Action started = null)
        {
            string refusal = ReplayPlayer.CheckBeforeStart(file);
            if (refusal != null)
                return new Result(false, 0, file.Steps.Count, -1, refusal, 0);

            ReplayPlayer player = new ReplayPlayer(file);
            CampaignHost host = player.Start(false, 256, 192);
            // The finally disposes the host even when it is refused after the start or a step
            // throws.
            try
            {
                refusal = player.CheckAfterStart();
                if (refusal != null)
                    return new Result(false, 0, file.Steps.Count, -1, refusal, 0);
                started?.Invoke();

                Stopwatch clock = Stopwatch.StartNew();
                // Ended is tested first, so no input is taken once the game has ended. A longer
                // recording then leaves Frame short of Steps.Count.
                while (!host.Ended && player.TryNext(out CampaignInput input))
                {
                    host.Step(in input);
                    // This runs before Check, so the callback also sees the step that fails.
                    afterStep?.Invoke(player.Position, host.Scene);
                    if (!player.Check(host.Scene))
                        break;
                }

                // Max(1, ...) keeps a run with no frames from dividing by zero; 500 ms over 1000
                // frames gives 0.5.
                double msPerStep = clock.Elapsed.TotalMilliseconds / Math.Max(1, host.Frame);
                // Exact needs no failed check, one frame per recorded step, and the ended state to
                // match Complete.
                return new Result(
                    player.FailedAt < 0 && host.Frame == file.Steps.Count && host.Ended == file.Complete,
                    (int)host.Frame, file.Steps.Count, player.FailedAt, null, msPerStep);
            }
            finally
            {
                host.Dispose();
            }
        }
    }
}
