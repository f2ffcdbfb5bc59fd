using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SelneVio.Internal;

namespace SelneVio.Sip.Sipsorcery;

/// <summary>
/// Dependency injection helpers for registering Sipsorcery as the SIP transport backend.
/// </summary>
public static class SipsorceryExtensions
{
    /// <summary>
    /// Register the Sipsorcery SIP transport backend with the supplied options.
    /// </summary>
    public static IServiceCollection AddSipsorcery(
        this IServiceCollection services,
        Action<SipsorceryOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A fresh options instance is built on each call, so configuration from a previous call is
        // never merged into it.
        var options = new SipsorceryOptions();
        configure?.Invoke(options);
        // Validation runs before registration, so invalid options throw here.
        options.Validate();

        // TryAdd keeps the first registration, so a second AddSipsorcery call validates its
        // options but they are not registered.
        services.TryAddSingleton(options);
        services.TryAddSingleton<ISipTransportPort, SipsorcerySipPort>();

        return services;
    }
}
