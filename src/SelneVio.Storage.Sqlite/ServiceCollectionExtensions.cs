/*
 * Registers a SQLite-backed ICallHistoryStore as a singleton and checks the options during
 * registration, so bad settings fail before any store is ever resolved.
 */
namespace SelneVio.Storage.Sqlite;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

/// <summary>
/// Extension methods for registering the SQLite call history store.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSqliteCallHistory(
        this IServiceCollection services,
        SqliteCallHistoryOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        // Replace swaps out any earlier ICallHistoryStore registration. GetService yields null
        // when no TimeProvider is registered.
        services.Replace(ServiceDescriptor.Singleton<ICallHistoryStore>(provider =>
            new SqliteCallHistoryStore(
                options,
                provider.GetService<TimeProvider>())));
        return services;
    }
}
