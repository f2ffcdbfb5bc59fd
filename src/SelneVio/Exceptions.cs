/*
 * Defines the SDK's operational failure types: a base class that carries an optional SIP final
 * status code, and sealed subclasses for each failure area. Each subclass forwards its message,
 * status code or inner exception to the base.
 */
namespace SelneVio;

/// <summary>Base exception for SDK operational failures. Programmer errors keep ordinary .NET exceptions.</summary>
public class SelneVioException : Exception
{
    /// <summary>SIP final response status code, if the failure came from the remote endpoint.</summary>
    public int? SipStatusCode { get; }

    /// <summary>
    /// Both the status code and the inner exception are optional, so a failure can carry either,
    /// both or neither.
    /// </summary>
    public SelneVioException(string message, int? sipStatusCode = null, Exception? innerException = null)
        : base(message, innerException) => SipStatusCode = sipStatusCode;
}

public sealed class VoipConfigurationException : SelneVioException { public VoipConfigurationException(string message) : base(message) { } }
/// <summary>
/// Transport and device failures keep the underlying exception as InnerException.
/// </summary>
public sealed class VoipTransportException : SelneVioException { public VoipTransportException(string message, Exception? innerException = null) : base(message, innerException: innerException) { } }
/// <summary>
/// Of the subclasses, only authentication and negotiation failures accept a SIP status code; the
/// others leave it null.
/// </summary>
public sealed class VoipAuthenticationException : SelneVioException { public VoipAuthenticationException(string message, int? sipStatusCode = null) : base(message, sipStatusCode) { } }
public sealed class VoipNegotiationException : SelneVioException { public VoipNegotiationException(string message, int? sipStatusCode = null) : base(message, sipStatusCode) { } }
public sealed class VoipInvalidStateException : SelneVioException { public VoipInvalidStateException(string message) : base(message) { } }
public sealed class VoipDeviceException : SelneVioException { public VoipDeviceException(string message, Exception? innerException = null) : base(message, innerException: innerException) { } }
public sealed class VoipTimeoutException : SelneVioException { public VoipTimeoutException(string message) : base(message) { } }
