/*
 * Parses an HEVC sequence parameter set after its two-byte NAL header. It walks profile_tier_level
 * to reach the chroma format and picture size. It keeps the profile id, chroma format, and width
 * and height in luma samples trimmed by the conformance window. Data that ends early throws from
 * BitReader.
 */
using System.Collections.Generic;

namespace ClassLibraryUno.NVT.H265
{
    public class H265
    {
        /// <summary>An HEVC sequence parameter set (ITU-T H.265 7.3.2.2), from the NAL unit with its two header bytes.</summary>
        public class SPS
        {
            public uint ProfileID;
            public uint chroma_format_idc;
            public uint uiImageWidth;
            public uint uiImageHeight;

            public SPS(List<byte> listSPS)
            {
                BitReader br = new BitReader(listSPS, 2);
                br.ReadBits(4);     // sps_video_parameter_set_id
                uint sps_max_sub_layers_minus1 = br.ReadBits(3);
                br.ReadFlag();      // sps_temporal_id_nesting_flag

                // profile_tier_level(1, sps_max_sub_layers_minus1)
                br.ReadBits(2);     // general_profile_space
                br.ReadFlag();      // general_tier_flag
                ProfileID = br.ReadBits(5);
                br.ReadBits(32);    // general_profile_compatibility_flags
                br.ReadBits(48);    // progressive, interlaced, non-packed, frame-only flags and 44 reserved bits
                br.ReadBits(8);     // general_level_idc
                // The arrays hold one entry per extra sub-layer. With sps_max_sub_layers_minus1 =
                // 0 they are empty and all sub-layer loops are skipped.
                bool[] abProfilePresent = new bool[sps_max_sub_layers_minus1];
                bool[] abLevelPresent = new bool[sps_max_sub_layers_minus1];
                for (int i = 0; i < sps_max_sub_layers_minus1; i++)
                {
                    abProfilePresent[i] = br.ReadFlag();
                    abLevelPresent[i] = br.ReadFlag();
                }
                if (sps_max_sub_layers_minus1 > 0)
                {
                    // Pads the flag pairs up to 8 entries at 2 bits each. Example: minus1 = 1
                    // skips 14 bits.
                    br.ReadBits(2 * (8 - (int)sps_max_sub_layers_minus1));  // reserved_zero_2bits
                }
                for (int i = 0; i < sps_max_sub_layers_minus1; i++)
                {
                    if (abProfilePresent[i])
                    {
                        // Sub-layer profile space (2 bits), tier (1 bit) and profile idc (5 bits).
                        br.ReadBits(8);     // sub_layer profile space, tier, profile idc
                        br.ReadBits(32);    // sub_layer_profile_compatibility_flags
                        br.ReadBits(48);    // sub_layer constraint flags
                    }
                    if (abLevelPresent[i])
                    {
                        br.ReadBits(8);     // sub_layer_level_idc
                    }
                }

                br.ReadUE();    // sps_seq_parameter_set_id
                chroma_format_idc = br.ReadUE();
                if (chroma_format_idc == 3)
                {
                    br.ReadFlag();  // separate_colour_plane_flag
                }
                uiImageWidth = br.ReadUE();     // pic_width_in_luma_samples
                uiImageHeight = br.ReadUE();    // pic_height_in_luma_samples
                if (br.ReadFlag())              // conformance_window_flag
                {
                    // For 4:2:0 and 4:2:2, window offsets count in units of 2 horizontally. Only
                    // 4:2:0 also uses 2 vertically, and 4:0:0 and 4:4:4 use 1 in both directions.
                    uint uiSubWidthC = chroma_format_idc == 1 || chroma_format_idc == 2 ? 2u : 1u;
                    uint uiSubHeightC = chroma_format_idc == 1 ? 2u : 1u;
                    uint left = br.ReadUE();
                    uint right = br.ReadUE();
                    uint top = br.ReadUE();
                    uint bottom = br.ReadUE();
                    // Example: 1920x1088 at 4:2:0 with a bottom offset of 4 becomes 1088 - 2*4 =
                    // 1080 rows.
                    uiImageWidth -= uiSubWidthC * (left + right);
                    uiImageHeight -= uiSubHeightC * (top + bottom);
                }
            }
        }
    }
}
