/*
 * Rebuilds complete baseline JPEG files from RTP/JPEG payloads, one frame at a time. AddPacket
 * reads each payload's main header. A fragment offset of 0 starts a frame and sets its
 * quantization tables, which are either carried in the packet or computed from Q. Scan bytes are
 * appended only while each fragment's offset matches the bytes collected so far. When the marker
 * bit arrives, BuildJFIF writes DQT, SOF0, DHT, an optional DRI and SOS in front of the collected
 * scan. The scan buffer, the current tables and the validity flag carry over between calls, so one
 * frame's packets must arrive in order.
 */
using System;
using System.Collections.Generic;

namespace ClassLibraryUno.NVT
{
    /// <summary>Joins the fragments of an RTP/JPEG frame (RFC 2435) and rebuilds the whole JFIF file at the marker bit.</summary>
    public class RTPJPEG
    {
        // Quantization tables of RFC 2435 Appendix A, in zigzag order.
        static readonly byte[] abLumaQuantizer =
        {
            16, 11, 12, 14, 12, 10, 16, 14, 13, 14, 18, 17, 16, 19, 24, 40,
            26, 24, 22, 22, 24, 49, 35, 37, 29, 40, 58, 51, 61, 60, 57, 51,
            56, 55, 64, 72, 92, 78, 64, 68, 87, 69, 55, 56, 80, 109, 81, 87,
            95, 98, 103, 104, 103, 62, 77, 113, 121, 112, 100, 120, 92, 101, 103, 99
        };
        static readonly byte[] abChromaQuantizer =
        {
            17, 18, 18, 24, 21, 24, 47, 26, 26, 47, 99, 66, 56, 66, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99
        };

