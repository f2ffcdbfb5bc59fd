/*
 * Stands in for an audio backend with no real devices: listing devices returns an empty list, and
 * opening a session accepts only 48 kHz, 20 ms options. The session it returns yields a silent
 * frame every 20 ms until it is disposed or cancelled. It discards played samples and reports zero
 * dropped frames.
 */
namespace SelneVio;

public sealed class SilentAudioBackend : IAudioDeviceBackend
{
    public Task<IReadOnlyList<AudioDeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<AudioDeviceInfo>>(Array.Empty<AudioDeviceInfo>());
    }

    public Task<IAudioSession> OpenAsync(AudioSessionOptions options, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any other sample rate or frame length throws, for example 44100 Hz or 10 ms.
        if (options.SampleRate != 48000 || options.FrameDurationMs != 20)
        {
            throw new VoipDeviceException("Audio format must be 48 kHz mono, 20 ms.");
        }

        return Task.FromResult<IAudioSession>(new SilentSession());
    }

    private sealed class SilentSession : IAudioSession
    {
        private readonly CancellationTokenSource _stop = new();

        public long DroppedFrames => 0;

        public event EventHandler<AudioDeviceLostEventArgs>? DeviceLost
        {
            add { }
            remove { }
        }

        public async IAsyncEnumerable<ReadOnlyMemory<short>> CaptureFramesAsync(
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Either DisposeAsync or the caller's token stops the loop, and WaitForNextTickAsync
            // then throws OperationCanceledException.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, cancellationToken);
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
            // 48000 samples/s × 0.020 s = 960 samples, and the same zeroed array is yielded on
            // every tick.
            var frame = new short[960];
            while (await timer.WaitForNextTickAsync(linked.Token).ConfigureAwait(false))
            {
                yield return frame;
            }
        }

        public ValueTask PlayAsync(ReadOnlyMemory<short> samples, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            _stop.Cancel();
            return ValueTask.CompletedTask;
        }
    }
}
