using Microsoft.Extensions.DependencyInjection;
using SelneVio.Audio.Windows;
using SelneVio.Sip.Sipsorcery;
using SelneVio.Storage.Sqlite;

namespace SelneVio.Softphone;

/// <summary>
/// The production wiring: resolves <see cref="SoftphoneSettings"/> into options, builds the
/// application's dependency graph, and hands back an owned <see cref="IClientHost"/>. Every
/// <see cref="Create"/> call is a fresh graph, so reconnection is a rebuild, not an in-place mutation
/// of a live client.
/// </summary>
public sealed class ClientHostFactory(string historyPath, IAudioDeviceBackend? audio = null) : IClientHostFactory
{
    /// <summary>
    /// When no backend is passed, the Windows one is used; device listing and the metered wrapper
    /// share this instance.
    /// </summary>
    private readonly IAudioDeviceBackend _devices = audio ?? new WindowsAudioBackend();

    public IClientHost Create(SoftphoneSettings settings)
    {
        // The settings split into client options and stack options, each for its own registration
        // below.
        var (client, stack) = settings.ToOptions();

        var services = new ServiceCollection()
            .AddSelneVio(client)
            .AddSipsorcery(stack);
        // Registered after the SDK's device backend, so what the SDK resolves is the metered one.
        // The meter counts what enters the call, i.e. what the capture gain has already done.
        services.AddSingleton(typeof(IAudioDeviceBackend), new GainAudioBackend(_devices, Levels));
        services.AddSqliteCallHistory(new SqliteCallHistoryOptions { DatabasePath = historyPath });

        // The provider owns every singleton built from it, so disposing the host later disposes
        // the whole graph.
        var provider = services.BuildServiceProvider();
        // Resolving the client here surfaces a wiring fault at Create, not on first use.
        return new Host(provider, provider.GetRequiredService<IVoipClient>());
    }

    public Task<IReadOnlyList<AudioDeviceInfo>> GetAudioDevicesAsync(CancellationToken cancellationToken = default) =>
        _devices.GetDevicesAsync(cancellationToken);

    /// <summary>
    /// One meter for the factory's lifetime: every rebuilt graph reports into the same levels
    /// object.
    /// </summary>
    public AudioLevels Levels { get; } = new();

    private sealed class Host(ServiceProvider provider, IVoipClient client) : IClientHost
    {
        public IVoipClient Client { get; } = client;

        public ValueTask DisposeAsync() => provider.DisposeAsync();
    }
}
