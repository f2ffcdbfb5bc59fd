/*
 * Two SDK clients run in one process on loopback, each on its own SIP port, and a call is driven
 * between them end to end. StartAsync builds each client's service provider and returns once that
 * client reports Registered; only Alice's gets a SQLite history database. Bob's events become
 * awaitable results through TaskCompletionSource, while states with no event here are polled by
 * UntilAsync under the same ten-second timeout. Each handler is attached before the step that
 * raises it.
 */
using Microsoft.Extensions.DependencyInjection;
using SelneVio;
using SelneVio.Sip.Sipsorcery;
using SelneVio.Storage.Sqlite;

// Alice and Bob register on this machine, Alice calls Bob, Bob answers, a DTMF digit crosses,
// Alice hangs up and her call history record is printed.
var timeout = TimeSpan.FromSeconds(10);
// The process id keeps two runs at once from sharing a database file.
var historyPath = Path.Combine(Path.GetTempPath(), $"twophones-{Environment.ProcessId}.db");
await using var aliceServices = await StartAsync("alice", 5070, historyPath);
await using var bobServices = await StartAsync("bob", 5080, null);
var (alice, bob) = (aliceServices.GetRequiredService<IVoipClient>(), bobServices.GetRequiredService<IVoipClient>());

var ringing = new TaskCompletionSource<IVoipCall>();
// TrySetResult ignores any later call, where SetResult would throw.
bob.IncomingCall += (_, e) => ringing.TrySetResult(e.Call);
var call = await alice.DialAsync("bob");
var incoming = await ringing.Task.WaitAsync(timeout);
Console.WriteLine($"Bob: incoming call from {incoming.RemoteParty}");

var digit = new TaskCompletionSource<char>();
incoming.DtmfReceived += (_, e) => digit.TrySetResult(e.Digit);
await incoming.AcceptAsync();
await UntilAsync(() => Task.FromResult(call.State == CallState.Active));
Console.WriteLine($"Alice: call {call.State}");
await call.SendDtmfAsync("5");
Console.WriteLine($"Bob: DTMF {await digit.Task.WaitAsync(timeout)}");

await call.HangupAsync();
await UntilAsync(() => Task.FromResult(incoming.State == CallState.Terminated));
IReadOnlyList<CallHistoryRecord> records = [];
// The record may be written after both sides end, so the query is repeated until it returns a row;
// the lambda keeps the last result in records.
await UntilAsync(async () => (records = await alice.History!.QueryAsync()).Count > 0);
var record = records[0];
Console.WriteLine($"History: {record.Direction} {record.LocalParty} -> {record.RemoteParty}, answered {record.AnsweredAt:T}, " +
    $"ended {record.EndedAt:T}, {record.FinalState} ({record.TerminationReason})");
// Her services hold the history database open until they are disposed.
await aliceServices.DisposeAsync();
File.Delete(historyPath);

async Task UntilAsync(Func<Task<bool>> condition)
{
    // Only the 20 ms delays are counted, so the timeout throws on the first failed check after 501
    // delays (10.02 s), plus the time the checks took.
    for (var waited = TimeSpan.Zero; !await condition(); waited += TimeSpan.FromMilliseconds(20))
    {
        if (waited > timeout) throw new TimeoutException("The phones did not get there in time.");
        await Task.Delay(20);
    }
}

// One client with one account on 127.0.0.1, built the way an application joins the SDK.
async Task<ServiceProvider> StartAsync(string user, int port, string? history)
{
    var services = new ServiceCollection()
        .AddSelneVio(new VoipClientOptions
        {
            Accounts = [new SipAccountOptions { Domain = "localhost", Username = user, Password = user + "-secret" }],
            LocalAddress = "127.0.0.1",
            SipPort = port,
        })
        .AddSipsorcery()
        .AddSilentAudio();
    // Bob passes null, so he keeps no history.
    if (history is not null) services.AddSqliteCallHistory(new SqliteCallHistoryOptions { DatabasePath = history });
    var provider = services.BuildServiceProvider();
    var client = provider.GetRequiredService<IVoipClient>();
    var registered = new TaskCompletionSource();
    // Attached before StartAsync so a registration that completes at once is not missed.
    client.RegistrationStateChanged += (_, e) => { if (e.State == RegistrationState.Registered) registered.TrySetResult(); };
    await client.StartAsync();
    // Throws TimeoutException if registration takes longer than ten seconds.
    await registered.Task.WaitAsync(timeout);
    Console.WriteLine($"{user}: registered as sip:{user}@localhost on 127.0.0.1:{port}");
    return provider;
}

