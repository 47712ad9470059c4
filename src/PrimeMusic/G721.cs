/*
 * Decodes one channel of 4-bit ADPCM codes by the G.721 scheme: Decode forms a prediction from the
 * past reconstructed signal and differences, rescales the code's table value by the adaptive step
 * size, adds the two, and then calls Update. Update adapts the step sizes, the predictor
 * coefficients and the speed control, and shifts the history. Each call depends on all earlier
 * calls, so a channel needs its own instance, fed its codes in order from the start.
 */
namespace MphRecomp.PrimeMusic;

/// <summary>
/// Decoder for 4-bit G.721 ADPCM codes, after Sun's CCITT G.721 reference: the adaptive predictor, the
/// quantizer scale and the speed control, one instance a channel.
/// </summary>
public sealed class G721
{
    /// <summary>
    /// Powers of two from 1 to 0x4000, which Quan uses to find a value's bit length.
    /// </summary>
    private static readonly short[] Power2 = { 1, 2, 4, 8, 0x0010, 0x0020, 0x0040, 0x0080, 0x0100,
                                               0x0200, 0x0400, 0x0800, 0x1000, 0x2000, 0x4000 };
    /// <summary>
    /// The next three tables are indexed by the whole 4-bit code, so their two halves mirror each
    /// other for the two signs.
    /// </summary>
    private static readonly short[] DqlnTab = { -2048, 4, 135, 213, 273, 323, 373, 425,
                                                425, 373, 323, 273, 213, 135, 4, -2048 };
    private static readonly short[] WiTab = { -12, 18, 41, 64, 112, 198, 355, 1122,
                                              1122, 355, 198, 112, 64, 41, 18, -12 };
    private static readonly short[] FiTab = { 0, 0, 0, 512, 512, 512, 1536, 3584,
                                              3584, 1536, 512, 512, 512, 0, 0, 0 };

    /// <summary>
    /// _yl and _yu are the slow and fast step-size scales; Update keeps _yu within 544..5120.
    /// </summary>
    private int _yl = 34816;
    private short _yu = 544;
    private short _dms, _dml, _ap;
    private bool _td;
    private readonly short[] _a = new short[2], _b = new short[6], _pk = new short[2];
    private readonly short[] _dq = { 32, 32, 32, 32, 32, 32 }, _sr = { 32, 32 };

    /// <summary>
    /// Counts the table entries that val reaches, giving the bit length: 100 gives 7 and 0 gives 0,
    /// and anything from 0x4000 up gives 15.
    /// </summary>
    private static int Quan(int val)
    {
        int i = 0;
        while (i < Power2.Length && val >= Power2[i]) ++i;
        return i;
    }

    /// <summary>
    /// Multiplies a coefficient by a value in the packed float form that Float makes, with the
    /// exponent in bits 6..9 and a 6-bit mantissa. The sign of the result comes from the sign of
    /// the XOR of the two inputs.
    /// </summary>
    private static int FMult(int an, int srn)
    {
        int anMag = an > 0 ? an : ((-an) & 0x1FFF);
        int anExp = Quan(anMag) - 6;
        int anMant = anMag == 0 ? 32 : (anExp >= 0 ? anMag >> anExp : anMag << -anExp);
        int wanExp = anExp + ((srn >> 6) & 0xF) - 13;
        int wanMant = (anMant * (srn & 0x3F) + 0x30) >> 4;
        int retVal = wanExp >= 0 ? (wanMant << wanExp) & 0x7FFF : wanMant >> -wanExp;
        return ((an ^ srn) < 0) ? -retVal : retVal;
    }

    /// <summary>
    /// While _ap is below 256, the step size blends _yl&gt;&gt;6 toward _yu by _ap&gt;&gt;2 parts
    /// in 64. With the starting values, both scales give 544, so the result is 544.
    /// </summary>
    private int StepSize()
    {
        if (_ap >= 256) return _yu;
        int y = _yl >> 6, dif = _yu - y, al = _ap >> 2;
        if (dif > 0) y += (dif * al) >> 6;
        else if (dif < 0) y += (dif * al + 0x3F) >> 6;
        return y;
    }

    /// <summary>
    /// Works in the log domain and returns the magnitude, or magnitude minus 0x8000 when the sign
    /// is set. Decode reads the magnitude back with &amp; 0x3FFF. A negative log value gives a zero
    /// magnitude.
    /// </summary>
    private static int Reconstruct(bool sign, int dqln, int y)
    {
        short dql = (short)(dqln + (y >> 2));
        if (dql < 0) return sign ? -0x8000 : 0;
        int dex = (dql >> 7) & 15;
        int dqt = 128 + (dql & 127);
        int dq = (dqt << 7) >> (14 - dex);
        return sign ? (dq - 0x8000) : dq;
    }

