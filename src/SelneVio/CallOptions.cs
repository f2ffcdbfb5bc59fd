namespace SelneVio;

/// <summary>SIP transport protocol.</summary>
public enum SipTransport
{
    /// <summary>
    /// UDP, TCP, or TLS over TCP.
    /// </summary>
    Udp, Tcp, Tls
}

/// <summary>Media encryption policy.</summary>
public enum SrtpPolicy
{
    /// <summary>
    /// Media is always sent as plain RTP.
    /// </summary>
    Off,
    /// <summary>Use SDES-SRTP when the peer offers crypto; otherwise plain RTP.</summary>
    Optional,
    /// <summary>Refuse to establish the call unless SDES-SRTP is negotiated.</summary>
    Required
}

/// <summary>A media stream direction.</summary>
public enum MediaDirection
{
    SendRecv,
    SendOnly,
    RecvOnly,
    Inactive
}
