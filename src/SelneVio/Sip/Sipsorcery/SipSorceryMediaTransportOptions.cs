namespace SelneVio.Sip.Sipsorcery;

/// <summary>
/// Controls which NAT traversal mechanism is used to discover how remote RTP peers
/// can reach this SIPSorcery endpoint.
/// </summary>
public enum MediaNatTraversal
{
    /// <summary>
    /// Disables public-address discovery. RTP uses only the supplied/local address and port.
    /// </summary>
    Disabled,

    /// <summary>
    /// Discovers a server-reflexive address with a STUN Binding Request.
    /// </summary>
    Stun,

    /// <summary>
    /// Runs a complete ICE/STUN/TURN connectivity path.
    /// </summary>
    Ice
}

/// <summary>
/// Diagnostic or hard-relay restriction for ICE candidate gathering.
/// </summary>
public enum IceCandidatePolicy
{
    /// <summary>Host, server-reflexive, and TURN candidates are all allowed.</summary>
    All,

    /// <summary>Only TURN relay candidates are gathered; host and STUN addresses are withheld.</summary>
    RelayOnly
}
