using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SelneVio.Audio.Windows;

/// <summary>
/// Extensions for registering the Windows audio backend.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Replaces any registered <see cref="IAudioDeviceBackend"/> with the Windows implementation.
    /// </summary>
    /// <param name="services">The service collection to modify.</param>
    /// <param name="options">Optional Windows device options.</param>
    /// <returns>The original service collection.</returns>
    public static IServiceCollection AddWindowsAudio(this IServiceCollection services, WindowsAudioOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Replace removes any earlier backend registration, and the single instance is built and
        // validated now, so bad options fail at registration.
        services.Replace(ServiceDescriptor.Singleton<IAudioDeviceBackend>(new WindowsAudioBackend(options)));
        return services;
    }
}
