/*
 * Exposes WASAPI endpoints to the rest of the program through IAudioDeviceBackend, using NAudio's
 * device enumerator and WindowsAudioSession. GetDevicesAsync runs enumeration on the thread pool
 * and lists active capture endpoints, then active render endpoints. It marks each endpoint that is
 * the communications default for its direction. OpenAsync checks the format and then builds a
 * session and starts it. If any step fails, it disposes the session. Cancellation propagates
 * unchanged, and other failures surface as VoipDeviceException.
 */
using NAudio.CoreAudioApi;

namespace SelneVio.Audio.Windows;

/// <summary>
/// Enumerates and opens Windows Audio Session API capture/playback endpoints.
/// </summary>
public sealed class WindowsAudioBackend : IAudioDeviceBackend
{
    private readonly WindowsAudioOptions _options;

    /// <summary>
    /// Creates a Windows audio backend.
    /// </summary>
    public WindowsAudioBackend(WindowsAudioOptions? options = null)
    {
        _options = options ?? new();
        // Validation runs once here, so bad option values throw at construction rather than when a
        // device is opened.
        _options.Validate();
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<AudioDeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<AudioDeviceInfo>>(() =>
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var devices = new List<AudioDeviceInfo>();
                AddDevices(DataFlow.Capture, AudioDeviceKind.Capture);
                AddDevices(DataFlow.Render, AudioDeviceKind.Playback);
                return devices.AsReadOnly();

                void AddDevices(DataFlow flow, AudioDeviceKind kind)
                {
                    string? preferred = null;
                    // The existence check means a direction with no default endpoint leaves
                    // preferred null, and then no device in that direction is flagged.
                    if (enumerator.HasDefaultAudioEndpoint(flow, Role.Communications))
                    {
                        using MMDevice defaultDevice = enumerator.GetDefaultAudioEndpoint(flow, Role.Communications);
                        preferred = defaultDevice.ID;
                    }

                    foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Each enumerated MMDevice is disposed as soon as its ID and name have
                        // been copied.
                        using (device)
                        {
                            devices.Add(new AudioDeviceInfo(device.ID, device.FriendlyName, kind, device.ID == preferred));
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unwrapped so callers can tell it apart from device
                // failures.
                throw;
            }
            catch (Exception exception)
            {
                throw new VoipDeviceException("Unable to enumerate Windows audio endpoints. Check that the Windows Audio service is running.", exception);
            }
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IAudioSession> OpenAsync(AudioSessionOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Only a 48000 Hz rate with 20 ms frames is accepted, which matches the 960-sample frames
        // used for buffering.
        if (options.SampleRate != 48000 || options.FrameDurationMs != 20)
        {
            throw new VoipConfigurationException("Windows audio requires 48 kHz mono PCM in 20 ms frames.");
        }

        WindowsAudioSession? session = null;
        try
        {
            // The session is assigned before StartAsync, so a failure while starting can still
            // dispose it in the handlers below.
            session = await Task.Run(() => new WindowsAudioSession(options, _options), cancellationToken).ConfigureAwait(false);
            await session.StartAsync(cancellationToken).ConfigureAwait(false);
            return session;
        }
        catch (OperationCanceledException)
        {
            if (session is not null) await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        catch (Exception exception)
        {
            if (session is not null) await session.DisposeAsync().ConfigureAwait(false);
            // Device errors already raised by the session keep their own message. Other exceptions
            // are wrapped with guidance about availability and privacy permissions.
            if (exception is VoipDeviceException) throw;
            throw new VoipDeviceException("Unable to open the selected Windows capture and playback endpoints. Check device availability and microphone privacy permissions.", exception);
        }
    }
}
