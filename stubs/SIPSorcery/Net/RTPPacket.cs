// Stand-in for SIPSorcery's RTP packet types: the RTP header fields (RFC 3550) and the RFC 4733
// telephone-event payload. Packets pass between sessions of one process as objects, not bytes
// on a socket; the event payload is still encoded and decoded as its four bytes.
using System;

namespace SIPSorcery.Net
{
    public class RTPHeader
    {
        public int PayloadType;
        public ushort SequenceNumber;
        public uint Timestamp;
        public uint SyncSource;
    }

    public class RTPPacket
    {
        public RTPHeader Header = new RTPHeader();
        public byte[] Payload;
    }

    /// <summary>An RFC 4733 telephone-event: event code, end bit, volume and duration in RTP units.</summary>
    public class RTPEvent
    {
        public const int DUPLICATE_COUNT = 3;
        public const ushort DEFAULT_VOLUME = 10;

        public byte EventID { get; private set; }
        public bool EndOfEvent { get; set; }
        public ushort Volume { get; private set; }
        public ushort Duration { get; set; }
        public int PayloadTypeID { get; set; }

        public RTPEvent(byte eventID, bool endOfEvent, ushort volume, ushort totalDuration, int payloadTypeID)
        {
            EventID = eventID;
            EndOfEvent = endOfEvent;
            Volume = volume;
            Duration = totalDuration;
            PayloadTypeID = payloadTypeID;
        }

        /// <summary>Reads the four-byte event payload.</summary>
        public RTPEvent(byte[] packet)
        {
            if (packet == null || packet.Length < 4) throw new ArgumentException("An RTP event payload is four bytes.", nameof(packet));
            EventID = packet[0];
            EndOfEvent = (packet[1] & 0x80) != 0;
            Volume = (ushort)(packet[1] & 0x3f);
            Duration = (ushort)(packet[2] << 8 | packet[3]);
        }

        public byte[] GetEventPayload() =>
            new[] { EventID, (byte)((EndOfEvent ? 0x80 : 0) | (Volume & 0x3f)), (byte)(Duration >> 8), (byte)Duration };
    }
}
