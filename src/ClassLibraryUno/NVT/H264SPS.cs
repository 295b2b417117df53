/*
 * Parses an H.264 sequence parameter set bit by bit through BitReader, starting after the one-byte
 * NAL header. It keeps the profile, level, chroma format, size in macroblocks and map units, and
 * cropping offsets, and discards the rest. Every field up to frame_cropping_flag is read in order
 * even when unused, because exp-Golomb fields have variable length. Data that ends early throws
 * IndexOutOfRangeException from BitReader.
 */
using System.Collections.Generic;

namespace ClassLibraryUno.NVT.H264
{
    /// <summary>An H.264 sequence parameter set (ITU-T H.264 7.3.2.1.1), from the NAL unit with its header byte.</summary>
    public class SPS
    {
        public uint profile_idc;
        public uint level_idc;
        /// <summary>
        /// Stays 1 (4:2:0) for profiles whose SPS does not carry the field.
        /// </summary>
        public uint chroma_format_idc = 1;
        public uint pic_width_in_mbs_minus1;
        public uint pic_height_in_map_units_minus1;
        public bool frame_mbs_only_flag;
        public uint frame_crop_left_offset;
        public uint frame_crop_right_offset;
        public uint frame_crop_top_offset;
        public uint frame_crop_bottom_offset;

        public SPS(List<byte> listSPS)
        {
            BitReader br = new BitReader(listSPS, 1);
            profile_idc = br.ReadBits(8);
            br.ReadBits(8);     // constraint flags
            level_idc = br.ReadBits(8);
            br.ReadUE();        // seq_parameter_set_id

            // Only these profiles carry chroma format, bit depths and scaling matrices. For any
            // other profile these fields are absent, and reading them would shift every later
            // field.
            if (profile_idc == 100 || profile_idc == 110 || profile_idc == 122 || profile_idc == 244 || profile_idc == 44 ||
                profile_idc == 83 || profile_idc == 86 || profile_idc == 118 || profile_idc == 128 || profile_idc == 138 ||
                profile_idc == 139 || profile_idc == 134 || profile_idc == 135)
            {
                chroma_format_idc = br.ReadUE();
                if (chroma_format_idc == 3)
                {
                    br.ReadFlag();  // separate_colour_plane_flag
                }
                br.ReadUE();        // bit_depth_luma_minus8
                br.ReadUE();        // bit_depth_chroma_minus8
                br.ReadFlag();      // qpprime_y_zero_transform_bypass_flag
                if (br.ReadFlag())  // seq_scaling_matrix_present_flag
                {
                    // There are 8 lists, or 12 for 4:4:4. The first six are 4x4 lists of 16
                    // entries, the rest 8x8 lists of 64.
                    for (int i = 0; i < (chroma_format_idc != 3 ? 8 : 12); i++)
                    {
                        if (br.ReadFlag())
                        {
                            SkipScalingList(br, i < 6 ? 16 : 64);
                        }
                    }
                }
            }

            br.ReadUE();    // log2_max_frame_num_minus4
            uint pic_order_cnt_type = br.ReadUE();
            // Type 2 carries no further fields here.
            if (pic_order_cnt_type == 0)
            {
                br.ReadUE();    // log2_max_pic_order_cnt_lsb_minus4
            }
            else if (pic_order_cnt_type == 1)
            {
                br.ReadFlag();  // delta_pic_order_always_zero_flag
                br.ReadSE();    // offset_for_non_ref_pic
                br.ReadSE();    // offset_for_top_to_bottom_field
                uint num_ref_frames_in_pic_order_cnt_cycle = br.ReadUE();
                // The loop count comes from the stream itself. An oversized count runs until
                // BitReader throws at the end of the data.
                for (uint i = 0; i < num_ref_frames_in_pic_order_cnt_cycle; i++)
                {
                    br.ReadSE();
                }
            }
            br.ReadUE();    // max_num_ref_frames
            br.ReadFlag();  // gaps_in_frame_num_value_allowed_flag
            // Both values are kept as coded, minus one. Example: 119 means 120 macroblocks, that
            // is 1920 luma samples.
            pic_width_in_mbs_minus1 = br.ReadUE();
            pic_height_in_map_units_minus1 = br.ReadUE();
            frame_mbs_only_flag = br.ReadFlag();
            // When this flag is false, map units are field pairs, so the frame height is twice the
            // coded map-unit count.
            if (!frame_mbs_only_flag)
            {
                br.ReadFlag();  // mb_adaptive_frame_field_flag
            }
            br.ReadFlag();      // direct_8x8_inference_flag
            // The offsets stay 0 when cropping is absent.
            if (br.ReadFlag())  // frame_cropping_flag
            {
                frame_crop_left_offset = br.ReadUE();
                frame_crop_right_offset = br.ReadUE();
                frame_crop_top_offset = br.ReadUE();
                frame_crop_bottom_offset = br.ReadUE();
            }
        }

        static void SkipScalingList(BitReader br, int iSize)
        {
            // Reads delta_scale values only to move the cursor past the list. A next scale of 0
            // ends the list early. Example: a first delta of -8 gives (8 - 8 + 256) % 256 = 0, so
            // only one value is read.
            int iLastScale = 8;
            int iNextScale = 8;
            for (int j = 0; j < iSize && iNextScale != 0; j++)
            {
                iNextScale = (iLastScale + br.ReadSE() + 256) % 256;
                iLastScale = iNextScale == 0 ? iLastScale : iNextScale;
            }
        }
    }
}
