/*
 * Drives the softphone through its view model, reached as Vm, with every test wrapped in
 * Ui.RunAsync and phones started by the statically imported Handset members such as StartAsync,
 * Until and Next. A test acts through the commands and properties a UI binds to, then polls with
 * Until for state that changes later as SIP events arrive, and checks what the user would see:
 * StatusText, RegistrationText, PrimaryAction, Mode and the call, history and contact lists.
 * Several tests open a second view model over the same phone.Store to prove that contacts and
 * settings were persisted. The transfer tests add a DeskPhone as the party being transferred.
 */
using System.Net;
using System.Net.Http.Json;
using SelneVio.Sip.Sipsorcery;
using SelneVio.Softphone;
using SelneVio.Softphone.ViewModels;
using static SelneVio.Tests.Handset;

namespace SelneVio.Tests;

/// <summary>Every softphone job through PhoneViewModel, with phones on 127.0.0.1 in this process.</summary>
public sealed class SoftphoneTests
{
    [Fact]
    public Task Connects_registers_and_disconnects_and_refuses_settings_without_an_account() => Ui.RunAsync(async () =>
    {
        await using var phone = await StartAsync();
        Assert.Equal("Registered", phone.Vm.RegistrationText);
        // ConnectCommand toggles: on a registered phone it disconnects, and the next run
        // reconnects, so registration has to be polled again.
        await phone.Vm.ConnectCommand.ExecuteAsync();
        Assert.Equal("Not connected", phone.Vm.RegistrationText);
        await phone.Vm.ConnectCommand.ExecuteAsync();
        await Until(() => phone.Vm.IsRegistered && phone.Vm.RegistrationText == "Registered");

        // A phone started without an account cannot connect: the command reports an error in
        // StatusText and the phone stays disconnected.
        await using var empty = await StartAsync(account: false);
        await empty.Vm.ConnectCommand.ExecuteAsync();
        await Until(() => empty.Vm.IsError);
        Assert.Equal("Add a SIP account with a domain, username and password in Settings.", empty.Vm.StatusText);
        Assert.False(empty.Vm.IsConnected);
    });

    [Fact]
    public Task Dials_from_the_dial_box_answers_and_hangs_up() => Ui.RunAsync(async () =>
    {
        await using var a = await StartAsync("a");
        await using var b = await StartAsync("b");
        Assert.Equal(PrimaryAction.None, a.Vm.PrimaryAction);
        // With an empty dial box there is nothing to do, so Dial cannot run and no primary action
        // is offered.
        Assert.False(a.Vm.DialCommand.CanExecute(null));

        // The wait is subscribed before dialing, so the incoming call cannot be missed.
        var ringing = Next<PhoneCall>(h => b.Vm.IncomingCall += h);
        a.Vm.DialText = b.Uri;
        // Typing a target into the dial box turns the primary action into Call; the same
        // PrimaryCommand then answers on the callee and hangs up on the caller once connected.
        Assert.Equal(PrimaryAction.Call, a.Vm.PrimaryAction);
        await a.Vm.PrimaryCommand.ExecuteAsync();
        var theirs = await ringing;
        Assert.Same(theirs, b.Vm.Engine.RingingCall);
        Assert.Equal(PrimaryAction.Answer, b.Vm.PrimaryAction);
        await b.Vm.PrimaryCommand.ExecuteAsync();
        var mine = a.Vm.Calls.Single();
        await Until(() => mine.IsActive && theirs.IsActive);
        Assert.Equal("Connected", mine.StateText);
        Assert.Equal(PrimaryAction.HangUp, a.Vm.PrimaryAction);

        await a.Vm.PrimaryCommand.ExecuteAsync();
        await Until(() => mine.IsEnded && theirs.IsEnded);
        Assert.Equal(b.Uri, a.Vm.Engine.LastDialed);
    });

