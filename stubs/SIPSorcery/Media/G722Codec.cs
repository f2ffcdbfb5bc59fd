// Part of the plain stand-in for SIPSorcery (SIPSorcery.Media): ITU-T G.722 at 64 kbit/s, written
// from the Recommendation's block description: the 24-tap transmit and receive QMF, a 6-bit
// ADPCM lower sub-band and a 2-bit ADPCM higher sub-band, each with its logarithmic scale factor
// (LOGSCL/SCALEL, LOGSCH/SCALEH) and its two-pole, six-zero adaptive predictor (UPPOL1, UPPOL2,
// UPZERO, FILTEP, FILTEZ). 16-bit PCM enters the QMF at half scale, so the sub-band signals are
// 15-bit, and leaves it at full scale.
using System;

namespace SIPSorcery.Media
{
    /// <summary>
    /// One direction of G.722 (encoder or decoder): 16 kHz PCM to one octet per two samples, the
    /// higher sub-band code in the two most significant bits. It keeps its QMF and ADPCM state from
    /// call to call, so consecutive frames continue one another.
    /// </summary>
    internal sealed class G722Codec
    {
        /// <summary>QMF coefficients h0..h23, in units of 2^-13.</summary>
        private static readonly int[] Qmf =
            { 3, -11, -11, 53, 12, -156, 32, 362, -210, -805, 951, 3876, 3876, 951, -805, -210, 362, 32, -156, 12, 53, -11, -11, 3 };

        /// <summary>Lower sub-band decision levels: interval m (1..30) starts at Q6[m - 1], in units of DETL / 4096.</summary>
        private static readonly int[] Q6 =
        {
            0, 35, 72, 110, 150, 190, 233, 276, 323, 370, 422, 473, 530, 587, 650, 714, 786, 858, 940, 1023,
            1121, 1219, 1339, 1458, 1612, 1765, 1980, 2195, 2557, 2919
        };

        /// <summary>6-bit output levels of interval m (1..30), in units of DETL / 32768.</summary>
        private static readonly int[] R6 =
        {
            0, 136, 432, 728, 1040, 1360, 1688, 2032, 2400, 2776, 3168, 3576, 4008, 4464, 4944, 5456, 6000, 6576,
            7192, 7856, 8576, 9360, 10232, 11192, 12280, 13512, 14984, 16704, 19008, 21904, 24808
        };

        /// <summary>4-bit inverse quantiser (QQ4), indexed by the code's four most significant bits.</summary>
        private static readonly int[] Qq4 =
            { 0, -20456, -12896, -8968, -6288, -4240, -2584, -1200, 20456, 12896, 8968, 6288, 4240, 2584, 1200, 0 };

        /// <summary>Scale factor multipliers (WL), indexed through the 4-bit code's magnitude (RIL).</summary>
        private static readonly int[] Wl = { -60, -30, 58, 172, 334, 538, 1198, 3042 };
        private static readonly int[] Ril = { 0, 7, 6, 5, 4, 3, 2, 1, 7, 6, 5, 4, 3, 2, 1, 0 };

        /// <summary>2^(i / 32) in units of 2^-11 (ILB), for the log-to-linear scale factor conversion.</summary>
        private static readonly int[] Ilb =
        {
            2048, 2093, 2139, 2186, 2233, 2282, 2332, 2383, 2435, 2489, 2543, 2599, 2656, 2714, 2774, 2834,
            2896, 2960, 3025, 3091, 3158, 3228, 3298, 3371, 3444, 3520, 3597, 3676, 3756, 3838, 3922, 4008
        };

        /// <summary>Higher sub-band inverse quantiser (QQ2) and scale factor multipliers (WH), by code 0..3.</summary>
        private static readonly int[] Qq2 = { -7408, -1616, 7408, 1616 };
        private static readonly int[] Wh = { 798, -214, 798, -214 };

        private readonly Band _low = new(32);
        private readonly Band _high = new(8);
        private readonly int[] _x = new int[24];
        private readonly int[] _xd = new int[12];
        private readonly int[] _xs = new int[12];

        internal byte[] Encode(short[] pcm)
        {
            var payload = new byte[pcm.Length / 2];
            for (var index = 0; index < payload.Length; index++)
            {
                // Transmit QMF: the two newest input samples enter the delay line, then the even
                // and odd taps give the lower and higher sub-band samples.
                Array.Copy(_x, 0, _x, 2, 22);
                _x[1] = pcm[2 * index];
                _x[0] = pcm[2 * index + 1];
                int even = 0, odd = 0;
                for (var tap = 0; tap < 24; tap += 2)
                {
                    even += Qmf[tap] * _x[tap];
                    odd += Qmf[tap + 1] * _x[tap + 1];
                }
                var xl = Limit((even + odd) >> 14);
                var xh = Limit((even - odd) >> 14);

                // Lower sub-band: 6-bit quantiser (QUANTL) on the one's-complement magnitude.
                var el = Limit(xl - _low.S);
                var magnitude = el >= 0 ? el : -(el + 1);
                var interval = 1;
                while (interval < 30 && magnitude >= (Q6[interval] * _low.Det) >> 12) interval++;
                var il = el >= 0 ? 62 - interval : interval <= 2 ? 64 - interval : 34 - interval;
                AdaptLow(il);

                // Higher sub-band: 2-bit quantiser (QUANTH).
                var eh = Limit(xh - _high.S);
                var large = (eh >= 0 ? eh : -(eh + 1)) >= (564 * _high.Det) >> 12;
                var ih = eh >= 0 ? (large ? 2 : 3) : (large ? 0 : 1);
                AdaptHigh(ih);

                payload[index] = (byte)(ih << 6 | il);
            }
            return payload;
        }

