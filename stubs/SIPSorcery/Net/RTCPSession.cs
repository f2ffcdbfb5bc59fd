// Stand-in for SIPSorcery's RTCPSession and ReceptionReport: the RTP counters of a stream and the
// RFC 3550 reception statistics (cumulative loss from the extended highest sequence number,
// interarrival jitter), computed from the packets that pass. No RTCP reports are exchanged.
using System;
using System.Diagnostics;

namespace SIPSorcery.Net
{
    public class RTCPSession
    {
        private readonly object _gate = new object();

        public uint PacketsSentCount { get; private set; }
        public uint OctetsSentCount { get; private set; }
        public uint PacketsReceivedCount { get; private set; }
        public uint OctetsReceivedCount { get; private set; }
        /// <summary>The reception statistics of the remote source, or null before its first packet.</summary>
        public ReceptionReport ReceptionReport { get; private set; }

        public void RecordRtpPacketSend(RTPPacket packet)
        {
            lock (_gate) { PacketsSentCount++; OctetsSentCount += (uint)packet.Payload.Length; }
        }

        /// <summary>Counts a received packet; its arrival time is taken in units of the payload's RTP clock.</summary>
        public void RecordRtpPacketReceived(RTPPacket packet, int clockRate)
        {
            lock (_gate)
            {
                PacketsReceivedCount++;
                OctetsReceivedCount += (uint)packet.Payload.Length;
                if (ReceptionReport?.SSRC != packet.Header.SyncSource) ReceptionReport = new ReceptionReport(packet.Header.SyncSource);
                ReceptionReport.RtpPacketReceived(packet.Header.SequenceNumber, packet.Header.Timestamp,
                    (uint)(Stopwatch.GetTimestamp() * (double)clockRate / Stopwatch.Frequency));
            }
        }
    }

    public class ReceptionReport
    {
        private uint _baseSequence, _cycles, _received, _lastTransit;
        private ushort _maxSequence;
        private double _jitter;
        private bool _started;

        public uint SSRC { get; }

        public ReceptionReport(uint ssrc) { SSRC = ssrc; }

        /// <summary>Records one packet; the arrival timestamp is in the payload's RTP clock units.</summary>
        public bool RtpPacketReceived(ushort seqNum, uint rtpTimestamp, uint arrivalTimestamp)
        {
            var transit = arrivalTimestamp - rtpTimestamp;
            if (!_started)
            {
                _started = true;
                _baseSequence = _maxSequence = seqNum;
            }
            else
            {
                var delta = (ushort)(seqNum - _maxSequence);
                if (delta > 0 && delta < 0x8000)
                {
                    if (seqNum < _maxSequence) _cycles += 0x10000;
                    _maxSequence = seqNum;
                }
                _jitter += (Math.Abs((double)(int)(transit - _lastTransit)) - _jitter) / 16;
            }
            _lastTransit = transit;
            _received++;
            return true;
        }

        /// <summary>The statistics so far: packets lost and jitter (in RTP timestamp units).</summary>
        public ReceptionReportSample GetSample(uint ntpTimestampNow)
        {
            var highest = _cycles + _maxSequence;
            var lost = Math.Max(0, (long)highest - _baseSequence + 1 - _received);
            return new ReceptionReportSample(SSRC, (int)lost, highest, (uint)_jitter);
        }
    }

    public class ReceptionReportSample
    {
        public uint SSRC;
        public int PacketsLost;
        /// <summary>Interarrival jitter in RTP timestamp units.</summary>
        public uint Jitter;

        public ReceptionReportSample(uint ssrc, int packetsLost, uint highestSeqNum, uint jitter)
        {
            SSRC = ssrc; PacketsLost = packetsLost; Jitter = jitter;
        }
    }
}
