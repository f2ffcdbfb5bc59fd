// Stand-in for SIPSorcery's IMediaSession: what SIPUserAgent needs of a call's media for the
// offer/answer exchange. RTPSession implements it.
using System;
using System.Net;
using System.Threading.Tasks;
using SIPSorcery.Net;

namespace SIPSorcery.SIP.App
{
    /// <summary>Whether a description is the offer or the answer.</summary>
    public enum SdpType
    {
        answer = 0,
        offer = 1
    }

    /// <summary>The media of a SIP call, as the user agent drives it.</summary>
    public interface IMediaSession
    {
        SDP RemoteDescription { get; }
        bool IsClosed { get; }

        /// <summary>Raised for each RFC 4733 telephone-event packet received.</summary>
        event Action<IPEndPoint, RTPEvent, RTPHeader> OnRtpEvent;

        SDP CreateOffer(IPAddress connectionAddress = null);
        SDP CreateAnswer(IPAddress connectionAddress = null);
        SetDescriptionResultEnum SetRemoteDescription(SdpType sdpType, SDP sessionDescription);
        void SetMediaStreamStatus(SDPMediaTypesEnum kind, MediaStreamStatusEnum status);
        Task Start();
        void Close(string reason);
    }
}
