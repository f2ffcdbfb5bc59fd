/*
 * Holds the settings for SIP transports, media NAT traversal, registration and transfer timing,
 * with defaults for the timing values. Validate checks each value's range first, then the
 * combinations between fields. It throws ArgumentException or ArgumentOutOfRangeException at the
 * first rule broken, so later rules are not reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace SelneVio.Sip.Sipsorcery;

public sealed class SipsorceryOptions
{
	/// <summary>
	/// Validate accepts any value from 0 to 65535 inclusive.
	/// </summary>
	public int UdpPort { get; set; }

	public int TcpPort { get; set; }

	public int TlsPort { get; set; }

	public IPAddress BindAddress { get; set; } = IPAddress.Any;

	public X509Certificate2? TlsServerCertificate { get; set; }

	/// <summary>
	/// Checked as exactly 64 hex characters; Uri.IsHexDigit accepts upper and lower case.
	/// </summary>
	public string? TlsCertificateSha256 { get; set; }

	public IPAddress? PublicMediaAddress { get; set; }

	public bool AcceptRtpFromAny { get; set; }

	public MediaNatTraversal MediaNatTraversal { get; set; }

	public IList<IceServerOptions> IceServers { get; set; } = new List<IceServerOptions>();

	public TimeSpan NatDiscoveryTimeout { get; set; } = TimeSpan.FromSeconds(3);

	public IceCandidatePolicy IceCandidatePolicy { get; set; }

	public bool IceIncludeAllInterfaces { get; set; }

	public TimeSpan RegistrationTimeout { get; set; } = TimeSpan.FromSeconds(15);

	public TimeSpan RegistrationRetryInterval { get; set; } = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Null skips the keepalive range check; any set value must lie between 5 seconds and 5
	/// minutes, which the 25-second default does.
	/// </summary>
	public TimeSpan? SipKeepAliveInterval { get; set; } = TimeSpan.FromSeconds(25);

	public TimeSpan TransferTimeout { get; set; } = TimeSpan.FromSeconds(15);

	internal void Validate()
	{
		ArgumentNullException.ThrowIfNull(BindAddress);
		foreach (int port in new[] { UdpPort, TcpPort, TlsPort })
		{
			if (port < 0 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port));
		}
		// Zero is rejected as well as negative values.
		if (RegistrationTimeout <= TimeSpan.Zero ||
			RegistrationRetryInterval <= TimeSpan.Zero ||
			TransferTimeout <= TimeSpan.Zero)
			throw new ArgumentOutOfRangeException(nameof(RegistrationTimeout), "Transport timeouts must be positive.");
		if (SipKeepAliveInterval is { } keepAlive &&
			(keepAlive < TimeSpan.FromSeconds(5) || keepAlive > TimeSpan.FromMinutes(5)))
			throw new ArgumentOutOfRangeException(nameof(SipKeepAliveInterval), "SIP keepalive interval must be 5 seconds..5 minutes.");
		if (TlsCertificateSha256 is { } pin && (pin.Length != 64 || !pin.All(Uri.IsHexDigit)))
			throw new ArgumentException("TLS certificate pin must contain 64 hexadecimal characters.", nameof(TlsCertificateSha256));
		// Enum.IsDefined rejects integers cast to the enum that match no declared member.
		if (!Enum.IsDefined(MediaNatTraversal)) throw new ArgumentOutOfRangeException(nameof(MediaNatTraversal));
		if (!Enum.IsDefined(IceCandidatePolicy)) throw new ArgumentOutOfRangeException(nameof(IceCandidatePolicy));
		ArgumentNullException.ThrowIfNull(IceServers);
		// The accepted range is above zero up to 30 seconds inclusive, so the 3-second default
		// passes.
		if (NatDiscoveryTimeout <= TimeSpan.Zero || NatDiscoveryTimeout > TimeSpan.FromSeconds(30))
			throw new ArgumentOutOfRangeException(nameof(NatDiscoveryTimeout),
				"NAT discovery timeout must be greater than zero and at most 30 seconds.");
		foreach (var server in IceServers)
		{
			// A null entry or null Url fails here. The scheme prefix must pass a case-insensitive
			// check, and the text must also parse with STUNUri.TryParse.
			if (server?.Url is null ||
				(!server.Url.StartsWith("stun:", StringComparison.OrdinalIgnoreCase) &&
				!server.Url.StartsWith("stuns:", StringComparison.OrdinalIgnoreCase) &&
				!server.Url.StartsWith("turn:", StringComparison.OrdinalIgnoreCase) &&
				!server.Url.StartsWith("turns:", StringComparison.OrdinalIgnoreCase)) ||
				!SIPSorcery.Net.STUNUri.TryParse(server.Url, out _))
				throw new ArgumentException($"'{server?.Url}' is not a valid stun:, turn: or turns: URI.", nameof(IceServers));
			// Reached only for non-null entries with a Url, because the check above throws first.
			if (server.IsTurn && (string.IsNullOrEmpty(server.Username) || string.IsNullOrEmpty(server.Credential)))
				throw new ArgumentException($"TURN server '{server.Url}' needs a username and credential.", nameof(IceServers));
		}
		// Stun mode needs at least one entry whose IsTurn is false. Entries are known non-null
		// here because the loop has already run.
		if (MediaNatTraversal == MediaNatTraversal.Stun &&
			!IceServers.Any(server => !server.IsTurn))
			throw new ArgumentException("STUN media NAT traversal needs at least one stun: server in IceServers.",
				nameof(IceServers));
		// A fixed PublicMediaAddress is only allowed with traversal Disabled, so a configured address
		// and a discovered one never compete.
		if (MediaNatTraversal != MediaNatTraversal.Disabled && PublicMediaAddress is not null)
			throw new ArgumentException(
				"PublicMediaAddress cannot be combined with STUN or ICE, which discover the public address.",
				nameof(PublicMediaAddress));
		// RelayOnly is checked only in Ice mode. Under Stun or Disabled, the policy value is not
		// tied to any TURN entry.
		if (MediaNatTraversal == MediaNatTraversal.Ice &&
			IceCandidatePolicy == IceCandidatePolicy.RelayOnly &&
			!IceServers.Any(server => server.IsTurn))
			throw new ArgumentException("The RelayOnly ICE policy needs at least one TURN server in IceServers.",
				nameof(IceServers));
		// A server certificate without a private key cannot complete a TLS handshake.
		if (TlsServerCertificate is not null && !TlsServerCertificate.HasPrivateKey)
			throw new ArgumentException("The TLS server certificate must have a private key.", nameof(TlsServerCertificate));
	}
}