    [Fact]
    public Task Declined_and_do_not_disturb_calls_count_as_missed() => Ui.RunAsync(async () =>
    {
        await using var a = await StartAsync("a");
        await using var b = await StartAsync("b");
        // answer: false leaves b's call ringing so the test can decline it.
        var (mine, _) = await a.CallAsync(b, answer: false);
        await b.Vm.DeclineCommand.ExecuteAsync();
        await Until(() => mine.IsEnded && b.Vm.MissedCount == 1);

        // With do not disturb on, the call is refused as Busy without IncomingCall being raised,
        // yet it still counts as missed, taking the count to 2.
        b.Vm.DoNotDisturb = true;
        var rang = false;
        b.Vm.IncomingCall += (_, _) => rang = true;
        a.Vm.DialText = b.Uri;
        await a.Vm.DialCommand.ExecuteAsync();
        var busy = a.Vm.Calls.Last();
        await Until(() => busy.IsEnded && b.Vm.MissedCount == 2);
        Assert.Contains("Busy", busy.StateText);
        Assert.False(rang);
        b.Vm.AcknowledgeMissed();
        Assert.Equal(0, b.Vm.MissedCount);
    });

    [Fact]
    public Task Auto_answers_after_the_delay_and_counts_an_unanswered_call_as_missed() => Ui.RunAsync(async () =>
    {
        await using var a = await StartAsync("a");
        await using var b = await StartAsync("b");
        b.Vm.AutoAnswer = true;
        var (mine, theirs) = await a.CallAsync(b, answer: false);
        // The call is still ringing right after it arrives; auto answer picks it up only after a
        // delay, so it becomes active later by itself.
        Assert.True(theirs.IsRinging);
        await Until(() => mine.IsActive && theirs.IsActive);
        await mine.HangupCommand.ExecuteAsync();
        await Until(() => theirs.IsEnded);
        // A call that was auto-answered does not count as missed.
        Assert.Equal(0, b.Vm.MissedCount);

        b.Vm.AutoAnswer = false;
        (mine, theirs) = await a.CallAsync(b, answer: false);
        // The caller hangs up while b's call is still ringing and auto answer is off, so b counts
        // it as missed.
        await mine.HangupCommand.ExecuteAsync();
        await Until(() => theirs.IsEnded && b.Vm.MissedCount == 1);
        Assert.True(b.Vm.HasMissed);
        b.Vm.AcknowledgeMissed();
        Assert.False(b.Vm.HasMissed);
    });

    [Fact]
    public Task Holds_resumes_adds_a_call_and_swaps() => Ui.RunAsync(async () =>
    {
        await using var a = await StartAsync("a");
        await using var b = await StartAsync("b");
        await using var c = await StartAsync("c");
        var (toB, fromA) = await a.CallAsync(b);
        await a.Vm.HoldCommand.ExecuteAsync();
        await Until(() => toB.IsHeld && fromA.State == CallState.RemoteHeld);
        // A held call turns the primary action into Resume, and running PrimaryCommand takes the
        // call off hold.
        Assert.Equal(PrimaryAction.Resume, a.Vm.PrimaryAction);
        await a.Vm.PrimaryCommand.ExecuteAsync();
        await Until(() => toB.IsActive && fromA.IsActive);

        // AddCall mode lets a second call be placed; placing it puts the first call on hold and
        // makes the new call current.
        a.Vm.AddCallCommand.Execute(null);
        Assert.Equal(DialerMode.AddCall, a.Vm.Mode);
        var (toC, _) = await a.CallAsync(c);
        await Until(() => toB.IsHeld);
        Assert.Same(toC, a.Vm.CurrentCall);

        // Swap puts the current call on hold and resumes the other one, and the selection follows
        // the resumed call.
        await a.Vm.SwapCommand.ExecuteAsync();
        await Until(() => toB.IsActive && toC.IsHeld);
        Assert.Same(toB, a.Vm.SelectedCall);
    });

