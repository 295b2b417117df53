/*
 * Copies a byte list from a start offset into a private buffer, optionally dropping
 * emulation-prevention bytes. It then reads that buffer most significant bit first through one
 * cursor that only moves forward. Callers must therefore read fields in the exact order of the
 * syntax they parse.
 */
using System;
using System.Collections.Generic;

namespace ClassLibraryUno.NVT
{
    /// <summary>Reads bits, and exp-Golomb codes of a NAL unit's RBSP (emulation-prevention bytes removed).</summary>
    public class BitReader
    {
        readonly List<byte> listRBSP = new List<byte>();
        int iBit;

        public BitReader(List<byte> listNAL, int iStartByte, bool bRemoveEmulationPrevention = true)
        {
            int iZeros = 0;
            for (int i = iStartByte; i < listNAL.Count; i++)
            {
                // A 3 that follows two zero bytes is dropped and the zero count restarts. Example:
                // 00 00 03 01 becomes 00 00 01.
                if (bRemoveEmulationPrevention && iZeros >= 2 && listNAL[i] == 3)
                {
                    iZeros = 0;
                    continue;
                }
                iZeros = listNAL[i] == 0 ? iZeros + 1 : 0;
                listRBSP.Add(listNAL[i]);
            }
        }

        public uint ReadBits(int iCount)
        {
            uint ui = 0;
            for (int i = 0; i < iCount; i++, iBit++)
            {
                if (iBit / 8 >= listRBSP.Count)
                {
                    // Any read past the end throws, whatever the caller is parsing.
                    throw new IndexOutOfRangeException("SPS ends before its fields");
                }
                ui = (ui << 1) | (uint)((listRBSP[iBit / 8] >> (7 - iBit % 8)) & 1);
            }
            return ui;
        }

        public bool ReadFlag()
        {
            return ReadBits(1) == 1;
        }

        public uint ReadUE()
        {
            int iLeadingZeros = 0;
            while (ReadBits(1) == 0)
            {
                iLeadingZeros++;
            }
            // n leading zeros are followed by n value bits. Example: 00101 gives 3 + 1 = 4, and a
            // single 1 bit gives 0.
            return (uint)((1L << iLeadingZeros) - 1 + ReadBits(iLeadingZeros));
        }

        public int ReadSE()
        {
            uint ui = ReadUE();
            // Odd codes map to positive values and even codes to negative ones. Example: 1 gives
            // 1, 2 gives -1, 3 gives 2.
            return (ui & 1) == 1 ? (int)((ui + 1) / 2) : -(int)(ui / 2);
        }
    }
}