        // The Huffman tables of ITU-T T.81 Annex K.3: code counts by length, then the symbols.
        static readonly byte[] abLumDCCodeLens = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        static readonly byte[] abChmDCCodeLens = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        static readonly byte[] abDCSymbols = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] abLumACCodeLens = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        static readonly byte[] abLumACSymbols =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
            0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0,
            0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49,
            0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69,
            0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7,
            0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5,
            0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa
        };
        static readonly byte[] abChmACCodeLens = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        static readonly byte[] abChmACSymbols =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
            0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0,
            0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48,
            0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68,
            0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5,
            0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3,
            0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa
        };

        /// <summary>
        /// Scan bytes of the frame being assembled; its Count is the fragment offset the next
        /// packet must carry.
        /// </summary>
        readonly List<byte> listScan = new List<byte>();
        /// <summary>
        /// Concatenated 64-byte tables of the current frame; BuildJFIF writes one DQT segment per
        /// 64 bytes.
        /// </summary>
        byte[] abQuantizationTables;
        /// <summary>
        /// In-band tables keyed by their Q value (128 to 255), so a later frame that sends a table
        /// length of 0 can reuse them.
        /// </summary>
        readonly Dictionary<int, byte[]> dictQuantizationTables = new Dictionary<int, byte[]>();
        /// <summary>
        /// True from an offset-0 fragment until the marker or a gap; while false, every fragment is
        /// rejected.
        /// </summary>
        bool bFrameValid;

        /// <summary>Adds one RTP payload; returns the whole JPEG file when the marker bit ends a complete frame, else null.</summary>
        public byte[] AddPacket(byte[] abPayload, bool bMarker)
        {
            // Main header: byte 0 is not read, bytes 1-3 hold a 24-bit big-endian offset, 4 the
            // type, 5 Q, and 6 and 7 the size in 8-pixel blocks, e.g. 80 gives 640.
            int iFragmentOffset = (abPayload[1] << 16) | (abPayload[2] << 8) | abPayload[3];
            int iType = abPayload[4];
            int iQ = abPayload[5];
            int iWidth = abPayload[6] * 8;
            int iHeight = abPayload[7] * 8;
            int iOffset = 8;
            int iRestartInterval = 0;
            // Types 64 to 127 add a 4-byte restart marker header after the 8-byte main header; its
            // first two bytes are the restart interval.
            if (iType >= 64 && iType <= 127)
            {
                iRestartInterval = (abPayload[8] << 8) | abPayload[9];
                iOffset += 4;
            }

            // Only the first fragment carries the table information, and it discards any partly
            // assembled earlier frame.
            if (iFragmentOffset == 0)
            {
                listScan.Clear();
                bFrameValid = true;
                // Q of 128 or more: a 4-byte quantization header precedes the scan, with the table
                // length at bytes 2-3; e.g. a length of 128 holds two tables and the scan starts
                // 132 bytes further on. If no tables were ever stored for this Q, the empty array
                // makes BuildJFIF write no DQT.
                if (iQ >= 128)
                {
                    int iLength = (abPayload[iOffset + 2] << 8) | abPayload[iOffset + 3];
                    if (iLength > 0)
                    {
                        dictQuantizationTables[iQ] = abPayload[(iOffset + 4)..(iOffset + 4 + iLength)];
                    }
                    // A length of 0: the tables that were sent before with this Q (RFC 2435 3.1.8).
                    abQuantizationTables = dictQuantizationTables.GetValueOrDefault(iQ, Array.Empty<byte>());
                    iOffset += 4 + iLength;
                }
                else
                {
                    // Below 128 the tables are scaled from the fixed tables, so nothing precedes
                    // the scan.
                    abQuantizationTables = MakeTables(iQ);
                }
            }

            // E.g. with 1000 bytes collected the next fragment must have offset 1000; anything
            // else, or any fragment after a rejected one, waits for the next offset 0.
            if (!bFrameValid || iFragmentOffset != listScan.Count)
            {
                // A fragment is missing: the frame is dropped.
                bFrameValid = false;
                return null;
            }
            // Everything after the main header and any restart or quantization header is scan
            // data.
            listScan.AddRange(new ArraySegment<byte>(abPayload, iOffset, abPayload.Length - iOffset));

            if (!bMarker)
            {
                return null;
            }
            // Cleared so fragments arriving after the marker are rejected until a new frame starts
            // at offset 0.
            bFrameValid = false;
            // The 0x3F mask removes the restart flag, so type 65 is built like type 1.
            return BuildJFIF(iType & 0x3F, iWidth, iHeight, iRestartInterval);
        }

        /// <summary>The luma and chroma tables for a Q factor of 1 to 99 (RFC 2435 4.2).</summary>
        static byte[] MakeTables(int iQ)
        {
            // Q outside 1 to 99 is clamped, so 0 acts as 1 (scale 5000). Q 75 gives scale 200 -
            // 150 = 50, and an entry of 16 becomes (16 * 50 + 50) / 100 = 8; Q 25 gives scale 5000
            // / 25 = 200, and 16 becomes 32.
            int iFactor = Math.Clamp(iQ, 1, 99);
            int iScale = iFactor < 50 ? 5000 / iFactor : 200 - iFactor * 2;
            // Luma table in bytes 0-63, chroma table in bytes 64-127; each result is clamped to
            // 1..255 so it fits a byte and is never 0.
            byte[] abTables = new byte[128];
            for (int i = 0; i < 64; i++)
            {
                abTables[i] = (byte)Math.Clamp((abLumaQuantizer[i] * iScale + 50) / 100, 1, 255);
                abTables[i + 64] = (byte)Math.Clamp((abChromaQuantizer[i] * iScale + 50) / 100, 1, 255);
            }
            return abTables;
        }

        /// <summary>
        /// Writes segments in the order a baseline decoder needs them: SOI, DQT, SOF0, four DHT,
        /// optional DRI, SOS, the scan, then EOI.
        /// </summary>
        byte[] BuildJFIF(int iType, int iWidth, int iHeight, int iRestartInterval)
        {
            List<byte> listJPEG = new List<byte> { 0xFF, 0xD8 };
            // 128 bytes give two tables, 64 give one, and an empty array gives none.
            int iTableCount = abQuantizationTables.Length / 64;
            for (int i = 0; i < iTableCount; i++)
            {
                // Length 67 = 2 length bytes + 1 precision/ID byte + 64 entries; the ID byte is
                // the table index with 8-bit precision.
                listJPEG.AddRange(new byte[] { 0xFF, 0xDB, 0, 67, (byte)i });
                listJPEG.AddRange(new ArraySegment<byte>(abQuantizationTables, i * 64, 64));
            }

            // Chroma components use table 1 only when two tables exist, else they share the luma
            // table.
            byte byteChromaTable = (byte)(iTableCount > 1 ? 1 : 0);
            // SOF0 with 8-bit precision, big-endian height and width, and three components; luma
            // is sampled 2x1 for type 0 and 2x2 otherwise, chroma 1x1.
            listJPEG.AddRange(new byte[]
            {
                0xFF, 0xC0, 0, 17, 8, (byte)(iHeight >> 8), (byte)iHeight, (byte)(iWidth >> 8), (byte)iWidth, 3,
                1, (byte)(iType == 0 ? 0x21 : 0x22), 0,
                2, 0x11, byteChromaTable,
                3, 0x11, byteChromaTable
            });

            // The class/ID byte puts the class (0 DC, 1 AC) in the high nibble and the table ID in
            // the low one; IDs 0 and 1 match the selectors in SOS.
            AddHuffmanTable(listJPEG, 0x00, abLumDCCodeLens, abDCSymbols);
            AddHuffmanTable(listJPEG, 0x10, abLumACCodeLens, abLumACSymbols);
            AddHuffmanTable(listJPEG, 0x01, abChmDCCodeLens, abDCSymbols);
            AddHuffmanTable(listJPEG, 0x11, abChmACCodeLens, abChmACSymbols);

            if (iRestartInterval > 0)
            {
                // DRI is written only when the payload carried a restart interval.
                listJPEG.AddRange(new byte[] { 0xFF, 0xDD, 0, 4, (byte)(iRestartInterval >> 8), (byte)iRestartInterval });
            }

            // SOS selects DC/AC tables 0 for component 1 and tables 1 for components 2 and 3, with
            // spectral range 0-63.
            listJPEG.AddRange(new byte[] { 0xFF, 0xDA, 0, 12, 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0 });
            listJPEG.AddRange(listScan);
            // EOI is appended unless the scan already ends with FF D9, so it never appears twice.
            if (listScan.Count < 2 || listScan[listScan.Count - 2] != 0xFF || listScan[listScan.Count - 1] != 0xD9)
            {
                listJPEG.AddRange(new byte[] { 0xFF, 0xD9 });
            }
            return listJPEG.ToArray();
        }

        static void AddHuffmanTable(List<byte> listJPEG, byte byteClassAndID, byte[] abCodeLens, byte[] abSymbols)
        {
            // Segment length counts the 2 length bytes, the class/ID byte, 16 counts and the
            // symbols, e.g. 3 + 16 + 12 = 31 for a DC table.
            int iLength = 3 + abCodeLens.Length + abSymbols.Length;
            listJPEG.AddRange(new byte[] { 0xFF, 0xC4, (byte)(iLength >> 8), (byte)iLength, byteClassAndID });
            listJPEG.AddRange(abCodeLens);
            listJPEG.AddRange(abSymbols);
        }
    }
}