    [Fact]
    public Task Mutes_and_sends_keypad_digits_as_dtmf() => Ui.RunAsync(async () =>
    {
        await using var a = await StartAsync("a");
        await using var b = await StartAsync("b");
        var (mine, theirs) = await a.CallAsync(b);
        // MuteCommand toggles, so two runs leave the call unmuted.
        await a.Vm.MuteCommand.ExecuteAsync();
        Assert.True(mine.IsMuted);
        await a.Vm.MuteCommand.ExecuteAsync();
        Assert.False(mine.IsMuted);

        // The digit is caught on the SDK call under b's PhoneCall, so the check does not depend on
        // b's view model.
        var tone = Next<DtmfEventArgs>(h => theirs.Call.DtmfReceived += h);
        Assert.Equal(DialerMode.InCall, a.Vm.Mode);
        // In InCall mode the keypad sends the digit as DTMF instead of adding it to the dial box,
        // which stays empty.
        await a.Vm.DigitCommand.ExecuteAsync("7");
        Assert.Equal('7', (await tone).Digit);
        Assert.Equal("", a.Vm.DialText);
    });

    [Fact]
    public Task Transfers_blind_and_a_phone_of_this_sdk_refuses_to_be_transferred() => Ui.RunAsync(async () =>
    {
        await using var a = await StartAsync("a");
        using var b = await DeskPhone.StartAsync(Domain);
        await using var c = await StartAsync("c");
        // Calling a DeskPhone returns only a's own call, not a pair.
        var toB = await a.CallAsync(b);
        a.Vm.StartTransferCommand.Execute(null);
        a.Vm.DialText = c.Uri;
        Assert.Equal(PrimaryAction.Transfer, a.Vm.PrimaryAction);
        var ringing = Next<PhoneCall>(h => c.Vm.IncomingCall += h);
        // The transfer is not awaited until c answers the call that b places to it.
        var transfer = a.Vm.PrimaryCommand.ExecuteAsync();
        var fromB = await ringing;
        Assert.Contains(b.User, fromB.RemoteParty);
        await fromB.AnswerCommand.ExecuteAsync();
        await transfer;
        // After a successful transfer the status names both parties and the dial box is cleared.
        Assert.Equal(($"Transferred {toB.DisplayParty} to {c.Uri}.", ""), (a.Vm.StatusText, a.Vm.DialText));
        // b's call goes on, now with c.
        await Until(() => toB.IsEnded && fromB.IsActive);

        var (toC, _) = await a.CallAsync(c);
        a.Vm.StartTransferCommand.Execute(null);
        a.Vm.DialText = b.Uri;
        // c is a phone of this SDK, so it refuses to be transferred to b.
        await a.Vm.PrimaryCommand.ExecuteAsync();
        await Until(() => a.Vm.IsError);
        // After a refused transfer the target stays in the dial box and transfer mode stays on, so
        // the user can try again, while the call itself stays active.
        Assert.Equal(("Transfer was refused: The endpoint rejected the REFER request.", b.Uri), (a.Vm.StatusText, a.Vm.DialText));
        Assert.Equal((DialerMode.Transfer, PrimaryAction.Transfer), (a.Vm.Mode, a.Vm.PrimaryAction));
        Assert.True(toC.IsActive);
    });

    [Fact]
    public Task Transfers_after_consulting() => Ui.RunAsync(async () =>
    {
        await using var a = await StartAsync("a");
        using var b = await DeskPhone.StartAsync(Domain);
        await using var c = await StartAsync("c");
        var toB = await a.CallAsync(b);
        a.Vm.AddCallCommand.Execute(null);
        var (toC, fromA) = await a.CallAsync(c);
        // Selecting b's call picks it as the call to be transferred, and ConsultTransferCommand
        // joins it to c's call.
        a.Vm.SelectedCall = toB;
        Assert.True(a.Vm.ConsultTransferCommand.CanExecute(null));
        await a.Vm.ConsultTransferCommand.ExecuteAsync();
        // The status is set asynchronously, so the test waits for it to be non-empty before
        // comparing it.
        await Until(() => a.Vm.StatusText != "");
        Assert.Equal($"Connected {toB.DisplayParty} to {toC.DisplayParty}.", a.Vm.StatusText);
        await Until(() => toB.IsEnded && toC.IsEnded);
        // c's call goes on, now with b.
        Assert.True(fromA.IsActive);
        Assert.Equal(c.User, b.Agent.Dialogue?.RemoteUserField.URI.User);
    });

