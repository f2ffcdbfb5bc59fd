using Microsoft.Extensions.DependencyInjection;
using SelneVio.Sip.Sipsorcery;
using SelneVio.Storage.Sqlite;

namespace SelneVio.Tests;

/// <summary>An SDK client joined as a caller joins it, with its one account registered.</summary>
internal sealed record Phone(IVoipClient Client, ServiceProvider Provider, string User, int Port) : IAsyncDisposable
{
    /// <summary>The account's address of record, what another phone dials.</summary>
    public string Uri => $"sip:{User}@{SdkHarness.Domain}";
    public ValueTask DisposeAsync() => Provider.DisposeAsync();
}

/// <summary>Builds SDK clients on 127.0.0.1 (each with its own port and user) and waits on their events.</summary>
internal static class SdkHarness
{
    public const string Domain = "localhost";
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private static int _next = 20000;

    /// <summary>
    /// AddSelneVio + AddSipsorcery + AddSilentAudio (+ AddSqliteCallHistory when historyPath is set),
    /// started and waited until Registered. The user name gets a unique suffix; Phone.User holds it.
    /// </summary>
    public static async Task<Phone> StartAsync(string user, MediaOptions? media = null, string? historyPath = null,
        int maxConcurrentCalls = 5, TimeSpan? incomingRingTimeout = null, Action<SipsorceryOptions>? sip = null)
    {
        var port = Interlocked.Increment(ref _next);
        user += port;
        var options = new VoipClientOptions
        {
            Accounts = [new SipAccountOptions { Domain = Domain, Username = user, Password = "secret-" + user }],
            LocalAddress = "127.0.0.1",
            SipPort = port,
            MaxConcurrentCalls = maxConcurrentCalls,
            IncomingRingTimeout = incomingRingTimeout ?? TimeSpan.FromSeconds(60),
            Media = media ?? new MediaOptions(),
        };
        var services = new ServiceCollection().AddSelneVio(options).AddSipsorcery(sip).AddSilentAudio();
        if (historyPath is not null) services.AddSqliteCallHistory(new SqliteCallHistoryOptions { DatabasePath = historyPath });
        var provider = services.BuildServiceProvider();
        var client = provider.GetRequiredService<IVoipClient>();
        var registered = Next<RegistrationStateEventArgs>(h => client.RegistrationStateChanged += h, e => e.State == RegistrationState.Registered);
        await client.StartAsync();
        await registered;
        return new Phone(client, provider, user, port);
    }

    /// <summary>The next event args that match, raised after this call subscribes; fails after the timeout.</summary>
    public static Task<T> Next<T>(Action<EventHandler<T>> subscribe, Func<T, bool>? match = null, TimeSpan? timeout = null)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, e) => { if (match?.Invoke(e) != false) done.TrySetResult(e); });
        return done.Task.WaitAsync(timeout ?? Timeout);
    }

    /// <summary>The phone dials the other and the other answers; both calls Active.</summary>
    public static async Task<(IVoipCall Caller, IVoipCall Callee)> ConnectAsync(this Phone from, Phone to)
    {
        var incoming = to.NextIncomingAsync();
        var call = await from.Client.DialAsync(to.Uri);
        var answer = await incoming;
        await answer.AcceptAsync();
        await call.StateAsync(CallState.Active);
        await answer.StateAsync(CallState.Active);
        return (call, answer);
    }

    /// <summary>The next call that arrives on the phone.</summary>
    public static async Task<IVoipCall> NextIncomingAsync(this Phone phone)
        => (await Next<IncomingCallEventArgs>(h => phone.Client.IncomingCall += h)).Call;

    /// <summary>The next call of the phone that ends (Terminated or Failed), with its reason and status.</summary>
    public static Task<CallStateEventArgs> NextEndAsync(this Phone phone) =>
        Next<CallStateEventArgs>(h => phone.Client.CallStateChanged += h, e => e.State is CallState.Terminated or CallState.Failed);

    /// <summary>Waits until the condition holds; fails after the timeout.</summary>
    public static Task UntilAsync(Func<bool> condition, TimeSpan? timeout = null) => UntilAsync(() => Task.FromResult(condition()), timeout);

    /// <summary>Waits until the asynchronous condition holds; fails after the timeout.</summary>
    public static async Task UntilAsync(Func<Task<bool>> condition, TimeSpan? timeout = null)
    {
        var end = DateTime.UtcNow + (timeout ?? Timeout);
        while (!await condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(10);
        }
    }

    /// <summary>Waits until the call reaches the state.</summary>
    public static Task StateAsync(this IVoipCall call, CallState state) => UntilAsync(() => call.State == state);
}
