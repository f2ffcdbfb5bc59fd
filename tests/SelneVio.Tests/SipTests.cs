/*
 * Runs the SDK's SIP behaviour end to end between real clients that SdkHarness starts on the
 * loopback address, each test building its own phones and disposing them through await using. Each
 * test subscribes to the event it will wait on, through NextIncomingAsync, NextEndAsync or Next,
 * before the action that raises it, because Next only sees events raised after it subscribes; the
 * awaited task fails once the harness timeout passes. The transfer tests use a DeskPhone as the
 * party being transferred, since a phone of this SDK refuses that role.
 */
namespace SelneVio.Tests;

/// <summary>The SDK's SIP side: SDK clients on 127.0.0.1 that register, call and answer each other.</summary>
public sealed class SipTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance of the class per test, so each test gets its own folder; only the
    /// history test puts a database in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("selnevio-sip").FullName;

    /// <summary>
    /// The delete must be recursive, because the history test leaves history.db inside the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task AccountRegistersAndUnregisters()
    {
        await using var a = await SdkHarness.StartAsync("reg");
        // There is no match filter, so this takes the first registration event of any state, and
        // the assertion then requires it to be Unregistered.
        var unregistered = SdkHarness.Next<RegistrationStateEventArgs>(h => a.Client.RegistrationStateChanged += h);
        await a.Client.UnregisterAsync("default");
        Assert.Equal(RegistrationState.Unregistered, (await unregistered).State);
    }

    [Fact]
    public async Task CallIsAnsweredAndHangupEndsBothSides()
    {
        await using var a = await SdkHarness.StartAsync("a");
        await using var b = await SdkHarness.StartAsync("b");
        // ConnectAsync has already waited until both calls are Active, so only their directions
        // are left to check.
        var (callA, callB) = await a.ConnectAsync(b);
        Assert.Equal((CallDirection.Outgoing, CallDirection.Incoming), (callA.Direction, callB.Direction));
        // Both end waits start before the hangup; the side that hangs up ends with Local and its
        // peer ends with Remote.
        var (endA, endB) = (a.NextEndAsync(), b.NextEndAsync());
        await callA.HangupAsync();
        Assert.Equal(TerminationReason.Local, (await endA).TerminationReason);
        Assert.Equal(TerminationReason.Remote, (await endB).TerminationReason);
    }

    /// <summary>
    /// Each row pairs the SIP status the callee refuses with and the reason the caller's end event
    /// must carry; the same status must also come back as SipStatusCode.
    /// </summary>
    [Theory]
    [InlineData(603, TerminationReason.Declined)]
    [InlineData(486, TerminationReason.Busy)]
    [InlineData(480, TerminationReason.NoAnswer)]
    public async Task RefusedCallEndsTheCallerWithTheReason(int status, TerminationReason reason)
    {
        await using var a = await SdkHarness.StartAsync("a");
        await using var b = await SdkHarness.StartAsync("b");
        var incoming = b.NextIncomingAsync();
        // The caller's end wait starts before dialing, because a refusal can end the call soon
        // after the callee sees it.
        var endA = a.NextEndAsync();
        await a.Client.DialAsync(b.Uri);
        var callB = await incoming;
        // Any status other than 603 or 486 falls to NoAnswerAsync, which is only the 480 row here.
        await (status switch { 603 => callB.DeclineAsync(), 486 => callB.BusyAsync(), _ => callB.NoAnswerAsync() });
        var end = await endA;
        Assert.Equal((CallState.Terminated, reason, status), (end.State, end.TerminationReason, end.SipStatusCode));
    }

    [Fact]
    public async Task CallerHangingUpWhileRingingCancelsTheCallee()
    {
        await using var a = await SdkHarness.StartAsync("a");
        await using var b = await SdkHarness.StartAsync("b");
        var incoming = b.NextIncomingAsync();
        var callA = await a.Client.DialAsync(b.Uri);
        // Waiting for the incoming call makes sure the callee is ringing, so the hangup below
        // cancels a call that was never answered; the callee then ends with Cancelled rather than
        // Remote.
        await incoming;
        var endB = b.NextEndAsync();
        await callA.HangupAsync();
        Assert.Equal(TerminationReason.Cancelled, (await endB).TerminationReason);
    }

    [Fact]
    public async Task DialToUnregisteredUserFails()
    {
        await using var a = await SdkHarness.StartAsync("a");
        var endA = a.NextEndAsync();
        // No user of that name is registered, so the call ends as Failed with 404 instead of
        // Terminated.
        await a.Client.DialAsync($"nobody@{SdkHarness.Domain}");
        var end = await endA;
        Assert.Equal((CallState.Failed, 404), (end.State, end.SipStatusCode));
    }

    [Fact]
    public async Task RingTimeoutsEndUnansweredCalls()
    {
        await using var a = await SdkHarness.StartAsync("a");
        await using var b = await SdkHarness.StartAsync("b");
        // Only c shortens its incoming ring time; a and b keep the 60-second default from
        // StartAsync.
        await using var c = await SdkHarness.StartAsync("c", incomingRingTimeout: TimeSpan.FromSeconds(0.5));
        var (endA, endB) = (a.NextEndAsync(), b.NextEndAsync());
        // a's 0.5-second per-call RingTimeout runs out long before b's 60-second limit, so a ends
        // with Timeout and b sees the call cancelled.
        await a.Client.DialAsync(b.Uri, new CallOptions { RingTimeout = TimeSpan.FromSeconds(0.5) });
        Assert.Equal(TerminationReason.Timeout, (await endA).TerminationReason);
        Assert.Equal(TerminationReason.Cancelled, (await endB).TerminationReason);

        var (endCaller, endC) = (a.NextEndAsync(), c.NextEndAsync());
        // This dial sets no RingTimeout, so c's 0.5-second incoming limit ends the call: c ends
        // with Timeout and a receives 480, reported as NoAnswer.
        await a.Client.DialAsync(c.Uri);
        Assert.Equal(TerminationReason.Timeout, (await endC).TerminationReason);
        var end = await endCaller;
        Assert.Equal((TerminationReason.NoAnswer, 480), (end.TerminationReason, end.SipStatusCode));
    }

    [Fact]
    public async Task HoldAndResumeReachTheOtherSide()
    {
        await using var a = await SdkHarness.StartAsync("a");
        await using var b = await SdkHarness.StartAsync("b");
        var (callA, callB) = await a.ConnectAsync(b);
        await callA.HoldAsync();
        // The far side learns of the hold over the network, so its state is polled; callA is read
        // straight after HoldAsync returns.
        await callB.StateAsync(CallState.RemoteHeld);
        Assert.Equal(CallState.LocalHeld, callA.State);
        await callA.UnholdAsync();
        await callB.StateAsync(CallState.Active);
        Assert.Equal(CallState.Active, callA.State);
    }

    [Fact]
    public async Task DtmfBySipInfoReachesThePeerInOrder()
    {
        await using var a = await SdkHarness.StartAsync("a");
        await using var b = await SdkHarness.StartAsync("b");
        var (callA, callB) = await a.ConnectAsync(b);
        var digits = "";
        // Digits are appended in the order the events arrive, so comparing the whole string checks
        // their order as well as their count.
        callB.DtmfReceived += (_, e) => digits += e.Digit;
        await callA.SendDtmfAsync("19#*", DtmfMode.SipInfo);
        await SdkHarness.UntilAsync(() => digits.Length == 4);
        Assert.Equal("19#*", digits);
    }

    [Fact]
    public async Task BlindTransferHandsTheCallToTheTargetAndAPhoneOfThisSdkRefusesIt()
    {
        await using var a = await SdkHarness.StartAsync("a");
        // b is a DeskPhone, not an SDK client, so it can take the role of the party being
        // transferred.
        using var b = await DeskPhone.StartAsync(SdkHarness.Domain);
        await using var c = await SdkHarness.StartAsync("c");
        var callAB = await a.Client.DialAsync(b.Uri);
        await callAB.StateAsync(CallState.Active);
        var (incoming, endA) = (c.NextIncomingAsync(), a.NextEndAsync());
        // The transfer is not awaited yet, because it completes only after c answers the call that
        // b places.
        var transfer = callAB.BlindTransferAsync(c.Uri);
        var callC = await incoming;
        // c sees b's user as the caller, which shows that b placed the new call.
        Assert.Contains(b.User, callC.RemoteParty);
        await callC.AcceptAsync();
        var result = await transfer;
        Assert.True(result.Accepted && result.Completed, result.Reason);
        Assert.Equal(callAB.CallId, (await endA).CallId);
        await callC.StateAsync(CallState.Active);
        // b's dialogue now has c's user as its remote party, so b and c are talking.
        Assert.Equal(c.User, b.Agent.Dialogue?.RemoteUserField.URI.User);

        // A phone of this SDK is never the party transferred: it refuses the REFER and the call stays up.
        var (callAC, _) = await a.ConnectAsync(c);
        // Here c, a phone of this SDK, would be the party transferred, so it refuses.
        var refused = await callAC.BlindTransferAsync(b.Uri);
        Assert.False(refused.Accepted, refused.Reason);
        Assert.Equal(CallState.Active, callAC.State);
    }

    [Fact]
    public async Task AttendedTransferJoinsThePartiesOfBothCalls()
    {
        await using var a = await SdkHarness.StartAsync("a");
        using var b = await DeskPhone.StartAsync(SdkHarness.Domain);
        await using var c = await SdkHarness.StartAsync("c");
        var callAB = await a.Client.DialAsync(b.Uri);
        await callAB.StateAsync(CallState.Active);
        // a holds b while it consults c, as a user would before joining the two.
        await callAB.HoldAsync();
        var (callAC, callCA) = await a.ConnectAsync(c);
        var result = await callAB.ConsultativeTransferAsync(callAC);
        Assert.True(result.Accepted && result.Completed, result.Reason);
        // Both of a's calls end once b and c are joined, so a's call list empties.
        await SdkHarness.UntilAsync(() => a.Client.Calls.Count == 0);
        Assert.Equal(CallState.Active, callCA.State);
        Assert.Equal(c.User, b.Agent.Dialogue?.RemoteUserField.URI.User);
    }

    [Fact]
    public async Task HistoryHoldsTheFinishedCall()
    {
        // Only a gets a history store; b has none.
        var path = Path.Combine(_folder, "history.db");
        await using var a = await SdkHarness.StartAsync("a", historyPath: path);
        await using var b = await SdkHarness.StartAsync("b");
        var (callA, _) = await a.ConnectAsync(b);
        await callA.HangupAsync();
        IReadOnlyList<CallHistoryRecord> records = [];
        // The query result is assigned inside the condition, so the list from the last poll is
        // still there after the wait; polling is needed because the record is written after the
        // call ends.
        await SdkHarness.UntilAsync(async () => (records = await a.Client.History!.QueryAsync()).Count == 1);
        var record = records[0];
        Assert.Equal((callA.CallId, CallDirection.Outgoing, $"sip:{a.User}@{SdkHarness.Domain}", b.Uri, TerminationReason.Local),
            (record.CallId, record.Direction, record.LocalParty, record.RemoteParty, record.TerminationReason));
        // AnsweredAt must be set, and the times must run StartedAt, then AnsweredAt, then EndedAt,
        // ties allowed.
        Assert.True(record.AnsweredAt is { } answered && answered >= record.StartedAt && record.EndedAt >= answered);
    }

    [Fact]
    public async Task CallBeyondMaxConcurrentCallsIsRefusedBusy()
    {
        await using var a = await SdkHarness.StartAsync("a");
        // b accepts one call at a time, so once a's call is up, c's dial is refused with 486 Busy.
        await using var b = await SdkHarness.StartAsync("b", maxConcurrentCalls: 1);
        await using var c = await SdkHarness.StartAsync("c");
        await a.ConnectAsync(b);
        var endC = c.NextEndAsync();
        await c.Client.DialAsync(b.Uri);
        var end = await endC;
        Assert.Equal((TerminationReason.Busy, 486), (end.TerminationReason, end.SipStatusCode));
    }
}
