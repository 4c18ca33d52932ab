/*
 * Describes the binary header layout of volumetric video frames: enums for the mode and type
 * codes, and structs that each read one header section out of a received byte array. Each section
 * struct is created with its constructor, which allocates its field arrays. Its parse method then
 * copies consecutive 4-byte values out of the message, starting at a read offset passed by
 * reference, and moves that offset past what it read. A caller parses a frame by passing the same
 * offset through the section parsers in the order the sections appear in the message, so a wrong
 * order or a skipped section shifts every later read. The two composite structs group the sections
 * used by each send mode.
 */
using System;

namespace VALTEZA.VolumetricVideo
{
    class ProtocolHeaders
    {
        /// <summary>
        /// The second member has no explicit value and so takes 1, following the explicit 0.
        /// </summary>
        public enum surface_data_send_mode
        {
            OCCUPIED_TSDF_GEOMETRY_AND_OCCUPIED_TEXTURE_BLOCKS = 0,
            VOLUMETRIC_MESH_GEOMETRY_AND_OCCUPIED_TEXTURE_BLOCKS
        }

        /// <summary>
        /// These values are compared as plain integers read from the header, so each mode keeps an
        /// explicit number.
        /// </summary>
        public enum IndexCompressionMode
        {
            NONE = 0,
            LZ4_ONLY = 1,
            DELTA_AND_LZ4 = 2,
            MESHOPT_INDEX_COMPRESSION_AND_LZ4 = 3,

            /// <summary>
            /// Takes the next value, 4, and counts the modes above it rather than naming a mode of
            /// its own.
            /// </summary>
            NUM_INDEX_COMPRESSION_MODES,
        };

        public enum calibration_type_t
        {
            NONE = 0,
            EXTRINSIC_MAT_PLUS_FOCAL_LENGTH_AND_PRINCIPAL_POINT_VECTOR = 1,
        };

        public enum geometry_type_t
        {
            NONE = 0,
            OCCUPIED_QUANTIZED_TSDF_BLOCKS_8x4x4_8BIT_UNSIGNED = 1,
            VOLUMETRIC_MESH_POSITIONS_32F = 2,
        };

        public enum pose_type_t
        {
            NONE = 0,
            K4ABT_SKELETONS = 1,
        };

        /// <summary>
        /// Holds plain value fields rather than arrays, so unlike the section structs below, a
        /// default instance is usable without a constructor.
        /// </summary>
        public struct general_frame_header_t
        {
            public byte magic;
            public Int32 num_recorded_frames;
            public Int32 package_sizes_payload_offset;
            public Int32 package_sizes_payload_length;
            public Int32 unused;
        }

        /// <summary>
        /// Every field is an array because Buffer.BlockCopy copies only between arrays of primitive
        /// types, so each scalar is a one-element array read as field[0]. A default instance leaves
        /// these arrays null and BlockCopy into it throws, so create it with the constructor. The
        /// parse method writes only into the arrays and never reassigns a field, so a copy of the
        /// struct shares the same arrays.
        /// </summary>
        public struct general_surface_data_header_info_t
        {
            public Int32[] surface_data_send_mode_type;
            public Int32[] calibration_type;
            public Int32[] geometry_type;
            public Int32[] texture_type;
            public Int32[] pose_type;
            public float[] vol_to_world_transform;

            /// <summary>
            /// Allocates one slot per scalar code and 16 floats for the 4x4 transform; the sizes
            /// are fixed whatever num_buffers is.
            /// </summary>
            public general_surface_data_header_info_t(int num_buffers)
            {
                surface_data_send_mode_type = new Int32[1];
                calibration_type = new Int32[1];
                geometry_type = new Int32[1];
                texture_type = new Int32[1];
                pose_type = new Int32[1];
                vol_to_world_transform = new float[16];
            }

