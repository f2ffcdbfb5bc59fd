// Stand-in for SIPSorcery's SIP enums and validation exception: the members the project's code
// and the stand-in's transport and user agents use. No sockets behind any of it (see SIPTransport).
using System;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP
{
    public enum SIPMethodsEnum
    {
        NONE = 0, REGISTER, INVITE, BYE, ACK, CANCEL, OPTIONS, INFO, NOTIFY, REFER
    }

    public enum SIPResponseStatusCodesEnum
    {
        None = 0,
        Trying = 100, Ringing = 180, SessionProgress = 183,
        Ok = 200, Accepted = 202,
        BadRequest = 400, Unauthorised = 401, Forbidden = 403, NotFound = 404, ProxyAuthenticationRequired = 407,
        RequestTimeout = 408, TemporarilyUnavailable = 480, CallLegTransactionDoesNotExist = 481, BusyHere = 486,
        RequestTerminated = 487, NotAcceptableHere = 488,
        InternalServerError = 500, ServiceUnavailable = 503,
        BusyEverywhere = 600, Decline = 603, DoesNotExistAnywhere = 604, NotAcceptableAnywhere = 606
    }

    public enum SIPProtocolsEnum { udp = 1, tcp = 2, tls = 3 }

    public enum SIPSchemesEnum { sip = 1, sips = 2 }

    public enum SIPCallDirection { None = 0, In = 1, Out = 2, Redirect = 3 }

    public enum SIPValidationFieldsEnum { Unknown, Request, Response, URI, Headers, ContactHeader, FromHeader, ToHeader }

    public static class SIPResponseStatusCodes
    {
        /// <summary>The reason phrase for a status: its name with spaces ("BusyHere" gives "Busy Here").</summary>
        public static string GetStatusTypeForCode(SIPResponseStatusCodesEnum status) =>
            Enum.IsDefined(status) ? Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " ") : "Unknown";
    }

    public class SIPValidationException : Exception
    {
        public SIPValidationException(SIPValidationFieldsEnum sipErrorField, string message) : base(message) { }
    }
}
