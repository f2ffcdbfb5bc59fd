/*
 * Holds one ICE server's address and optional login. IsTurn treats any URL beginning with turn, in
 * any letter case, as TURN.
 */
using System;

namespace SelneVio.Sip.Sipsorcery;

/// <summary>One configured STUN or TURN server.</summary>
public sealed class IceServerOptions
{
    public string Url { get; set; } = "";
    public string? Username { get; set; }
    public string? Credential { get; set; }
    internal bool IsTurn => Url.StartsWith("turn", StringComparison.OrdinalIgnoreCase);
}