            /// <summary>
            /// Reads five Int32 codes and then 16 floats: 5*4 + 16*4 = 84 bytes, so an offset of 0
            /// ends at 84. BlockCopy reinterprets the bytes in the machine's native byte order. It
            /// throws ArgumentException when too few bytes remain, and by then the offset has
            /// already moved past every field read before the failing one.
            /// </summary>
            public void parse_general_header_info(ref byte[] message, ref int current_message_read_offset)
            {
                Buffer.BlockCopy(message, current_message_read_offset, this.surface_data_send_mode_type, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.calibration_type, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.geometry_type, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.texture_type, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.pose_type, 0, 4);
                current_message_read_offset += 4;
                // The 16 floats keep the order in which they appear in the message; no row or
                // column reordering happens here.
                Buffer.BlockCopy(message, current_message_read_offset, this.vol_to_world_transform, 0, 4 * 16);
                current_message_read_offset += 4 * 16;
            }
        }

        public struct calibration_info_t
        {
            public Int32[] num_rgbd_cameras;
            public Int32[] compression_mode;

            public Int32[] calibration_payload_offset;
            public Int32[] calibration_payload_length;

            public calibration_info_t(int num_buffers)
            {
                num_rgbd_cameras = new Int32[1];
                compression_mode = new Int32[1];
                calibration_payload_offset = new Int32[1];
                calibration_payload_length = new Int32[1];
            }

            /// <summary>
            /// Reads four Int32 values, 16 bytes in all. The payload offset and length are stored
            /// as read, and nothing here checks them against the message size.
            /// </summary>
            public void parse_calibration_info_for_header(ref byte[] message, ref int current_message_read_offset)
            {
                Buffer.BlockCopy(message, current_message_read_offset, this.num_rgbd_cameras, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.compression_mode, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.calibration_payload_offset, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.calibration_payload_length, 0, 4);
                current_message_read_offset += 4;
            }
        }

        /// <summary>
        /// tsdf_volume_res holds three Int32 values, one per axis slot; the other fields hold one
        /// value each.
        /// </summary>
        public struct occupied_tsdf_geometry_info_t
        {
            public Int32[] tsdf_volume_res;
            public Int32[] num_occupied_bricks;
            public Int32[] compression_mode;
            public Int32[] payload_offset;
            public Int32[] payload_length;

            public occupied_tsdf_geometry_info_t(int num_buffers)
            {
                tsdf_volume_res = new Int32[3];
                num_occupied_bricks = new Int32[1];
                compression_mode = new Int32[1];
                payload_offset = new Int32[1];
                payload_length = new Int32[1];
            }

            /// <summary>
            /// Reads 3*4 + 4*4 = 28 bytes, so an offset of 84 becomes 112.
            /// </summary>
            public void parse_occupied_tsdf_block_geometry_info_header(ref byte[] message, ref int current_message_read_offset)
            {
                Buffer.BlockCopy(message, current_message_read_offset, this.tsdf_volume_res, 0, 4 * 3);
                current_message_read_offset += 4 * 3;
                Buffer.BlockCopy(message, current_message_read_offset, this.num_occupied_bricks, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.compression_mode, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.payload_offset, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.payload_length, 0, 4);
                current_message_read_offset += 4;
            }
        }

        /// <summary>
        /// Thirteen Int32 fields in three groups: counts with the index buffer, then the position
        /// buffer, then the UV buffer. Each buffer group gives its own compression mode, payload
        /// offset and payload length.
        /// </summary>
        public struct fully_encoded_triangles_pos3x32f_uv2x32f_geometry_info_t
        {
            public Int32[] num_vertices;
            public Int32[] num_indices;
            public Int32[] index_compression_mode;
            public Int32[] index_payload_offset;
            public Int32[] index_payload_length;

