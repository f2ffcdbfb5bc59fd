/*
 * Declares the interfaces between the softphone and its VoIP backend. A factory turns
 * SoftphoneSettings into an async-disposable host that exposes an IVoipClient, lists audio devices
 * and exposes AudioLevels. ICallPolicy supplies per-call hooks for before-connect, hold and
 * recording.
 */
using SelneVio;
using SelneVio.Sip.Sipsorcery;

namespace SelneVio.Softphone;

internal interface ICallPolicy
{
    Task BeforeConnectAsync(PhoneCall call);
    Task ToggleHoldAsync(PhoneCall call);
    Task ToggleRecordingAsync(PhoneCall call);
}

public interface IClientHostFactory
{
    /// <summary>Creates a client host for the given settings.</summary>
    IClientHost Create(SoftphoneSettings settings);
    Task<IReadOnlyList<AudioDeviceInfo>> GetAudioDevicesAsync(CancellationToken cancellationToken = default);

    AudioLevels Levels { get; }
}

public interface IClientHost : IAsyncDisposable
{
    IVoipClient Client { get; }
}
