/*
 * Turns RTP audio payloads into data a player can use. ReadAudioSpecificConfig reads the sample
 * rate and channel count from the SDP's hex config. SplitAccessUnits cuts an AAC payload into its
 * access units using the AU header section at its front. DecodeG711 expands each G.711 byte into
 * one 16-bit sample through MuLawToLinear or ALawToLinear. Apart from the fixed frequency table,
 * the methods share no state and may be called in any order.
 */
using System.Collections.Generic;

namespace ClassLibraryUno.NVT
{
    /// <summary>RTP audio payloads: AAC access units (RFC 3640) and G.711 (ITU-T G.711) to 16-bit PCM.</summary>
    public static class RTPAudio
    {
        /// <summary>
        /// Indexed by the 4-bit sampling frequency index. Only 0 to 12 have entries, so an index of
        /// 13 or 14 throws IndexOutOfRangeException.
        /// </summary>
        static readonly int[] aiAACSamplingFrequencies = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

        /// <summary>Reads an AudioSpecificConfig (ISO/IEC 14496-3 1.6.2.1) given as hex in the SDP's fmtp config.</summary>
        public static HEAACwf ReadAudioSpecificConfig(string sConfigHex)
        {
            List<byte> listConfig = new List<byte>(System.Convert.FromHexString(sConfigHex));
            // The config is not a NAL unit, so no emulation-prevention bytes are removed.
            BitReader br = new BitReader(listConfig, 0, false);
            uint uiObjectType = br.ReadBits(5);
            // Object type 31 is an escape: 6 more bits hold the extended type, and they are read
            // only to skip them.
            if (uiObjectType == 31)
            {
                br.ReadBits(6);
            }
            uint uiFrequencyIndex = br.ReadBits(4);
            HEAACwf heaacwf = new HEAACwf();
            // Index 15 means the rate follows explicitly in 24 bits. Example: config "1210" is the
            // bits 00010 0100 0010, giving object type 2, index 4 (44100 Hz) and 2 channels.
            heaacwf.wfInfo.wfx.SamplesPerSec = uiFrequencyIndex == 15 ? (int)br.ReadBits(24) : aiAACSamplingFrequencies[uiFrequencyIndex];
            heaacwf.wfInfo.wfx.Channels = (int)br.ReadBits(4);
            return heaacwf;
        }

        /// <summary>Splits an RFC 3640 payload into its access units by the AU headers.</summary>
        public static List<byte[]> SplitAccessUnits(byte[] abPayload, int iSizeLength, int iIndexLength, int iIndexDeltaLength)
        {
            List<byte[]> listAUs = new List<byte[]>();
            // The first two bytes give the AU-headers length in bits, big-endian. A payload
            // shorter than two bytes throws here.
            int iHeadersBits = (abPayload[0] << 8) | abPayload[1];
            BitReader br = new BitReader(new List<byte>(abPayload), 2, false);
            List<int> listSizes = new List<int>();
            // The first header carries an index of iIndexLength bits and each later one a delta of
            // iIndexDeltaLength bits. Example: size length 13, index length 3 and a 16-bit header
            // section give exactly one AU size.
            for (int iBits = 0; iBits + iSizeLength <= iHeadersBits;)
            {
                int iIndexBits = listSizes.Count == 0 ? iIndexLength : iIndexDeltaLength;
                listSizes.Add((int)br.ReadBits(iSizeLength));
                br.ReadBits(iIndexBits);
                iBits += iSizeLength + iIndexBits;
            }
            // Rounds the header bits up to whole bytes. Example: 16 bits puts the first AU at
            // offset 4.
            int iOffset = 2 + (iHeadersBits + 7) / 8;
            foreach (int iSize in listSizes)
            {
                // An AU that runs past the payload ends the list. The AUs before it are still
                // returned.
                if (iOffset + iSize > abPayload.Length)
                {
                    break;
                }
                listAUs.Add(abPayload[iOffset..(iOffset + iSize)]);
                iOffset += iSize;
            }
            return listAUs;
        }

        public static short MuLawToLinear(byte byteMuLaw)
        {
            // Mu-law bytes are stored inverted. Each segment adds the 0x84 bias and is shifted by
            // its exponent, then the bias is taken off again. Example: 0xFF decodes to 0, and 0x00
            // to -32124.
            int iCode = ~byteMuLaw & 0xFF;
            int iMagnitude = (((iCode & 0x0F) << 3) + 0x84) << ((iCode & 0x70) >> 4);
            return (short)((iCode & 0x80) != 0 ? 0x84 - iMagnitude : iMagnitude - 0x84);
        }

        public static short ALawToLinear(byte byteALaw)
        {
            // A-law flips its even bits, so XOR 0x55 restores the code. Here a set top bit gives a
            // positive sample. Example: 0xD5 gives segment 0, magnitude 8, result +8.
            int iCode = byteALaw ^ 0x55;
            int iSegment = (iCode & 0x70) >> 4;
            int iMagnitude = ((iCode & 0x0F) << 4) + (iSegment == 0 ? 8 : 0x108);
            if (iSegment > 1)
            {
                iMagnitude <<= iSegment - 1;
            }
            return (short)((iCode & 0x80) != 0 ? iMagnitude : -iMagnitude);
        }

        /// <summary>Decodes G.711 bytes to 16-bit little-endian linear PCM.</summary>
        public static byte[] DecodeG711(byte[] abPayload, bool bMuLaw)
        {
            // Two output bytes per input byte, low byte first.
            byte[] abPCM = new byte[abPayload.Length * 2];
            for (int i = 0; i < abPayload.Length; i++)
            {
                short sSample = bMuLaw ? MuLawToLinear(abPayload[i]) : ALawToLinear(abPayload[i]);
                abPCM[2 * i] = (byte)sSample;
                abPCM[2 * i + 1] = (byte)(sSample >> 8);
            }
            return abPCM;
        }
    }
}
