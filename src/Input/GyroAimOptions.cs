/*
 * Stores gyro aim settings as mutable properties with preset defaults. The class does no checking
 * or scaling itself, so any reader decides how each value is applied.
 */
namespace MphRecomp.Input {
    public sealed class GyroAimOptions {
        public float Sensitivity { get; set; } = 1.5f;

        /// <summary>
        /// Nullable, so an unset value stays distinct from an explicit zero.
        /// </summary>
        public float? PitchSensitivity { get; set; }

        public bool InvertPitch { get; set; }

        public bool InvertYaw { get; set; }

        public GyroTurnAxis TurnAxis { get; set; }

        public float SmoothSeconds { get; set; } = 0.125f;

        public float TightenDps { get; set; } = 2.0f;

        /// <summary>
        /// AccelSlowDps and SmoothDps start at zero, unlike the other thresholds with non-zero
        /// defaults.
        /// </summary>
        public float AccelSlowDps { get; set; }

        public float AccelSlowScale { get; set; } = 1.0f;

        public float AccelFastDps { get; set; } = 75.0f;

        public float SmoothDps { get; set; }
    }
}
