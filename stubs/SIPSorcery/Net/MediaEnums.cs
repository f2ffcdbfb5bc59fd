// Stand-in for SIPSorcery's SDP and media enums that the stand-in's user agent and RTP session share.
namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum
    {
        audio = 1,
        video = 2,
        application = 3,
        data = 4,
        control = 5,
        image = 6,
        message = 7
    }

    /// <summary>The direction attribute of a media announcement (a=sendrecv and the like).</summary>
    public enum MediaStreamStatusEnum
    {
        SendRecv = 0,
        SendOnly = 1,
        RecvOnly = 2,
        Inactive = 3
    }

    public enum SetDescriptionResultEnum
    {
        OK,
        Error,
        NoMatchingMediaType,
        AudioIncompatible
    }
}
