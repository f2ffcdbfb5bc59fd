/*
 * Transfer outcome: accepted and completed flags plus an optional SIP status code and reason.
 */
namespace SelneVio;

public sealed record TransferResult(bool Accepted, bool Completed, int? SipStatusCode = null, string? Reason = null);
