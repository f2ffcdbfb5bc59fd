namespace SelneVio;

/// <summary>How DTMF digits are sent.</summary>
public enum DtmfMode
{
    /// <summary>RFC 4733 RTP telephone-event packets.</summary>
    RtpEvent,
    /// <summary>SIP INFO requests carrying digits (application/dtmf-relay).</summary>
    SipInfo
}