    /// <summary>One 4-bit code to a signed 16-bit sample (the 14-bit reconstruction shifted up).</summary>
    public short Decode(int code)
    {
        code &= 15;

        // The sixth-order zero predictor over past differences. The two-pole part over past signal
        // values is added to it on the next line to make the estimate se.
        int sezi = FMult(_b[0] >> 2, _dq[0]);
        for (int i = 1; i < 6; ++i) sezi += FMult(_b[i] >> 2, _dq[i]);
        sezi = (short)sezi;
        int sei = sezi >> 1;
        int se = (short)(sezi + FMult(_a[1] >> 2, _sr[1]) + FMult(_a[0] >> 2, _sr[0])) >> 1;
        int y = StepSize();
        short dq = (short)Reconstruct((code & 8) != 0, DqlnTab[code], y);
        short sr = dq < 0 ? (short)(se - (dq & 0x3FFF)) : (short)(se + dq);
        short dqsez = (short)(sr - se + sei);
        // Update shifts the histories, so it must run after the prediction that used them.
        Update(y, WiTab[code] << 5, FiTab[code], dq, sr, dqsez);
        // The reconstruction is 14-bit, so shifting by two scales it to 16 bits.
        return (short)Math.Clamp(sr << 2, short.MinValue, short.MaxValue);
    }

    /// <summary>
    /// Packs a magnitude as exponent&lt;&lt;6 plus a 6-bit mantissa. For example, 100 gives
    /// 7&lt;&lt;6 + 50 = 498. A negative value subtracts 0x400.
    /// </summary>
    private static short Float(int mag, bool negative)
    {
        int exp = Quan(mag);
        int m = (exp << 6) + ((mag << 6) >> exp);
        return (short)(negative ? m - 0x400 : m);
    }

    private void Update(int y, int wi, int fi, int dq, int sr, int dqsez)
    {
        short pk0 = (short)(dqsez < 0 ? 1 : 0);
        int mag = dq & 0x7FFF;
        int ylint = _yl >> 15;
        int ylfrac = (_yl >> 10) & 0x1F;
        int thr1 = (32 + ylfrac) << ylint;
        int thr2 = ylint > 9 ? 0x7C00 : thr1;
        int dqthr = (thr2 + (thr2 >> 1)) >> 1;
        // tr marks a transition seen while the tone flag is set. It resets the predictor and
        // forces fast adaptation.
        bool tr = _td && mag > dqthr;
        // _yu moves 1/32 of the way toward the code's scaled weight, and _yl follows _yu at 1/64.
        int y1 = y + ((wi - y) >> 5);
        _yu = (short)Math.Clamp(y1, 544, 5120);
        _yl += _yu + ((-_yl) >> 6);
        int a2p = 0;
        if (tr)
        {
            Array.Clear(_a); Array.Clear(_b);
        }
        else
        {
            int pks1 = pk0 ^ _pk[0];
            // a2 leaks by 1/128 and is nudged by how the signs of dqsez correlate with the two
            // previous ones. It is limited to ±12288.
            a2p = _a[1] - (_a[1] >> 7);
            if (dqsez != 0)
            {
                int fa1 = pks1 != 0 ? _a[0] : -_a[0];
                if (fa1 < -8191) a2p -= 0x100;
                else if (fa1 > 8191) a2p += 0xFF;
                else a2p += fa1 >> 5;
                if ((pk0 ^ _pk[1]) != 0)
                {
                    if (a2p <= -12160) a2p = -12288;
                    else if (a2p >= 12416) a2p = 12288;
                    else a2p -= 0x80;
                }
                else if (a2p <= -12416) a2p = -12288;
                else if (a2p >= 12160) a2p = 12288;
                else a2p += 0x80;
            }
            a2p = (short)a2p;
            _a[1] = (short)a2p;
            int a1 = _a[0] - (_a[0] >> 8);
            if (dqsez != 0) a1 += pks1 == 0 ? 192 : -192;
            // a1 is bounded by 15360 minus a2, which keeps the two poles within the limit the code
            // enforces.
            int a1ul = 15360 - a2p;
            _a[0] = (short)Math.Clamp(a1, -a1ul, a1ul);
            for (int i = 0; i < 6; ++i)
            {
                int b = _b[i] - (_b[i] >> 8);
                // Each zero coefficient leaks by 1/256 and gains or loses 128 as the signs of the
                // new difference and its history slot agree or differ.
                if ((dq & 0x7FFF) != 0) b += (dq ^ _dq[i]) >= 0 ? 128 : -128;
                _b[i] = (short)b;
            }
        }
        for (int i = 5; i > 0; --i) _dq[i] = _dq[i - 1];
        _dq[0] = mag == 0 ? (short)(dq >= 0 ? 0x20 : 0xFC20) : Float(mag, dq < 0);
        _sr[1] = _sr[0];
        _sr[0] = sr == 0 ? (short)0x20 : sr > 0 ? Float(sr, false)
                : sr > -0x8000 ? Float(-sr, true) : unchecked((short)0xFC20);
        _pk[1] = _pk[0];
        _pk[0] = pk0;
        _td = !tr && a2p < -11776;
        // Short-term and long-term averages of the code's fi. The shift binds after the
        // subtraction.
        _dms += (short)(fi - _dms >> 5);
        _dml += (short)((fi << 2) - _dml >> 7);

        if (tr) { _ap = 256; return; }
        int ddm = Math.Abs((_dms << 2) - _dml);
        // _ap moves 1/16 toward 512, which means fast adaptation, when the step is small, a tone
        // is flagged or the averages diverge; otherwise it decays toward 0.
        if (y < 1536 || _td || ddm >= (_dml >> 3)) _ap += (short)(512 - _ap >> 4);
        else _ap += (short)(-_ap >> 4);
    }
}