    [Fact]
    public Task Merges_two_calls_into_a_conference_and_splits_one_out() => Ui.RunAsync(async () =>
    {
        await using var a = await StartAsync("a");
        await using var b = await StartAsync("b");
        await using var c = await StartAsync("c");
        var (toB, _) = await a.CallAsync(b);
        a.Vm.AddCallCommand.Execute(null);
        var (toC, _) = await a.CallAsync(c);
        // Merging joins both calls in a conference; toB, which was on hold, becomes active again.
        await a.Vm.MergeCommand.ExecuteAsync();
        await Until(() => toB.IsInConference && toC.IsInConference && toB.IsActive);
        Assert.Equal(2, a.Vm.Engine.ConferenceCalls.Count);

        // Splitting takes toC out of the conference and leaves it on hold, so only toB remains in
        // it.
        await a.Vm.SplitCommand.ExecuteAsync();
        await Until(() => !toC.IsInConference && toC.IsHeld);
        Assert.DoesNotContain(toC, a.Vm.Engine.ConferenceCalls);
    });

    [Fact]
    public Task Records_a_call_to_the_recordings_folder() => Ui.RunAsync(async () =>
    {
        await using var a = await StartAsync("a");
        await using var b = await StartAsync("b");
        var (mine, _) = await a.CallAsync(b);
        // The recording file is created in the engine's RecordingsFolder as soon as recording
        // starts.
        await a.Vm.RecordCommand.ExecuteAsync();
        Assert.True(mine.IsRecording);
        var file = mine.RecordingFile!;
        Assert.Equal(a.Vm.Engine.RecordingsFolder, Path.GetDirectoryName(file));
        // The pause lets some audio reach the file before recording stops.
        await Task.Delay(200);
        await a.Vm.RecordCommand.ExecuteAsync();
        Assert.False(mine.IsRecording);
        Assert.Equal("Recording saved: " + file, a.Vm.StatusText);
        Assert.True(new FileInfo(file).Length > 44);
    });

    [Fact]
    public Task Lists_call_history_newest_first_with_names_and_filters_and_redials() => Ui.RunAsync(async () =>
    {
        await using var a = await StartAsync("a");
        await using var b = await StartAsync("b");
        // Saving a contact for a's URI lets b's history show a name next to the number.
        await b.Vm.SaveContactAsync(null, new Contact("Alice", a.Uri));
        var (mine, theirs) = await a.CallAsync(b);
        // The call runs for over a second, so its duration reads 0:01 or more, which the pattern
        // below allows up to 0:09.
        await Task.Delay(1100);
        await mine.HangupCommand.ExecuteAsync();
        await Until(() => theirs.IsEnded);
        (_, theirs) = await a.CallAsync(b, answer: false);
        await b.Vm.DeclineCommand.ExecuteAsync();
        await Until(() => theirs.IsEnded);

        // Waiting until b has no calls left makes sure both finished calls are in history before
        // it is refreshed.
        await Until(() => b.Vm.Calls.Count == 0);
        await b.Vm.RefreshHistoryCommand.ExecuteAsync();
        Assert.Equal(2, b.Vm.History.Count);
        // History is newest first, so the declined call comes before the answered one.
        var (missed, answered) = (b.Vm.History[0], b.Vm.History[1]);
        Assert.Equal(("Missed", true, "In"), (missed.Outcome, missed.IsMissed, missed.Direction));
        Assert.Equal(("Answered", false), (answered.Outcome, answered.IsMissed));
        Assert.StartsWith("Alice (", answered.Party);
        Assert.Matches(@"^0:0[1-9]$", answered.Duration);

        // The search matches the outcome text, so "missed" leaves only the declined call.
        b.Vm.HistorySearch = "missed";
        Assert.Equal(missed, Assert.Single(b.Vm.History));
        // Redialing from history fills the dial box with the other party's URI and does not place
        // the call.
        b.Vm.RedialCommand.Execute(missed.Redial);
        Assert.Equal(a.Uri, b.Vm.DialText);
    });

