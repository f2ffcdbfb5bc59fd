namespace SelneVio;

/// <summary>Registration state of a SIP account.</summary>
public enum RegistrationState
{
    /// <summary>
    /// The account has no registration; this is the starting state.
    /// </summary>
    Unregistered,
    Registering,
    Registered,
    /// <summary>
    /// A registration lapsed without being refreshed.
    /// </summary>
    Expired,
    Failed
}

/// <summary>Why a call ended.</summary>
public enum TerminationReason
{
    Local,
    /// <summary>A remote BYE (RFC 3261 section 15.1.1).</summary>
    Remote,
    /// <summary>Remote returned 486 or 600.</summary>
    Busy,
    Declined,
    NoAnswer,
    /// <summary>Remote returned 487 Request Terminated.</summary>
    Cancelled,
    TransportError,
    ProtocolError,
    Timeout,
    /// <summary>The call's media could not be set up or could not go on.</summary>
    MediaFailed,
    Failed
}
