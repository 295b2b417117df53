/*
 * Keeps the per-source counters an RTP receiver needs for receiver reports and for turning RTP
 * time stamps into playback ticks. Update runs for every packet. On the first call it records the
 * SSRC, base sequence number and base tick. After that it extends the 16-bit sequence number with
 * a cycle count, smooths interarrival jitter and unwraps the 32-bit time stamp.
 * CreateReceiverReport reads these counters and records the current expected and received counts,
 * so each report's fraction lost covers only the interval since the previous report.
 */
using System;
using System.Collections.Generic;

namespace ClassLibraryUno.NVT
{
    /// <summary>What an RTP receiver keeps of one source for its receiver reports (RFC 3550 6.4.1, A.1, A.3, A.8).</summary>
    public class RTPStatistics
    {
        uint uiSSRC;
        ushort usMaxSeq;
        /// <summary>
        /// Multiples of 65536, one per sequence number wrap; added to usMaxSeq it gives the
        /// extended highest sequence number.
        /// </summary>
        uint uiCycles;
        uint uiBaseSeq;
        uint uiReceived;
        /// <summary>
        /// Expected and received counts at the previous report, giving the per-interval loss.
        /// </summary>
        uint uiExpectedPrior;
        uint uiReceivedPrior;
        double dJitter;
        long lTransitPrevious;
        bool bStarted;

        // Time stamps unwrapped to 100 ns ticks from the first packet on.
        uint uiLastTimeStamp;
        long lExtendedTimeStamp;
        ulong ulBaseTick;

        /// <summary>Records a packet and returns its time stamp in 100 ns ticks.</summary>
        public ulong Update(ushort usSeq, uint uiTimeStamp, uint uiSSRC, int iClockRate, DateTime dtArrival, ulong ulBaseTickIfFirst)
        {
            // Arrival time converted into the same clock units as the RTP time stamp, so transit
            // differences can be compared directly.
            long lArrival = (long)(dtArrival.Ticks / (double)TimeSpan.TicksPerSecond * iClockRate);
            if (!bStarted)
            {
                bStarted = true;
                this.uiSSRC = uiSSRC;
                uiBaseSeq = usSeq;
                usMaxSeq = usSeq;
                uiLastTimeStamp = uiTimeStamp;
                ulBaseTick = ulBaseTickIfFirst;
                lTransitPrevious = lArrival - uiTimeStamp;
            }
            else
            {
                ushort usDelta = (ushort)(usSeq - usMaxSeq);
                // A forward step of less than half the sequence space counts as new; a smaller
                // number then means a wrap, e.g. 65535 followed by 2. Older or reordered packets
                // leave the maximum unchanged.
                if (usDelta < 0x8000)
                {
                    if (usSeq < usMaxSeq)
                    {
                        uiCycles += 65536;
                    }
                    usMaxSeq = usSeq;
                }
                long lTransit = lArrival - uiTimeStamp;
                // Interarrival jitter moves one sixteenth of the way toward each new transit
                // difference.
                dJitter += (Math.Abs(lTransit - lTransitPrevious) - dJitter) / 16;
                lTransitPrevious = lTransit;
                // The 32-bit difference read as signed, so a wrap from 0xFFFFFF00 to 0x00000100
                // adds 512 rather than a huge jump.
                lExtendedTimeStamp += (int)(uiTimeStamp - uiLastTimeStamp);
                uiLastTimeStamp = uiTimeStamp;
            }
            uiReceived++;
            // E.g. with a 90000 Hz clock, an extended value of 90000 adds 10,000,000 ticks (1 s)
            // to the base. A negative extended value counts as 0, and a clock rate of 0 is treated
            // as 1 so the division cannot throw.
            return ulBaseTick + (ulong)(Math.Max(0, lExtendedTimeStamp) * TimeSpan.TicksPerSecond / Math.Max(1, iClockRate));
        }

        /// <summary>A receiver report (PT 201) with one report block about this source.</summary>
        public List<byte> CreateReceiverReport(uint uiOwnSSRC, uint uiLastSR, uint uiDelaySinceLastSR)
        {
            uint uiExtendedMax = uiCycles + usMaxSeq;
            // Expected count is the extended highest sequence number minus the first one, plus 1.
            long lExpected = uiExtendedMax - uiBaseSeq + 1;
            long lLost = Math.Clamp(lExpected - uiReceived, -0x800000, 0x7FFFFF);
            long lExpectedInterval = lExpected - uiExpectedPrior;
            long lLostInterval = lExpectedInterval - (uiReceived - uiReceivedPrior);
            uiExpectedPrior = (uint)lExpected;
            uiReceivedPrior = uiReceived;
            // Lost in the interval times 256 over expected in the interval, e.g. 5 lost of 100
            // gives 12; no loss, or duplicates, gives 0.
            byte byteFraction = (byte)(lExpectedInterval == 0 || lLostInterval <= 0 ? 0 : (lLostInterval << 8) / lExpectedInterval);

            // Version 2 with report count 1, packet type 201, and length 7: the report is 8 32-bit
            // words and the field holds words minus one.
            List<byte> listReport = new List<byte> { 0x81, 201, 0, 7 };
            AddUInt(listReport, uiOwnSSRC);
            AddUInt(listReport, uiSSRC);
            AddUInt(listReport, ((uint)byteFraction << 24) | ((uint)lLost & 0xFFFFFF));
            AddUInt(listReport, uiExtendedMax);
            AddUInt(listReport, (uint)dJitter);
            AddUInt(listReport, uiLastSR);
            AddUInt(listReport, uiDelaySinceLastSR);
            return listReport;
        }

        static void AddUInt(List<byte> list, uint ui)
        {
            list.AddRange(new byte[] { (byte)(ui >> 24), (byte)(ui >> 16), (byte)(ui >> 8), (byte)ui });
        }
    }
}