    [Fact]
    public Task Keeps_contacts_finds_them_by_number_and_refuses_blank_ones() => Ui.RunAsync(async () =>
    {
        await using var phone = await StartAsync(account: false);
        var vm = phone.Vm;
        // The name's surrounding spaces are trimmed, and the contacts list is sorted by name, so
        // Adam comes before Zoe.
        await vm.SaveContactAsync(null, new Contact(" Zoe ", "06 12 34 56 78"));
        await vm.SaveContactAsync(null, new Contact("Adam", "sip:adam@pbx"));
        Assert.Equal(["Adam", "Zoe"], vm.Contacts.Select(c => c.Name));
        // The lookup finds Zoe from a SIP URI whose user part is the +33 form of her stored
        // national number.
        Assert.Equal("Zoe", vm.ContactName("sip:+33612345678@pbx"));

        var zoe = vm.Contacts[1];
        // Saving with an existing contact replaces that contact instead of adding another one.
        await vm.SaveContactAsync(zoe, zoe with { Name = "Zoe Smith" });
        await vm.DeleteContactAsync(vm.Contacts[0]);
        // The search is case-insensitive, since "smith" finds "Zoe Smith".
        vm.ContactSearch = "smith";
        Assert.Equal("Zoe Smith", Assert.Single(vm.Contacts).Name);
        // A contact whose number is blank is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => vm.SaveContactAsync(null, new Contact("No number", " ")));

        // A fresh view model over the same store shows only what was written to disk.
        var reloaded = Open(phone.Store);
        await reloaded.InitializeAsync();
        Assert.Equal(new Contact("Zoe Smith", "06 12 34 56 78"), Assert.Single(reloaded.Contacts));
    });

    [Fact]
    public Task Saves_settings_loads_them_back_and_refuses_or_resets_bad_ones() => Ui.RunAsync(async () =>
    {
        await using var phone = await StartAsync(account: false, connect: false, audio: new TwoDeviceBackend());
        var page = phone.Vm.Settings;
        page.AddAccountCommand.Execute(null);
        page.SelectedAccount!.Domain = Domain;
        page.SelectedAccount.Username = "carol";
        page.SelectedAccount.Password = "carol's secret";
        // The saved codec order checked below reflects this move and Opus being selected.
        page.MoveCodecUpCommand.Execute(page.Codecs[2]);
        page.Codecs.Single(c => c.Codec == Codec.Opus).IsSelected = true;
        page.SrtpIndex = (int)SrtpPolicy.Required;
        page.NatIndex = (int)MediaNatTraversal.Ice;
        page.StunServers = "stun.selnevio.test";
        page.TurnServer = "turn.selnevio.test";
        page.TurnUsername = "relay";
        page.TurnPassword = "turn secret";
        (page.CaptureIndex, page.PlaybackIndex) = (2, 1);
        await phone.Vm.SaveSettingsCommand.ExecuteAsync();
        Assert.Equal("Settings saved.", phone.Vm.StatusText);

        var saved = Open(phone.Store, audio: new TwoDeviceBackend());
        await saved.InitializeAsync();
        var settings = saved.Engine.Settings;
        var account = Assert.Single(settings.Accounts);
        // Both the account password and the TURN password come back from the store unchanged.
        Assert.Equal(("carol", "carol's secret", "turn secret"), (account.Username, account.Password, settings.TurnPassword));
        Assert.Equal([Codec.G722, Codec.Pcma, Codec.Pcmu, Codec.Opus], settings.Codecs);
        Assert.Equal((SrtpPolicy.Required, MediaNatTraversal.Ice), (settings.Srtp, settings.NatTraversal));
        Assert.Equal(("mic-2", "spk-1"), (settings.CaptureDeviceId, settings.PlaybackDeviceId));

        // An invalid local address is refused with an error, and the stored settings keep
        // 127.0.0.1.
        saved.Settings.LocalAddress = "not an address";
        await saved.SaveSettingsCommand.ExecuteAsync();
        await Until(() => saved.IsError);
        Assert.Equal("The local address must be an IP address, or 0.0.0.0 for any.", saved.StatusText);
        Assert.Equal("127.0.0.1", (await phone.Store.LoadAsync()).LocalAddress);

        // An unreadable settings file is reset on load: an error status is reported and no
        // accounts remain.
        await File.WriteAllTextAsync(phone.Store.Path, "{ damaged");
        var reset = Open(phone.Store);
        await reset.InitializeAsync();
        await Until(() => reset.IsError);
        Assert.StartsWith("Saved settings could not be read and were reset", reset.StatusText);
        Assert.Empty(reset.Engine.Settings.Accounts);
    });