        internal short[] Decode(byte[] payload)
        {
            var pcm = new short[payload.Length * 2];
            for (var index = 0; index < payload.Length; index++)
            {
                int il = payload[index] & 63, ih = payload[index] >> 6;
                // The lower sub-band output uses the full 6-bit level; the predictor, as in the
                // encoder, only the 4-bit one.
                var rl = Math.Clamp(_low.S + ((_low.Det * Level6(il)) >> 15), -16384, 16383);
                AdaptLow(il);
                var rh = Math.Clamp(AdaptHigh(ih), -16384, 16383);

                // Receive QMF: difference and sum of the sub-bands through the even and odd taps,
                // doubled, give two output samples.
                Array.Copy(_xd, 0, _xd, 1, 11);
                Array.Copy(_xs, 0, _xs, 1, 11);
                _xd[0] = rl - rh;
                _xs[0] = rl + rh;
                int even = 0, odd = 0;
                for (var tap = 0; tap < 12; tap++)
                {
                    even += Qmf[2 * tap] * _xd[tap];
                    odd += Qmf[2 * tap + 1] * _xs[tap];
                }
                pcm[2 * index] = (short)Limit(even >> 11);
                pcm[2 * index + 1] = (short)Limit(odd >> 11);
            }
            return pcm;
        }

        /// <summary>INVQAL, LOGSCL, SCALEL and the predictor update for a lower sub-band code; returns the reconstructed signal.</summary>
        private int AdaptLow(int il)
        {
            var dl = (_low.Det * Qq4[il >> 2]) >> 15;
            _low.Scale(Wl[Ril[il >> 2]], 18432, 8);
            return _low.Predict(dl);
        }

        /// <summary>INVQAH, LOGSCH, SCALEH and the predictor update for a higher sub-band code; returns the reconstructed signal.</summary>
        private int AdaptHigh(int ih)
        {
            var dh = (_high.Det * Qq2[ih]) >> 15;
            _high.Scale(Wh[ih], 22528, 10);
            return _high.Predict(dh);
        }

        /// <summary>The 6-bit inverse quantiser (QQ6): codes 61..32 are positive intervals 1..30, 63, 62 and 31..4 negative ones.</summary>
        private static int Level6(int il) =>
            il >= 62 ? -R6[64 - il] : il >= 32 ? R6[62 - il] : il >= 4 ? -R6[34 - il] : -R6[1];

        private static int Limit(int value) => Math.Clamp(value, short.MinValue, short.MaxValue);

        /// <summary>The scale factor and adaptive predictor of one sub-band.</summary>
        private sealed class Band
        {
            private readonly int[] _b = new int[7];
            private readonly int[] _d = new int[7];
            private int _nb, _a1, _a2, _p1, _p2, _r1, _r2, _sz;

            internal Band(int det) => Det = det;

            /// <summary>The quantiser scale factor (DETL or DETH).</summary>
            internal int Det { get; private set; }

            /// <summary>The predicted signal (SL or SH).</summary>
            internal int S { get; private set; }

            /// <summary>Leaks and adds to the log scale factor, then converts it to the linear one.</summary>
            internal void Scale(int multiplier, int limit, int shift)
            {
                _nb = Math.Clamp(((_nb * 127) >> 7) + multiplier, 0, limit);
                var wd = Ilb[(_nb >> 6) & 31];
                var right = shift - (_nb >> 11);
                Det = (right >= 0 ? wd >> right : wd << -right) << 2;
            }

            /// <summary>Reconstructs with the quantised difference, adapts the predictor and predicts the next sample.</summary>
            internal int Predict(int d)
            {
                var r = Limit(S + d);
                var p = Limit(d + _sz);
                // UPPOL2 and UPPOL1: the pole coefficients follow the signs of the partial
                // reconstructed signal and its last two values.
                bool same1 = (p < 0) == (_p1 < 0), same2 = (p < 0) == (_p2 < 0);
                var wd = Limit(same1 ? -4 * _a1 : 4 * _a1) >> 7;
                _a2 = Math.Clamp(wd + (same2 ? 128 : -128) + ((_a2 * 127) >> 7), -12288, 12288);
                var bound = 15360 - _a2;
                _a1 = Math.Clamp((same1 ? 192 : -192) + ((_a1 * 255) >> 8), -bound, bound);
                // UPZERO: the zero coefficients follow the signs of the difference and its last six values.
                var step = d == 0 ? 0 : 128;
                for (var i = 1; i <= 6; i++)
                    _b[i] = ((d < 0) == (_d[i] < 0) ? step : -step) + ((_b[i] * 255) >> 8);
                // DELAYA, then FILTEZ and FILTEP for the next prediction.
                Array.Copy(_d, 1, _d, 2, 5);
                _d[1] = d;
                _p2 = _p1;
                _p1 = p;
                _r2 = _r1;
                _r1 = r;
                _sz = 0;
                for (var i = 1; i <= 6; i++) _sz = Limit(_sz + ((_b[i] * Limit(_d[i] * 2)) >> 15));
                var sp = Limit(((_a1 * Limit(_r1 * 2)) >> 15) + ((_a2 * Limit(_r2 * 2)) >> 15));
                S = Limit(sp + _sz);
                return r;
            }
        }
    }
}
