/*
 * Scales 16-bit sample buffers in place by a speaker or microphone gain percent, from 0 to 200,
 * and keeps the largest absolute sample seen. Meter readers take that peak and reset it to zero,
 * so each reading covers the samples since the previous one.
 */
namespace SelneVio.Softphone;

/// <summary>Thread-safe real-time gain and meter state.</summary>
public sealed class AudioLevels
{
    private int _speakerPeak;
    private int _microphonePeak;
    private int _speakerGainPercent = 100;
    private int _microphoneGainPercent = 100;

    public int SpeakerGainPercent { get => Volatile.Read(in _speakerGainPercent); set => Volatile.Write(ref _speakerGainPercent, Math.Clamp(value, 0, 200)); }
    public int MicrophoneGainPercent { get => Volatile.Read(in _microphoneGainPercent); set => Volatile.Write(ref _microphoneGainPercent, Math.Clamp(value, 0, 200)); }
    public double TakeSpeakerPeak() => Interlocked.Exchange(ref _speakerPeak, 0) / 32768d;
    public double TakeMicrophonePeak() => Interlocked.Exchange(ref _microphonePeak, 0) / 32768d;

    internal void ApplySpeaker(Span<short> samples) => Apply(samples, SpeakerGainPercent, ref _speakerPeak);
    internal void ApplyMicrophone(Span<short> samples) => Apply(samples, MicrophoneGainPercent, ref _microphonePeak);

    private static void Apply(Span<short> samples, int percent, ref int peak)
    {
        var localPeak = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            // The value is an int, so the product fits: 20000 at 150% gives 30000, and at 200% it
            // gives 40000, which clamps to 32767.
            var value = percent == 100 ? samples[i] : Math.Clamp(samples[i] * percent / 100, short.MinValue, short.MaxValue);
            samples[i] = (short)value;
            // For -32768 this gives 32768, so a full-scale peak reads back as exactly 1.0.
            var positive = Math.Abs(value);
            if (positive > localPeak) localPeak = positive;
        }
        int previous, observed;
        // Only raises the shared peak, retrying when another thread changes it between the read
        // and the swap, and stops once the stored value is at least the local one.
        do { previous = localPeak; observed = Volatile.Read(in peak); }
        while (previous > observed && Interlocked.CompareExchange(ref peak, localPeak, observed) != observed);
    }
}
