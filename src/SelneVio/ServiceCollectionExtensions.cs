/*
 * Registers the client and its defaults in a dependency-injection container. The options are
 * validated at once, so a bad configuration throws at registration rather than when the client is
 * first resolved. The history store, logger, cache bank and client use TryAdd, so any of them
 * registered earlier wins. ISipTransportPort and IAudioDeviceBackend are not registered here.
 * GetRequiredService throws if either is still missing when IVoipClient is resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SelneVio.Internal;

namespace SelneVio;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSelneVio(this IServiceCollection services, VoipClientOptions options)
    {
        options.Validate();
        services.AddSingleton(options);
        services.TryAddSingleton<ICallHistoryStore, InMemoryCallHistoryStore>();
        services.TryAddSingleton<ILogger<VoipClient>>(NullLogger<VoipClient>.Instance);
        // The bank is built from the same options instance that the client receives.
        services.TryAddSingleton(_ => new AudioCacheBank(options.AudioCache));
        services.TryAddSingleton<IVoipClient>(sp => new VoipClient(
            options,
            sp.GetRequiredService<ISipTransportPort>(),
            sp.GetRequiredService<IAudioDeviceBackend>(),
            sp.GetRequiredService<ICallHistoryStore>(),
            sp.GetRequiredService<ILogger<VoipClient>>(),
            sp.GetRequiredService<AudioCacheBank>()));
        return services;
    }

    public static IServiceCollection AddSilentAudio(this IServiceCollection services)
    {
        // AddSingleton always adds a registration, so calling this after another backend
        // registration gives two. Resolving a single service then returns the last one added.
        services.AddSingleton<IAudioDeviceBackend, SilentAudioBackend>();
        return services;
    }
}
