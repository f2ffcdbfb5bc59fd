using System.Buffers.Binary;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SelneVio.Audio;
using SelneVio.Internal;
using SelneVio.Storage.Sqlite;

namespace SelneVio.Tests;

/// <summary>The SDK core without SIP: call history, prompts, recordings, options and call states.</summary>
public sealed class CoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("selnevio-core").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static ServiceProvider Sdk(Action<IServiceCollection>? more = null)
    {
        // The callback runs after the defaults are added, so a store it registers, such as the
        // SQLite one, replaces the in-memory default.
        var services = new ServiceCollection().AddSelneVio(new VoipClientOptions()).AddSilentAudio();
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    private static CallHistoryRecord Record(string id, DateTimeOffset started, bool answered = true) => new(
        id, CallDirection.Outgoing, "sip:alice@example.test", "sip:bob@example.test", started,
        answered ? started.AddSeconds(2) : null, started.AddSeconds(30), CallState.Terminated, TerminationReason.Local,
        [new CallStateTransition(CallState.OutgoingTrying, started, "dial")],
        new MediaStats
        {
            PacketsSent = 1500, PacketsReceived = 1490, PacketsLost = 10, BytesSent = 240_000, BytesReceived = 238_400, DroppedFrames = 0,
            JitterMilliseconds = 4.5, RoundTripMilliseconds = null, BitrateInKbps = 64, BitrateOutKbps = 64, Codec = Codec.Pcmu,
            IsEncrypted = false, NoInboundMedia = false, Timestamp = started.AddSeconds(30)
        });

    private static async Task QueryFindsRecordsAsync(ICallHistoryStore store)
    {
        var now = DateTimeOffset.UtcNow;
        await store.SaveAsync(Record("old", now.AddHours(-3)));
        await store.SaveAsync(Record("mid", now.AddHours(-2), answered: false));
        await store.SaveAsync(Record("new", now.AddHours(-1)));

        var all = await store.QueryAsync();
        // Records come back newest first.
        Assert.Equal(["new", "mid", "old"], all.Select(r => r.CallId));
        var mid = all[1];
        Assert.Null(mid.AnsweredAt);
        Assert.Equal(Codec.Pcmu, mid.Stats.Codec);
        Assert.Equal(CallState.OutgoingTrying, Assert.Single(mid.Timeline).State);

        // The window from -2.5 h to -0.5 h holds "mid" and "new"; with Limit 1 only the newer one,
        // "new", is returned.
        var window = await store.QueryAsync(new CallHistoryQuery(now.AddHours(-2.5), now.AddHours(-0.5), Limit: 1));
        Assert.Equal("new", Assert.Single(window).CallId);
        // Offset 1 skips "new", the newest record.
        var paged = await store.QueryAsync(new CallHistoryQuery(Limit: 1, Offset: 1));
        Assert.Equal("mid", Assert.Single(paged).CallId);
    }

    [Fact]
    public async Task SqliteHistoryQueriesSavedRecordsWithFiltersAndLimit()
    {
        await using var sdk = Sdk(s => s.AddSqliteCallHistory(new SqliteCallHistoryOptions { DatabasePath = Path.Combine(_folder, "h.db") }));
        var store = sdk.GetRequiredService<ICallHistoryStore>();
        Assert.IsType<SqliteCallHistoryStore>(store);
        await QueryFindsRecordsAsync(store);
    }

    [Fact]
    public async Task InMemoryHistoryAnswersTheSameQuery()
    {
        await using var sdk = Sdk();
        await QueryFindsRecordsAsync(sdk.GetRequiredService<ICallHistoryStore>());
    }

    [Fact]
    public async Task SqliteRetentionDropsRecordsTooOldOrTooMany()
    {
        var store = new SqliteCallHistoryStore(new SqliteCallHistoryOptions
        {
            DatabasePath = Path.Combine(_folder, "r.db"), MaximumRecords = 2, RetentionAge = TimeSpan.FromDays(30)
        });
        var now = DateTimeOffset.UtcNow;
        // RetentionAge drops "expired" at 31 days; MaximumRecords 2 then keeps only the two
        // newest, so "a" goes too.
        await store.SaveAsync(Record("expired", now.AddDays(-31)));
        await store.SaveAsync(Record("a", now.AddHours(-3)));
        await store.SaveAsync(Record("b", now.AddHours(-2)));
        await store.SaveAsync(Record("c", now.AddHours(-1)));
        Assert.Equal(["c", "b"], (await store.QueryAsync()).Select(r => r.CallId));
        // A call that has not ended is refused before it reaches the database.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(Record("live", now) with { FinalState = CallState.Active }));
        await store.DisposeAsync();
    }

    private static byte[] Wave(short[] samples, int rate, int channels = 1)
    {
        var bytes = new byte[44 + samples.Length * 2];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(bytes, 0);
        // The RIFF size is the file length less the 8 bytes of "RIFF" and this field.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), bytes.Length - 8);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(bytes, 8);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(22), (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(24), rate);
        // Byte rate is rate * channels * 2 bytes, and the block align below is channels * 2.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(28), rate * channels * 2);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(32), (short)(channels * 2));
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(34), 16);
        Encoding.ASCII.GetBytes("data").CopyTo(bytes, 36);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(40), samples.Length * 2);
        for (var i = 0; i < samples.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(44 + i * 2), samples[i]);
        return bytes;
    }

    [Fact]
    public async Task PromptFromWaveIsDecodedCachedAndCounted()
    {
        var path = Path.Combine(_folder, "tone.wav");
        // 8000 samples at 8 kHz are 1 s of a 440 Hz tone with a peak of 8000.
        await File.WriteAllBytesAsync(path, Wave(Enumerable.Range(0, 8000).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000))).ToArray(), 8000));
        await using var sdk = Sdk();
        var cache = sdk.GetRequiredService<AudioCacheBank>();

        var prompt = await cache.GetAsync(path);
        Assert.Equal(8000, prompt.SourceSampleRate);
        Assert.Equal(1, prompt.SourceChannels);
        // 1 s of source gives about 48 000 samples, so the prompt is held at 48 kHz whatever rate
        // the file had.
        Assert.InRange(prompt.Samples.Length, 47_000, 49_000);
        // The peak stays near the written 8000; the range allows for resampling overshoot.
        Assert.InRange(prompt.Samples.ToArray().Max(s => (int)s), 7000, 8500);
        Assert.Same(prompt, await cache.GetAsync(path));
        Assert.True(cache.TryGet(path, out var cached));
        Assert.Same(prompt, cached);
        var statistics = cache.Statistics;
        // One load and two hits: the second GetAsync and the TryGet each count as a hit.
        Assert.Equal((1, 1L, 2L, 0L), (statistics.PromptCount, statistics.Loads, statistics.Hits, statistics.LoadFailures));
        Assert.Equal(prompt.MemoryBytes, statistics.MemoryBytes);

        var text = Path.Combine(_folder, "notes.wav");
        await File.WriteAllTextAsync(text, new string('x', 200));
        // 200 'x' bytes have no RIFF header, so decoding fails, the failure is counted and nothing
        // is cached for that path.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await cache.GetAsync(text));
        Assert.Equal(1, cache.Statistics.LoadFailures);
        Assert.False(cache.TryGet(text, out _));
    }

    [Fact]
    public void CallRecorderWritesAWaveThatDecodesToItsSamples()
    {
        var path = Path.Combine(_folder, "call.wav");
        using (var recorder = new CallRecorder(path))
        {
            for (var frame = 0; frame < 50; frame++)
            {
                // 50 frames of 960 samples are 48 000 samples per channel, which the decoded
                // length below expects.
                recorder.WriteLocal(Enumerable.Repeat((short)6000, 960).ToArray());
                recorder.WriteRemote(Enumerable.Repeat((short)-2000, 960).ToArray());
            }
        }
        using var stream = File.OpenRead(path);
        var wave = WaveDecoder.Decode(stream, long.MaxValue, TimeSpan.FromMinutes(1));
        Assert.Equal((CallRecorder.RecordRate, 2), (wave.SourceSampleRate, wave.SourceChannels));
        Assert.InRange(wave.Samples.Length, 47_000, 49_000);
        // The two channels, local and remote, are mixed back to one: (6000 - 2000) / 2.
        Assert.All(wave.Samples[100..^100], sample => Assert.InRange(sample, 1990, 2010));
    }

    [Fact]
    public void AddSelneVioRefusesBadOptionsAndRegistersNothing()
    {
        var services = new ServiceCollection();
        // Each of the three options is invalid on its own: an address that does not parse, a
        // registration expiry of 10 s, and an empty codec list.
        Assert.Throws<VoipConfigurationException>(() => services.AddSelneVio(new VoipClientOptions { LocalAddress = "not-an-address" }));
        Assert.Throws<VoipConfigurationException>(() => services.AddSelneVio(new VoipClientOptions
        {
            Accounts = [new SipAccountOptions { Domain = "example.test", Username = "alice", Password = "x", RegistrationExpirySeconds = 10 }]
        }));
        Assert.Throws<VoipConfigurationException>(() => services.AddSelneVio(new VoipClientOptions { Media = new MediaOptions { Codecs = [] } }));
        // Validation runs before any registration, so a rejected call leaves the collection
        // untouched.
        Assert.Empty(services);
    }

    [Fact]
    public void CallStateMachineFollowsItsTableAndNeverLeavesAFinalState()
    {
        var machine = new CallStateMachine();
        // A refused transition still reports the current state, Idle, in previous.
        Assert.False(machine.TryTransition(CallState.Active, out var previous));
        Assert.Equal(CallState.Idle, previous);
        // A legal path through both hold states and back to Active.
        foreach (var next in new[] { CallState.OutgoingTrying, CallState.OutgoingRinging, CallState.Active, CallState.LocalHeld, CallState.RemoteHeld, CallState.Active })
            Assert.True(machine.TryTransition(next, out _), $"to {next}");
        // IncomingRinging cannot be reached from Active.
        Assert.False(machine.TryTransition(CallState.IncomingRinging, out _));
        Assert.True(machine.TryTransition(CallState.Terminated, out _));
        // Every state, Terminated itself included, is refused once the call has terminated.
        foreach (var state in Enum.GetValues<CallState>())
            Assert.False(machine.TryTransition(state, out _), $"left Terminated for {state}");
        Assert.True(CallStateMachine.IsTerminal(CallState.Failed));
        Assert.False(CallStateMachine.IsAllowed(CallState.Failed, CallState.Active));
    }
}
