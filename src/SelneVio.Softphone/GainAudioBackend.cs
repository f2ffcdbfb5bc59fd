using System.Runtime.CompilerServices;

namespace SelneVio.Softphone;

/// <summary>
/// Puts <see cref="AudioLevels"/> between the calls and a device backend: it lists the inner
/// backend's devices, and every session it opens sends captured frames through the microphone gain
/// and played samples through the speaker gain, so the gains act and the meters read the peaks.
/// </summary>
internal sealed class GainAudioBackend(IAudioDeviceBackend inner, AudioLevels levels) : IAudioDeviceBackend
{
    public Task<IReadOnlyList<AudioDeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken = default) =>
        inner.GetDevicesAsync(cancellationToken);

    public async Task<IAudioSession> OpenAsync(AudioSessionOptions options, CancellationToken cancellationToken = default) =>
        new Session(await inner.OpenAsync(options, cancellationToken).ConfigureAwait(false), levels);

    private sealed class Session : IAudioSession
    {
        private readonly IAudioSession _inner;
        private readonly AudioLevels _levels;

        public Session(IAudioSession inner, AudioLevels levels)
        {
            _inner = inner;
            _levels = levels;
            _inner.DeviceLost += (_, e) => DeviceLost?.Invoke(this, e);
        }

        public long DroppedFrames => _inner.DroppedFrames;

        public event EventHandler<AudioDeviceLostEventArgs>? DeviceLost;

        public async IAsyncEnumerable<ReadOnlyMemory<short>> CaptureFramesAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var frame in _inner.CaptureFramesAsync(cancellationToken).ConfigureAwait(false))
            {
                // The gain works on a copy: the device may hand out the same buffer again.
                var samples = frame.ToArray();
                _levels.ApplyMicrophone(samples);
                yield return samples;
            }
        }

        public ValueTask PlayAsync(ReadOnlyMemory<short> samples, CancellationToken cancellationToken = default)
        {
            // The caller's samples are read-only, so the gain works on a copy.
            var copy = samples.ToArray();
            _levels.ApplySpeaker(copy);
            return _inner.PlayAsync(copy, cancellationToken);
        }

        public ValueTask DisposeAsync() => _inner.DisposeAsync();
    }
}