            public Int32[] position_compression_mode;
            public Int32[] position_encoding_mode; // 0 :: 32-bit floating point, 1 :: triangle 16-bit 2D interleaved plane atlas, 2 :: triangle 16-bit arbitrary plane mapping
            public Int32[] position_buffer_payload_offset;
            public Int32[] position_buffer_payload_length;

            public Int32[] uv_compression_mode;
            public Int32[] uv_encoding_mode; // 0 :: 32-bit floating point, 1 :: triangle 16-bit 2D interleaved plane atlas, 2 :: triangle 16-bit arbitrary plane mapping
            public Int32[] uv_buffer_payload_offset;
            public Int32[] uv_buffer_payload_length;

            public fully_encoded_triangles_pos3x32f_uv2x32f_geometry_info_t(int num_buffers)
            {
                num_vertices = new Int32[1];
                num_indices = new Int32[1];
                index_compression_mode = new Int32[1];
                index_payload_offset = new Int32[1];
                index_payload_length = new Int32[1];

                position_compression_mode = new Int32[1];
                position_encoding_mode = new Int32[1];
                position_buffer_payload_offset = new Int32[1];
                position_buffer_payload_length = new Int32[1];

                uv_compression_mode = new Int32[1];
                uv_encoding_mode = new Int32[1];
                uv_buffer_payload_offset = new Int32[1];
                uv_buffer_payload_length = new Int32[1];
            }

            /// <summary>
            /// Reads the thirteen Int32 values in declaration order, 13*4 = 52 bytes. The groups
            /// must follow this order in the message because each read starts where the last ended.
            /// </summary>
            public void parse_fully_encoded_triangle_geometry_info_header(ref byte[] message, ref int current_message_read_offset)
            {
                Buffer.BlockCopy(message, current_message_read_offset, this.num_vertices, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.num_indices, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.index_compression_mode, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.index_payload_offset, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.index_payload_length, 0, 4);
                current_message_read_offset += 4;

                Buffer.BlockCopy(message, current_message_read_offset, this.position_compression_mode, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.position_encoding_mode, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.position_buffer_payload_offset, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.position_buffer_payload_length, 0, 4);
                current_message_read_offset += 4;
                
                Buffer.BlockCopy(message, current_message_read_offset, this.uv_compression_mode, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.uv_encoding_mode, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.uv_buffer_payload_offset, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.uv_buffer_payload_length, 0, 4);
                current_message_read_offset += 4;
            }
        }

        /// <summary>
        /// texture_resolution holds two Int32 values, and texture_lod_scaling is a float array
        /// filled by the same raw byte copy as the integer fields.
        /// </summary>
        public struct occupied_color_block_texture_info_t
        {
            public Int32[] texture_resolution;
            public Int32[] num_occupied_tiles;

            public Int32[] color_data_compression_mode;
            public Int32[] color_data_payload_offset;
            public Int32[] color_data_payload_length;

            public Int32[] block_index_data_compression_mode;
            public Int32[] block_index_data_payload_offset;
            public Int32[] block_index_data_payload_length;

            public float[] texture_lod_scaling;

            public occupied_color_block_texture_info_t(int num_buffers)
            {
                texture_resolution = new Int32[2];
                num_occupied_tiles = new Int32[1];

                color_data_compression_mode = new Int32[1];
                color_data_payload_offset = new Int32[1];
                color_data_payload_length = new Int32[1];

                block_index_data_compression_mode = new Int32[1];
                block_index_data_payload_offset = new Int32[1];
                block_index_data_payload_length = new Int32[1];

                texture_lod_scaling = new float[1];
            }

