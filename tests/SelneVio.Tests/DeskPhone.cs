using System.Net;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace SelneVio.Tests;

/// <summary>
/// A phone outside this SDK, as a PBX extension or desk phone is, made of SIPSorcery's own types on
/// 127.0.0.1: it registers, answers every new call with PCMU audio, and carries out the REFER of a
/// transfer (blind, and with Replaces), which this SDK's own phones refuse.
/// </summary>
internal sealed class DeskPhone : IDisposable
{
    private static int _next;
    private readonly SIPTransport _transport = new();
    private readonly RTPSession _media = new(false, false, false);

    private DeskPhone(string domain)
    {
        User = "desk" + Interlocked.Increment(ref _next);
        Uri = $"sip:{User}@{domain}";
        _transport.AddSIPChannel(new SIPUDPChannel(IPAddress.Loopback, 0));
        _media.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.audio, false, [new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.audio, 0, "PCMU", 8000)]));
        Agent = new SIPUserAgent(_transport, null);
        Agent.OnTransferRequested += (_, _) => true;
        _transport.SIPTransportRequestReceived += async (_, _, request) =>
        {
            if (request.Method == SIPMethodsEnum.INVITE && request.Header.To.ToTag is null && request.Header.Replaces is null)
                await Agent.Answer(Agent.AcceptCall(request), _media);
        };
    }

    public string User { get; }
    public string Uri { get; }
    /// <summary>The phone's one call: its Dialogue is the call it is in.</summary>
    public SIPUserAgent Agent { get; }

    /// <summary>A desk phone registered for a user of its own at the domain.</summary>
    public static async Task<DeskPhone> StartAsync(string domain)
    {
        var phone = new DeskPhone(domain);
        var aor = SIPURI.ParseSIPURI(phone.Uri);
        var register = SIPRequest.GetRequest(SIPMethodsEnum.REGISTER, SIPURI.ParseSIPURI("sip:" + domain),
            new SIPToHeader(null, aor, null), new SIPFromHeader(null, aor, SIPHeader.GetDefaultTag()));
        var challenge = await phone.SendAsync(register);
        var registered = await phone.SendAsync(register.DuplicateAndAuthenticate(challenge.Header.AuthenticationHeaders, phone.User, "desk"));
        Assert.True(registered.IsSuccessStatusCode, registered.ReasonPhrase);
        return phone;
    }

    private Task<SIPResponse> SendAsync(SIPRequest request)
    {
        var response = new TaskCompletionSource<SIPResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        var transaction = new SIPNonInviteTransaction(_transport, request, null);
        transaction.NonInviteTransactionFinalResponseReceived += (_, _, _, final) => { response.TrySetResult(final); return Task.FromResult(System.Net.Sockets.SocketError.Success); };
        transaction.NonInviteTransactionFailed += (_, error) => response.TrySetException(new IOException(error.ToString()));
        transaction.SendRequest();
        return response.Task.WaitAsync(SdkHarness.Timeout);
    }

    public void Dispose()
    {
        Agent.Dispose();
        _media.Close("disposed");
        _transport.Shutdown();
    }
}
