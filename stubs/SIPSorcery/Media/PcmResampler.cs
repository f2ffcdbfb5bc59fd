// Part of the plain stand-in for SIPSorcery (SIPSorcery.Media): a sample-rate converter by linear
// interpolation.
using System;

namespace SIPSorcery.Media
{
    /// <summary>Converts 16-bit mono PCM between sample rates.</summary>
    public static class PcmResampler
    {
        /// <summary>
        /// Resamples by linear interpolation between neighbouring input samples; equal rates give a
        /// copy of the input.
        /// </summary>
        public static short[] Resample(short[] pcm, int inRate, int outRate)
        {
            if (inRate == outRate) return (short[])pcm.Clone();
            var result = new short[(int)((long)pcm.Length * outRate / inRate)];
            for (var index = 0; index < result.Length; index++)
            {
                // The output sample lies at index * inRate / outRate input samples: a whole part and
                // a fraction in units of 1 / outRate.
                var position = (long)index * inRate;
                var source = (int)(position / outRate);
                var next = Math.Min(source + 1, pcm.Length - 1);
                result[index] = (short)(pcm[source] + (pcm[next] - pcm[source]) * (position % outRate) / outRate);
            }
            return result;
        }
    }
}
