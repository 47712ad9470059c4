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
    }
}