            /// <summary>
            /// Reads 8 + 4 + 12 + 12 + 4 = 40 bytes: the resolution pair, the tile count, two
            /// groups of three Int32 values for the color data and the block index data, and the
            /// scaling float.
            /// </summary>
            public void parse_occupied_color_block_texture_info_header(ref byte[] message, ref int current_message_read_offset)
            {
                Buffer.BlockCopy(message, current_message_read_offset, this.texture_resolution, 0, 4 * 2);
                current_message_read_offset += 4 * 2;

                Buffer.BlockCopy(message, current_message_read_offset, this.num_occupied_tiles, 0, 4);
                current_message_read_offset += 4;

                Buffer.BlockCopy(message, current_message_read_offset, this.color_data_compression_mode, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.color_data_payload_offset, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.color_data_payload_length, 0, 4);
                current_message_read_offset += 4;

                Buffer.BlockCopy(message, current_message_read_offset, this.block_index_data_compression_mode, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.block_index_data_payload_offset, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.block_index_data_payload_length, 0, 4);
                current_message_read_offset += 4;

                // The float is taken as its raw four bytes, not converted from an integer.
                Buffer.BlockCopy(message, current_message_read_offset, this.texture_lod_scaling, 0, 4 * 1);
                current_message_read_offset += 4;
            }
        }

        public struct pose_info_t
        {
            public Int32[] num_bodies;
            public Int32[] pose_compression_mode;
            public Int32[] pose_payload_offset;
            public Int32[] pose_payload_length;

            public pose_info_t(int num_buffers)
            {
                num_bodies = new Int32[1];
                pose_compression_mode = new Int32[1];
                pose_payload_offset = new Int32[1];
                pose_payload_length = new Int32[1];
            }

            /// <summary>
            /// Reads four Int32 values, 16 bytes, and leaves the payload itself unread.
            /// </summary>
            public void parse_pose_info_header(ref byte[] message, ref int current_message_read_offset)
            {
                Buffer.BlockCopy(message, current_message_read_offset, this.num_bodies, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.pose_compression_mode, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.pose_payload_offset, 0, 4);
                current_message_read_offset += 4;
                Buffer.BlockCopy(message, current_message_read_offset, this.pose_payload_length, 0, 4);
                current_message_read_offset += 4;
            }
        }

        /// <summary>
        /// Groups the sections for the TSDF block mode. The constructor creates every member so
        /// that its parse method can be called straight away, for example
        /// header.general.parse_general_header_info(ref msg, ref offset). If the sections are read
        /// back to back in member order, an offset that starts at 0 ends at 84 + 16 + 28 + 40 + 16
        /// = 184.
        /// </summary>
        public struct occupied_tsdf_and_occupied_texture_blocks_header
        {
            public general_surface_data_header_info_t general;
            public calibration_info_t calibration;
            public occupied_tsdf_geometry_info_t geometry;
            public occupied_color_block_texture_info_t texture;
            public pose_info_t pose;

            public occupied_tsdf_and_occupied_texture_blocks_header(int num_buffers)
            {
                general = new general_surface_data_header_info_t(1);
                calibration = new calibration_info_t(1);
                geometry = new occupied_tsdf_geometry_info_t(1);
                texture = new occupied_color_block_texture_info_t(1);
                pose = new pose_info_t(1);
            }
        }

        /// <summary>
        /// Groups the sections for the mesh mode, which has no calibration member. If the sections
        /// are read back to back in member order, an offset that starts at 0 ends at 84 + 52 + 40 +
        /// 16 = 192.
        /// </summary>
        public struct fully_encoded_triangles_pos3x32f_uv2x32f_and_occupied_texture_blocks_header
        {
            public general_surface_data_header_info_t general;
            public fully_encoded_triangles_pos3x32f_uv2x32f_geometry_info_t geometry;
            public occupied_color_block_texture_info_t texture;
            public pose_info_t pose;

            public fully_encoded_triangles_pos3x32f_uv2x32f_and_occupied_texture_blocks_header(int num_buffers)
            {
                general = new general_surface_data_header_info_t(1);
                geometry = new fully_encoded_triangles_pos3x32f_uv2x32f_geometry_info_t(1);
                texture = new occupied_color_block_texture_info_t(1);
                pose = new pose_info_t(1);
            }
        }
    }
}
