using MphRead;

namespace MphRecomp.FirstHunt.Movies
{
    /// <summary>The sound of the cart's movies: 256 samples from each 40-byte record,
    /// decoded with tables read out of the cart's code.</summary>
    public sealed class FvdsAudio
    {
        public const int SamplesPerRecord = 256;
        public const int RecordSize = 40;

        // addresses in the arm9 of the pulse table and of the eight coefficient tables,
        // with how many values are read from each
        private const int PulseTable = 0x206C268;
        private static readonly (int Address, int Count)[] CoefTables =
        {
            (0x206B720, 64), (0x206B720, 64), (0x206B820, 32), (0x206B8A0, 32),
            (0x206B920, 16), (0x206BEBC, 16), (0x206B960, 8), (0x206B980, 8),
        };

        // read out of this build's arm9, once
        private static int[][] _coefTables = null;
        private static int[] _pulseTable = null;

        public static bool Available => LoadTables();

        /// <summary>
        /// Only the pulse table's first word is checked; any other unreadable word reads as 0. The
        /// pulse table is stored last, so once it is non-null the coefficient tables are set too.
        /// </summary>
        private static bool LoadTables()
        {
            if (_pulseTable is not null)
            {
                return true;
            }
            if (FirstHuntRules.ReadArm9Int(PulseTable) is not int)
            {
                return false;
            }
            var coefTables = new int[CoefTables.Length][];
            for (int table = 0; table < CoefTables.Length; table++)
            {
                (int address, int count) = CoefTables[table];
                coefTables[table] = new int[count];
                for (int i = 0; i < count; i++)
                {
                    coefTables[table][i] = FirstHuntRules.ReadArm9Int(address + i * 4) ?? 0;
                }
            }
            // 8 rows of 64 words, 512 in all.
            var pulseTable = new int[8 * 64];
            for (int i = 0; i < pulseTable.Length; i++)
            {
                pulseTable[i] = FirstHuntRules.ReadArm9Int(PulseTable + i * 4) ?? 0;
            }
            _coefTables = coefTables;
            _pulseTable = pulseTable;
            return true;
        }

        /// <summary>
        /// Filter state carries from one record to the next. Reset clears it and the de-emphasis
        /// but leaves the coefficients.
        /// </summary>
        private readonly int[] _state = new int[9];
        private readonly int[] _coefs = new int[8];
        private readonly short[] _excitation = new short[SamplesPerRecord];
        private int _deemphasis;

        public void Reset()
        {
            Array.Clear(_state);
            _deemphasis = 0;
        }

        /// <summary>
        /// One record, its bits read low bit first: an index into each coefficient table (6, 6, 5, 5, 4, 4, 3 and
        /// 3 bits), then eight 32-sample pieces of the excitation, each a 6-bit index into its row of the pulse
        /// table (a word whose set bits are the pulse positions), a 5-bit gain (steps of 1024) and 24 sign bits,
        /// one a pulse in position order (set: negative; pulses past the 24th are positive). The excitation goes
        /// through the lattice filter the coefficients make (Q15 reflection coefficients, state carried from the
        /// record before), then the de-emphasis (7/8 of the last sample added back).
        /// </summary>
        public void Decode(ReadOnlySpan<byte> record, short[] out256)
        {
            int bit = 0;
            int Bits(ReadOnlySpan<byte> r, int count)
            {
                int value = 0;
                for (int i = 0; i < count; i++, bit++)
                    value |= ((r[bit >> 3] >> (bit & 7)) & 1) << i;
                return value;
            }
            for (int k = 0; k < _coefs.Length; k++)
                _coefs[k] = _coefTables[k][Bits(record, System.Numerics.BitOperations.Log2((uint)CoefTables[k].Count))];
            for (int piece = 0; piece < 8; piece++)
            {
                uint positions = (uint)_pulseTable[piece * 64 + Bits(record, 6)];
                int gain = Bits(record, 5) * 1024;
                int signs = Bits(record, 24);
                for (int i = 0, pulse = 0; i < 32; i++)
                {
                    int sample = 0;
                    if ((positions >> i & 1) != 0)
                        sample = pulse < 24 && (signs >> pulse++ & 1) != 0 ? -gain : gain;
                    _excitation[piece * 32 + i] = (short)sample;
                }
            }
            for (int n = 0; n < SamplesPerRecord; n++)
            {
                int f = _excitation[n];
                for (int k = _coefs.Length - 1; k >= 0; k--)
                {
                    f = Math.Clamp(f - (_coefs[k] * _state[k] >> 15), short.MinValue, short.MaxValue);
                    _state[k + 1] = Math.Clamp(_state[k] + (_coefs[k] * f >> 15), short.MinValue, short.MaxValue);
                }
                _state[0] = f;
                _deemphasis = Math.Clamp(f + (_deemphasis * 28672 >> 15), short.MinValue, short.MaxValue);
                out256[n] = (short)_deemphasis;
            }
        }
    }
}