    [Fact]
    public Task Gains_scale_what_the_microphone_and_speaker_meters_read() => Ui.RunAsync(async () =>
    {
        await using var a = await StartAsync("a", audio: new TwoDeviceBackend());
        await using var b = await StartAsync("b");
        // The microphone gain is set before the call, so the first nonzero reading can be compared
        // with the expected value.
        a.Vm.MicrophoneGain = 50;
        await a.CallAsync(b);
        // Levels change only after RefreshLevels, so each poll refreshes the meters before reading
        // them.
        await Until(() => { a.Vm.RefreshLevels(); return a.Vm.MicrophoneLevel > 0; });
        Assert.Equal(4000 / 32768d, a.Vm.MicrophoneLevel, 4);
        await Until(() => { b.Vm.RefreshLevels(); return b.Vm.SpeakerLevel > 0.05; });
        // With the speaker volume at 0, b's speaker meter drops below 0.001, so the meter reads
        // the level after the volume is applied.
        b.Vm.SpeakerVolume = 0;
        await Until(() => { b.Vm.RefreshLevels(); return b.Vm.SpeakerLevel < 0.001; });
    });

    [Fact]
    public Task Lists_audio_devices_and_remembers_the_chosen_pair() => Ui.RunAsync(async () =>
    {
        await using var phone = await StartAsync(audio: new TwoDeviceBackend());
        await phone.Vm.RefreshDevicesCommand.ExecuteAsync();
        // The capture list starts with a System default entry ahead of the backend's devices.
        Assert.Equal(["System default", "Headset mic (default)", "Desk mic"], phone.Vm.Settings.CaptureDevices.Select(d => d.Name));
        // Choosing the active devices applies and saves them without SaveSettingsCommand, so both
        // the engine and the file are polled.
        phone.Vm.ActiveCaptureDevice = phone.Vm.Settings.CaptureDevices[2];
        phone.Vm.ActivePlaybackDevice = phone.Vm.Settings.PlaybackDevices[2];
        await Until(() => phone.Vm.Engine.Settings is { CaptureDeviceId: "mic-2", PlaybackDeviceId: "spk-2" });
        Assert.False(phone.Vm.IsError, phone.Vm.StatusText);

        await Until(() => File.ReadAllText(phone.Store.Path) is var file && file.Contains("mic-2") && file.Contains("spk-2"));
        var saved = await phone.Store.LoadAsync();
        Assert.Equal(("mic-2", "spk-2"), (saved.CaptureDeviceId, saved.PlaybackDeviceId));
    });

    [Fact]
    public Task Parses_dial_links_dials_one_once_registered_and_refuses_a_malformed_one() => Ui.RunAsync(async () =>
    {
        // The executable's name is skipped, --background is found after the link, and only the
        // first link is taken.
        Assert.Equal(new SoftphoneLaunch(true, "tel:+33 6 12"), SoftphoneLaunch.Parse("phone.exe \"tel:+33 6 12\" --background callto:bob"));
        // Unknown options are skipped, and the first link wins over a later one.
        Assert.Equal(new SoftphoneLaunch(false, "callto:bob"), SoftphoneLaunch.Parse(["--other", "callto:bob", "sip:x@y"]));
        Assert.Equal(new SoftphoneLaunch(false, "sip:ann@pbx"), SoftphoneLaunch.Parse("sip:ann@pbx"));

        await using var a = await StartAsync("a", connect: false);
        await using var b = await StartAsync("b");
        // A tel link with letters is refused, and an error status names the link.
        Assert.False(await a.Vm.OpenLinkAsync("tel:12-ab"));
        Assert.Equal(("Not a phone link: tel:12-ab", true), (a.Vm.StatusText, a.Vm.IsError));

        var ringing = Next<PhoneCall>(h => b.Vm.IncomingCall += h);
        // The percent-encoded @ is decoded and the transport parameter is dropped, giving b's
        // plain URI; a is not connected yet, so the link waits as PendingLink.
        Assert.True(await a.Vm.OpenLinkAsync(b.Uri.Replace("@", "%40") + ";transport=tcp"));
        Assert.Equal(b.Uri, a.Vm.PendingLink);
        // Connecting dials the pending link and then clears it.
        await a.Vm.ConnectCommand.ExecuteAsync();
        Assert.Contains(a.User, (await ringing).RemoteParty);
        await Until(() => a.Vm.Calls.Count == 1);
        Assert.Null(a.Vm.PendingLink);
    });

    [Fact]
    public Task Sets_up_from_a_trusted_setup_link_and_refuses_another_host() => Ui.RunAsync(async () =>
    {
        var branding = new SoftphoneBranding
        {
            Provisioning = new SoftphoneProvisioning { Scheme = "selnevio-setup", TrustedHosts = ["setup.selnevio.test"] },
        };
        await using var phone = await StartAsync("d", account: false, branding: branding);
        var user = "dave" + phone.User;
        // The fake server answers only the expected setup URL with the right token, returning an
        // account; every other request gets 404.
        using var http = new HttpClient(new ServerHandler(async request =>
            request.RequestUri!.ToString() == "https://setup.selnevio.test/api/desktop/setup"
            && (await request.Content!.ReadFromJsonAsync<Dictionary<string, string>>())!["token"] == "t0k"
                ? new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent.Create(new { account = new { domain = Domain, username = user, password = "pw" } }),
                }
                : new HttpResponseMessage(HttpStatusCode.NotFound)));

        // The setup link is redeemed over HTTP first, and applying the result adds the account,
        // registers and saves the password.
        var setup = await phone.Vm.RedeemSetupAsync("selnevio-setup://setup?server=setup.selnevio.test&token=t0k", http);
        var account = await phone.Vm.ApplySetupAsync(setup);
        Assert.Equal(user, account.Username);
        await Until(() => phone.Vm.IsRegistered);
        Assert.Equal("pw", Assert.Single((await phone.Store.LoadAsync()).Accounts).Password);

        // A setup link pointing at a host outside TrustedHosts is refused with
        // InvalidOperationException, and the message names that host.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            phone.Vm.RedeemSetupAsync("selnevio-setup://setup?server=setup.elsewhere.test&token=t0k", http));
        Assert.Contains("setup.elsewhere.test, which this phone doesn't trust", refused.Message);
    });
}
