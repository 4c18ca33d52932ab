/*
 * Receives binary volumetric-video frames and draws them as a procedural avatar. Frames come
 * either from a recorded stream that is kept in step with an audio clip, or from a WebSocket or
 * ZMQ listener. HandleBinaryMessage parses each frame's headers and decodes its payloads into back
 * buffers. Under _TSDFUpdateMutex it swaps those buffers to the front and raises
 * _hasNewDataToUpload. Update consumes that flag once per frame. It either writes TSDF bricks into
 * a 3D texture and extracts triangles with marching-cubes compute shaders (mode 0), or copies
 * ready-made indices, positions and UVs into graphics buffers (mode 1). It then draws with
 * Graphics.RenderPrimitives. Start must run before any message arrives, because it creates the
 * shaders, buffers and textures those steps use.
 */
using System;
using System.Diagnostics;
using System.Text;
using Debug = UnityEngine.Debug;
using System.Threading;
using System.Runtime.CompilerServices;

using Unity.Collections;

using UnityEngine;
using UnityEngine.Rendering;

using WebSocketSharp;

using NetMQ;

namespace VALTEZA.VolumetricVideo
{
    /// <summary>
    /// A MonoBehaviour that owns the whole receive, decode, upload and draw cycle for one avatar.
    /// Every GPU resource and double-buffered payload below belongs to this instance.
    /// HandleBinaryMessage is handed to the listener as a callback, so it may write back buffers
    /// while Update reads front buffers. The mutex and the interlocked flag keep those two sides
    /// apart.
    /// </summary>
    public class VolumetricVideoUpdater : MonoBehaviour
    {
        /// <summary>
        /// JSON-deserialised description of the recorded geometry stream. Field names must match
        /// the JSON keys exactly because JsonUtility maps by name. Update combines
        /// playback_framerate and offset_in_seconds with the audio clip's time to choose which
        /// recorded frame to feed to the listener.
        /// </summary>
        [System.Serializable]
        public class VideoPlayerComponentDescription
        {
            /// <summary>
            /// Passed unchanged to Resources.Load&lt;TextAsset&gt;, so it must be a path under a
            /// Resources folder, given without a file extension.
            /// </summary>
            public string stream_file_resource_path    = "";
            public float  playback_framerate           = 30.0f;
            public float  offset_in_seconds            = 0.0f;

        }
        /// <summary>
        /// JSON-deserialised description of the audio track. Its clip drives playback timing: the
        /// recorded frame index is derived from the AudioSource's current time.
        /// </summary>
        [System.Serializable]
        public class AudioPlayerComponentDescription
        {
            /// <summary>
            /// Passed to Resources.Load&lt;AudioClip&gt;. If it resolves to nothing,
            /// loaded_video_resource stays false and Update never enters playback.
            /// </summary>
            public string stream_file_resource_path     = "";
            public float  offset_in_seconds             = 0.0f;
        }
        [System.Serializable]
        public class VideoResourceInfo
        {
            /// <summary>
            /// Builds a new instance from a JSON string through JsonUtility. The nested
            /// descriptions are filled from the keys video_player_component_description and
            /// audio_player_component_description.
            /// </summary>
            public static VideoResourceInfo CreateFromJSON(string jsonString)
            {
                return JsonUtility.FromJson<VideoResourceInfo>(jsonString);
            }
            public VideoPlayerComponentDescription video_player_component_description;
            public AudioPlayerComponentDescription audio_player_component_description;
        }

        /// <summary>
        /// Resource path of the JSON description. Start strips every ".json" occurrence before
        /// loading. An empty value makes Start force enable_playback_mode to false, so only live
        /// messages are shown.
        /// </summary>
        public string video_resource_json_file_path = "";

        [SerializeField]
        public TextAsset m_recorded_video_stream;
        /// <summary>
        /// Private copy of the recorded stream bytes, kept after the TextAsset is unloaded. The
        /// layout is a 92-byte frame header, then num_recorded_frames UInt32 package lengths, then
        /// the packages back to back.
        /// </summary>
        private byte[] m_recorded_video_bytes;
        public AudioSource m_audio_source_in_child;

        /// <summary>
        /// Starts true so the first playback frame starts the audio. Update clears it when it calls
        /// Play, and trigger_replay or a switch into playback mode sets it again.
        /// </summary>
        private bool needs_replay = true;

        /// <summary>
        /// When true, Update restarts the AudioSource whenever it has stopped, so the recording
        /// repeats without an explicit replay request.
        /// </summary>
        public bool loop_recording                                = false;
        /// <summary>
        /// In Update, true makes the listener ignore incoming messages and feeds recorded frames
        /// instead. False stops any playing audio and lets live messages through.
        /// </summary>
        public bool enable_playback_mode                          = true;
        public bool send_viewing_feedback                         = true;
        /// <summary>
        /// Holds the value enable_playback_mode had at the end of the previous Update. A mismatch
        /// means playback was just switched on, which requests a replay.
        /// </summary>
        private bool was_playback_mode_same_in_last_frame         = false;
        /// <summary>
        /// True only when both the audio clip and the recorded stream asset were found. Update
        /// checks it before touching the AudioSource or the frame tables.
        /// </summary>
        private bool loaded_video_resource                        = false;
        public VideoResourceInfo video_resource_info;
        /// <summary>
        /// Initial placeholder values. Every parsed message overwrites both scale and translation
        /// with the received values.
        /// </summary>
        private Vector3 unchangeable_avatar_scale                 = new Vector3(-2.0f, 2.0f, -2.0f);
        private Vector3 unchangeable_avatar_translation           = new Vector3(-1.0f, 0.0f, -1.0f);
        private Quaternion unchangeable_avatar_rotation;
        /// <summary>
        /// Edge length of one compute thread group, and of one TSDF brick, along each axis.
        /// Dispatches divide the volume resolution by these: a 96-voxel axis gives 96 / 4 = 24
        /// groups. A brick payload is 4 * 4 * 4 = 64 bytes. Integer division drops any remainder,
        /// so a resolution that is not a multiple of 4 leaves its last voxels undispatched.
        /// </summary>
        private int OPTIMAL_BLOCK_SIZE_X                          = 4;
        private int OPTIMAL_BLOCK_SIZE_Y                          = 4;
        private int OPTIMAL_BLOCK_SIZE_Z                          = 4;

        public bool draw_default_capturing_space_outline          = true;
        public bool draw_unpacked_texture                         = false;

        // Debugging stuff, and feedforward
        public bool enable_verbose_debugging                      = false;
        /// <summary>
        /// Selects the WebSocket source. Start turns the ZMQ flag off if both are enabled, so at
        /// most one receiver is requested.
        /// </summary>
        public bool enable_websocket_receiver                     = true;
        public bool enable_zmq_receiver                           = false;
        public string volumetric_video_geometry_websocket_server  = "ws://website/service";
        public string volumetric_video_geometry_zmq_server_socket_string = "127.0.0.1:7051";
        /// <summary>
        /// Optional limb targets. Update skips any that is null, and otherwise moves its
        /// localPosition toward pose data from mode-1 frames whose pose_type is 1.
        /// </summary>
        public GameObject leftHandGameObject;
        public GameObject rightHandGameObject;
        public GameObject leftFootGameObject;
        public GameObject rightFootGameObject;

        /// <summary>
        /// Created in Start with HandleBinaryMessage as its callback. Update and LateUpdate call it
        /// every frame, and OnDestroy stops it.
        /// </summary>
        private VolumetricVideoBinaryListener _volumetricVideoListenerUpdater;

        /// <summary>
        /// Resolution of the current TSDF 3D texture. CreateBaseTexture3D sets it to 96 on each
        /// axis, and HandleBinaryMessage replaces it when a mode-0 header announces a different
        /// size.
        /// </summary>
        private int[] _ActiveTSDFResolution = {8,8,8};
 
        private Material _TSDFRaycastingMat;
        public Material _DrawProceduralAvatarMat;
        private Material _DrawProceduralBoxOutlinesMat;
        private Material _DrawProceduralBoxSurfaceMat;

        /// <summary>
        /// Dimensions passed to the compute shaders as VolDims. Update copies _ActiveTSDFResolution
        /// into it only when that differs from last_set_tsdf_res, so it can lag one step behind a
        /// resolution change.
        /// </summary>
        private int[] volume_dims_info_mc     = {8, 8, 8};
        /// <summary>
        /// Set to -1 so the first mode-0 upload always sees a difference and pushes VolDims to both
        /// compute shaders.
        /// </summary>
        private int[] last_set_tsdf_res       = {-1, -1, -1};

        // Lz4 Decompressed Buffers
        private byte[]   meshopt_index_decompressed_payload                    = new byte[768000 * 2];
        /// <summary>
        /// Each *_back array receives decoded data in HandleBinaryMessage, and its partner is read
        /// by Update. After decoding, the two references are swapped under the mutex, so no bytes
        /// are copied between them. Plain-mode copies throw if a payload is longer than the fixed
        /// capacity of its array.
        /// </summary>
        private byte[]   received_decompressed_triangle_index_payload_back     = new byte[768000 * 2];
        private byte[]   received_decompressed_triangle_index_payload          = new byte[768000 * 2];
        private byte[]   received_decompressed_triangle_position_payload_back  = new byte[480 * 640  * 4];
        private byte[]   received_decompressed_triangle_position_payload       = new byte[480 * 640  * 4];
        private byte[]   received_decompressed_triangle_uv_payload_back        = new byte[548864];
        private byte[]   received_decompressed_triangle_uv_payload             = new byte[548864];
        /// <summary>
        /// Calibration floats: for n cameras, n * 16 matrix values followed by n * 4 intrinsics.
        /// The 256-float capacity equals the 1024-byte LZ4 staging array below, so a decoded byte
        /// count can be block-copied straight into it.
        /// </summary>
        private float[]  received_decompressed_calibration_payload             = new float[128 * 2];
        private float[]  received_decompressed_calibration_payload_back        = new float[128 * 2];
        private byte[]   received_decompressed_calibration_payload_back_as_bytes = new byte[1024];
        /// <summary>
        /// Decoded TSDF payload: num_occupied_bricks UInt32 brick indices, followed by 64 bytes of
        /// voxel data per brick. Update splits it into the two brick compute buffers.
        /// </summary>
        private byte[]   received_decompressed_tsdf_payload                    = new byte[10000 * 4 + 50000 * 4];
        private byte[]   received_decompressed_tsdf_payload_back               = new byte[10000 * 4 + 50000 * 4];
        /// <summary>
        /// Occupied colour tile indices, stored as UInt32 values. The 50000-byte capacity holds
        /// 12500 of them.
        /// </summary>
        private byte[]   received_decompressed_block_indices_payload           = new byte[50000];
        private byte[]   received_decompressed_block_indices_payload_back      = new byte[50000];
        /// <summary>
        /// Holds the compressed colour image for the front frame. It is not double-buffered, so
        /// HandleBinaryMessage only writes it while holding the mutex, and Update decodes it inside
        /// the same lock.
        /// </summary>
        private byte[]   received_compressed_jpeg_image                        = new byte[4000000];
        private byte[]   received_pose_data                                    = new byte[1024];
        private byte[]   received_pose_data_back                               = new byte[1024];


        /// <summary>
        /// Camera extrinsics and intrinsics for the surface-extraction shader. They are sized for
        /// at most 8 RGB-D cameras and filled once, from the first mode-0 frame Update processes.
        /// </summary>
        private Matrix4x4[] world_to_color_cam_matrices = new Matrix4x4[8];
        private Vector4[] color_cam_intrinsics = new Vector4[8];

        byte[] jpeg_buffer_max_size = new byte[20 * 1024 * 1024];

        /// <summary>
        /// Held by HandleBinaryMessage while it swaps buffers and by Update while it consumes them.
        /// A frame can therefore never be uploaded half-swapped.
        /// </summary>
        private Mutex _TSDFUpdateMutex               = new Mutex();

        /// <summary>
        /// A single zero that resets the append counter before each extraction. The debug buffer
        /// receives the counter afterwards, and its value becomes the vertex count of the
        /// isosurface draw.
        /// </summary>
        private int[] atomic_counter_zero_clearing   = new int[1];
        private int[] atomic_counter_debug_buffer    = new int[1];

        /// <summary>
        /// Set in Update from the front frame's send mode: mode 0 selects TSDFIsosurfaceExtraction
        /// and mode 1 selects VolumetricMesh. The raycasting branch only logs when it is entered.
        /// </summary>
        public enum TSDFRenderMode
        {
            TSDFRaycasting = 0,
            TSDFIsosurfaceExtraction = 1,
            VolumetricMesh = 2,
        };

        private TSDFRenderMode renderMode            = TSDFRenderMode.TSDFIsosurfaceExtraction;

        /// <summary>
        /// Unit cube in volume space. Each message maps it through the received scale and
        /// translation to produce the world-space box fields below.
        /// </summary>
        private Vector3 volume_space_bb_min          = new Vector3(0.0f, 0.0f, 0.0f);
        private Vector3 volume_space_bb_max          = new Vector3(1.0f, 1.0f, 1.0f);

        private Vector3 world_space_bb_min           = new Vector3(0.0f, 0.0f, 0.0f);
        private Vector3 world_space_bb_max           = new Vector3(1.0f, 1.0f, 1.0f);
        private Vector3 world_space_bb_center        = new Vector3(0.5f, 0.5f, 0.5f);
        private Vector3 world_space_scale_half       = new Vector3(0.5f, 0.5f, 0.5f);

        private Renderer _Renderer;

        /// <summary>
        /// Allocated with Allocator.Persistent in Start, so it must be disposed explicitly, which
        /// OnDestroy does.
        /// </summary>
        private NativeArray<int> returnCodeNativeSlice;

        private bool is_mc_shader_setup = false;
        private bool received_any_data_already = false;

        private NativeArray<byte> NativebyteComplete;
        private NativeArray<byte> NativebyteSlice;
        private NativeArray<byte> DestinationNativeArrayComplete;
        private NativeArray<byte> DestinationNativeArray;

        /// <summary>
        /// Filled from vol_to_world_transform together with the calibration, using Unity's
        /// column-major element index, and passed to the extraction shader.
        /// </summary>
        private Matrix4x4 volume_to_capture_space_transform;
        /// <summary>
        /// Once true, Update never reads calibration again. Calibration arriving in later frames is
        /// decoded but not applied.
        /// </summary>
        private bool did_update_calibration_data = false;
        
        /// <summary>
        /// Diagonal scale and translation taken from the received volume-to-world matrix. The z
        /// scale is sign-flipped when stored.
        /// </summary>
        private Vector3 m_received_avatar_scale = new Vector3(1.0f, 1.0f, 1.0f);
        private Vector3 m_received_avatar_translation = new Vector3(0.0f, 0.0f, 0.0f);

        /// <summary>
        /// An int rather than a bool so Update can test and clear it atomically with
        /// Interlocked.CompareExchange. HandleBinaryMessage sets it to 1 and Update resets it to 0.
        /// </summary>
        private int _hasNewDataToUpload = 0;
        private TSDFRenderMode prevFrameRenderMode;

        /// <summary>
        /// Fixed-capacity GPU buffers shared by both render modes. In mode 0 the compute shader
        /// writes vertices and UVs into them, and in mode 1 SetData fills them from decoded
        /// payloads.
        /// </summary>
        GraphicsBuffer _vertexBufferGPUWritable;
        GraphicsBuffer _uvBufferGPUWritable;
        GraphicsBuffer _indexBufferGPUWritable;

        /// <summary>
        /// Byte offset and length of each recorded frame inside m_recorded_video_bytes. The
        /// capacity limits a recording to one million frames.
        /// </summary>
        private int[] package_start_offsets = new int[1000000];
        private int[] package_lengths = new int[1000000];

        /// <summary>
        /// Texture level-of-detail factor from the latest mode-1 header. It is passed to the mesh
        /// shader, and the unpacked-texture preview divides its UVs by it.
        /// </summary>
        float m_current_texture_lod_scaling = 1.0f;

        /// <summary>
        /// Raised when the TSDF texture is recreated and cleared by the isosurface branch in
        /// Update.
        /// </summary>
        bool did_resolution_change = true;

        /// <summary>
        /// Staging area for one recorded frame before it is handed to the listener, so a single
        /// recorded package may not exceed 2,000,000 bytes.
        /// </summary>
        byte[] max_message_size_arr = new byte[2000000];

        /// <summary>
        /// One-element array so MemoryMarshal.Read can store the recorded stream's leading header,
        /// whose num_recorded_frames sizes the length table.
        /// </summary>
        private ProtocolHeaders.general_frame_header_t[] avatar_recorded_stream_info_header 
                                        = new ProtocolHeaders.general_frame_header_t[1];
        /// <summary>
        /// Front and back copies of the general header. The back one is parsed into and then
        /// swapped to front, and Update reads front_general_message_header to choose its branch.
        /// </summary>
        private ProtocolHeaders.general_surface_data_header_info_t front_general_message_header 
                                        = new ProtocolHeaders.general_surface_data_header_info_t(1);
        private ProtocolHeaders.general_surface_data_header_info_t back_general_message_header  
                                        = new ProtocolHeaders.general_surface_data_header_info_t(1);

        /// <summary>
        /// Mode-0 headers carrying the calibration, occupied-brick geometry, texture and pose
        /// sections. They are swapped like the payload arrays.
        /// </summary>
        private ProtocolHeaders.occupied_tsdf_and_occupied_texture_blocks_header occupied_tsdf_front_message_header 
                                        = new ProtocolHeaders.occupied_tsdf_and_occupied_texture_blocks_header(1);
        private ProtocolHeaders.occupied_tsdf_and_occupied_texture_blocks_header occupied_tsdf_back_message_header 
                                        = new ProtocolHeaders.occupied_tsdf_and_occupied_texture_blocks_header(1);

        /// <summary>
        /// Mode-1 headers carrying counts, offsets and compression modes for indices, positions,
        /// UVs, texture and pose. They are swapped like the payload arrays.
        /// </summary>
        private ProtocolHeaders.fully_encoded_triangles_pos3x32f_uv2x32f_and_occupied_texture_blocks_header triangle_front_message_header 
                                        = new ProtocolHeaders.fully_encoded_triangles_pos3x32f_uv2x32f_and_occupied_texture_blocks_header(1);
        private ProtocolHeaders.fully_encoded_triangles_pos3x32f_uv2x32f_and_occupied_texture_blocks_header triangle_back_message_header        
                                        = new ProtocolHeaders.fully_encoded_triangles_pos3x32f_uv2x32f_and_occupied_texture_blocks_header(1);

        /// <summary>
        /// Loaded from Resources in Start. Three use the kernel found by the name CSMain, while the
        /// extraction shader is always addressed as kernel 0.
        /// </summary>
        ComputeShader _extract_tsdf_surface_compute_shader;
        ComputeShader _update_occupied_tsdf_volume_blocks_compute_shader;
        ComputeShader _update_occupied_color_render_texture_tiles;
        ComputeShader _clear_tsdf_volume_compute_shader;

        /// <summary>
        /// Reset in Start and set when a mode-1 frame arrives with index compression mode 3.
        /// </summary>
        bool has_new_job = false;
        
        private Unity.Jobs.JobHandle jobHandle;
        
        /// <summary>
        /// R8 3D texture that holds the TSDF. Start creates it at 96 voxels per axis, and a
        /// resolution change recreates it.
        /// </summary>
        RenderTexture _RenderTextureTSDFTexture;
        /// <summary>
        /// Receives the decoded colour image. The tile compute shader then copies occupied tiles
        /// from it into the 8-slice _colorRenderTexture array that the avatar material samples.
        /// </summary>
        Texture2D _packedColorTexture;
        RenderTexture _colorRenderTexture;
        
        /// <summary>
        /// Configured lazily on first use and reused each frame. Only the _ObjectToWorld matrix and
        /// the LOD factor are updated per frame.
        /// </summary>
        RenderParams procedural_render_params;
        RenderParams procedural_render_params_volumetric_mesh;

        RenderParams procedural_render_params_box_outlines;
        RenderParams procedural_render_params_box_surface;
        bool configured_render_params_already                       = false;
        bool configured_render_params_volumetric_mesh_already       = false;

        /// <summary>
        /// Capacity of the camera and feedback arrays. A stereo camera adds two feedback entries
        /// but counts as one camera.
        /// </summary>
        private const int MAX_NUM_FEEDBACK_CAMERAS = 50;
        /// <summary>
        /// Single-element array so the feedback count can be passed by reference to the listener
        /// together with the matrices and resolutions.
        /// </summary>
        private int[]     num_pieces_of_feedback     = new int[1];
        private Matrix4x4[] feedback_view_projection_matrices_to_submit  = new Matrix4x4[MAX_NUM_FEEDBACK_CAMERAS];
        private Vector2Int[] feedback_resolutions_to_submit  = new Vector2Int[MAX_NUM_FEEDBACK_CAMERAS];
        Camera[] all_cameras_array;
        private Vector2Int curr_resolution_to_fill_in;

        /// <summary>
        /// Requests playback from the start. Update only acts on it once the AudioSource is not
        /// playing, and then calls Play and clears the flag.
        /// </summary>
        public void trigger_replay()
        {
            needs_replay = true;
        }

        /// <summary>
        /// Allocates the shared mesh buffers: 80000 entries of 12 bytes for positions, 80000
        /// entries of 8 bytes for UVs, and 350000 ints for indices. Mode-1 frames and the
        /// extraction shader must fit within these counts.
        /// </summary>
        private void _reserve_mesh_buffers()
        {
            // Allocate new data
            _vertexBufferGPUWritable = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 
                                                    (80000), 
                                                    ((3) * sizeof(float)));
            _uvBufferGPUWritable = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                                                    (80000), 
                                                    ((2) * sizeof(float))); 
            _indexBufferGPUWritable = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 
                                                    (350000), sizeof(int));
        }

        /// <summary>
        /// Expects exactly three space-separated tokens. Any other count is logged (when verbose)
        /// and ignored. float.Parse uses the current culture and throws on non-numeric tokens.
        /// </summary>
        private void HandleMessage(string message)
        {
            string[] values = message.Split(' ');
            if(values.Length != 3)
            {
                if(enable_verbose_debugging)
                {
                    Debug.Log("Message too short");
                }
                return;
            }

            float x = float.Parse(values[0]);
            float y = float.Parse(values[1]);
            float z = float.Parse(values[2]);
        }

        /// <summary>
        /// Swaps the contents of the two variables passed by reference. It is also used for the
        /// pose byte arrays, where it exchanges the array references.
        /// </summary>
        void swap_double_buffered_header<HEADER_TYPE>(ref HEADER_TYPE header_lhs, ref HEADER_TYPE header_rhs) 
        {
            var temp = header_rhs;
            header_rhs = header_lhs;
            header_lhs = temp;
        }

        /// <summary>
        /// Swaps two array references in constant time, whatever their length, so front and back
        /// change roles without copying any payload.
        /// </summary>
        void swap_double_buffered_payload<PAYLOAD_ARRAY_TYPE>(ref PAYLOAD_ARRAY_TYPE[] payload_lhs, ref PAYLOAD_ARRAY_TYPE[] payload_rhs) 
        {
            var temp = payload_rhs;
            payload_rhs = payload_lhs;
            payload_lhs = temp;
        }

        /// <summary>
        /// Decodes one frame in three phases. First it reads the headers, advancing read_offset
        /// through the message. Then it copies or LZ4-decodes each payload into the back buffers.
        /// Finally, under the mutex, it swaps back and front and raises _hasNewDataToUpload. Only
        /// the last phase is locked, because earlier phases touch nothing Update reads.
        /// </summary>
        unsafe private void HandleBinaryMessage(byte[] message)
        {
            // Messages under 8 bytes are dropped before any header is parsed, so no state changes
            // for them.
            if(message.Length < 8)
            {
                if(enable_verbose_debugging)
                {
                    Debug.Log("Received message, but is too short, will not handle it.");
                }
                return;
            }

            if(enable_verbose_debugging)
            {
                Debug.Log("Received message with that many byte: " + message.Length);
            }
            // Shared cursor: each parse call reads at read_offset and advances it. The calls must
            // therefore follow the wire order, which is general, then calibration, geometry and
            // texture, then pose.
            int read_offset = 0;
            back_general_message_header.parse_general_header_info(
                    ref message, ref read_offset);

            // Treats vol_to_world_transform as a column-major 4x4: elements 0, 5 and 10 are the
            // diagonal scale and 12 to 14 the translation. A diagonal of 2, 2, 2 with translation
            // (1, 0, 1) yields scale (2, 2, -2) and translation (1, 0, 1).
            m_received_avatar_scale.x     = back_general_message_header.vol_to_world_transform[ 0];
            m_received_avatar_scale.y     = back_general_message_header.vol_to_world_transform[ 5];
            m_received_avatar_scale.z     = -back_general_message_header.vol_to_world_transform[10];
            m_received_avatar_translation.x = back_general_message_header.vol_to_world_transform[12];
            m_received_avatar_translation.y = back_general_message_header.vol_to_world_transform[13];
            m_received_avatar_translation.z = back_general_message_header.vol_to_world_transform[14];

            // Maps the unit volume cube per axis as min * scale + translation. With scale (2, 2,
            // -2) and translation (1, 0, 1), min becomes (1, 0, 1) and max becomes (3, 2, -1). A
            // negative scale leaves "min" greater than "max" on that axis.
            for(int axis_id = 0; axis_id < 3; axis_id++)
            {
                world_space_bb_min[axis_id] = volume_space_bb_min[axis_id] 
                                            * m_received_avatar_scale[axis_id]
                                            + m_received_avatar_translation[axis_id];
                world_space_bb_max[axis_id] = volume_space_bb_max[axis_id] 
                                            * m_received_avatar_scale[axis_id]
                                            + m_received_avatar_translation[axis_id];
            }
            // Continuing that example, the center is (2, 1, 0) and the half extent (1, 1, -1). The
            // next line then pins the center's y to 0.
            world_space_bb_center = 0.5f * (world_space_bb_max + world_space_bb_min);
            world_space_scale_half = 0.5f * (world_space_bb_max - world_space_bb_min);
            world_space_bb_center[1] = 0.0f;

            unchangeable_avatar_scale = m_received_avatar_scale;
            unchangeable_avatar_translation = m_received_avatar_translation;
            // Mirrors the object along z on every message, in addition to the negated z scale
            // stored above.
            transform.localScale = new Vector3(1.0f, 1.0f, -1.0f);

            // Mode 0: occupied TSDF bricks. Each optional section is parsed only when its type
            // field says it is present, so read_offset skips absent sections.
            if(0 == back_general_message_header.surface_data_send_mode_type[0])
            {
                // Memory magic right here :)
                occupied_tsdf_back_message_header.general = back_general_message_header;

                // Calibration is parsed only for calibration_type 1. Otherwise the header's
                // calibration fields are not read from this message, yet the decode phase below
                // still uses calibration_payload_offset and length.
                if(1 == occupied_tsdf_back_message_header.general.calibration_type[0])
                {
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Received non null calib info!");
                    }
                    occupied_tsdf_back_message_header.calibration.parse_calibration_info_for_header(ref message, ref read_offset);
                }

                // Geometry is parsed only for geometry_type 1, and it supplies tsdf_volume_res for
                // the resolution check below.
                if(1 == occupied_tsdf_back_message_header.general.geometry_type[0])
                {
                    occupied_tsdf_back_message_header.geometry.parse_occupied_tsdf_block_geometry_info_header(
                            ref message, ref read_offset);

                    if(enable_verbose_debugging)
                    {
                        Debug.Log("TSDF Volume res: " + occupied_tsdf_back_message_header.geometry.tsdf_volume_res[0]);
                    }
                }

                // Texture type 2 carries the compressed colour image plus the occupied tile
                // indices that select which tiles are updated.
                if(2 == occupied_tsdf_back_message_header.general.texture_type[0])
                {
                    occupied_tsdf_back_message_header.texture.parse_occupied_color_block_texture_info_header(
                            ref message, ref read_offset);

                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Received dummy texture type");
                        Debug.Log("Received texture with res: " + occupied_tsdf_back_message_header.texture.texture_resolution[0]
                                + ", " + occupied_tsdf_back_message_header.texture.texture_resolution[1]);
                        Debug.Log("Texture read offset and length: " + occupied_tsdf_back_message_header.texture.color_data_payload_offset[0]
                                + ",   " + occupied_tsdf_back_message_header.texture.color_data_payload_length[0]);
                    }
                }

                // Any nonzero pose_type reads the pose section, which supplies the offset and
                // length used when the pose bytes are copied later.
                if(0 != occupied_tsdf_back_message_header.general.pose_type[0])
                {
                    occupied_tsdf_back_message_header.pose.parse_pose_info_header(
                        ref message, ref read_offset);
                        
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Parsed pose data");
                        Debug.Log("pose num bodies: " + occupied_tsdf_back_message_header.pose.num_bodies[0]);
                        Debug.Log("pose compression mode: " + occupied_tsdf_back_message_header.pose.pose_compression_mode[0]);
                        Debug.Log("pose payload: " + occupied_tsdf_back_message_header.pose.pose_payload_length[0]);
                        Debug.Log("pose offset: " + occupied_tsdf_back_message_header.pose.pose_payload_offset[0]);
                    }
                }

                if(0 == back_general_message_header.surface_data_send_mode_type[0])
                {
                    bool tsdf_res_changed = false;

                    // Any axis differing from the active resolution counts as a change. For
                    // example, 96, 96, 96 against a header of 96, 96, 128 triggers a rebuild.
                    for(int axis_id = 0; axis_id < 3; axis_id++)
                    {
                        if(occupied_tsdf_back_message_header.geometry.tsdf_volume_res[axis_id] 
                            != _ActiveTSDFResolution[axis_id])
                        {
                            tsdf_res_changed = true;
                            break;
                        }
                    }

                    // Rebuilds the 3D texture at the new size and reruns the brick-update kernel
                    // with res / 4 groups per axis, so 128 voxels give 32 groups. VolDims here
                    // still carries volume_dims_info_mc, which Update only brings in line with
                    // _ActiveTSDFResolution on its next mode-0 upload.
                    if(tsdf_res_changed)
                    {
                        if(enable_verbose_debugging)
                        {
                            Debug.Log("RESOLUTION CHANGED");
                        }
                        for(int axis_id = 0; axis_id < 3; axis_id++)
                        {
                            _ActiveTSDFResolution[axis_id] = occupied_tsdf_back_message_header.geometry.tsdf_volume_res[axis_id];
                        }
                        if(enable_verbose_debugging)
                        {
                            Debug.Log("RESOLUTION CHANGED " + _ActiveTSDFResolution[0]);
                        }

                        did_resolution_change = true;
                            
                        // Discards the old texture's contents before the field is pointed at the
                        // newly created one.
                        _RenderTextureTSDFTexture?.DiscardContents();
                        _RenderTextureTSDFTexture = new RenderTexture(_ActiveTSDFResolution[0],
                                                                _ActiveTSDFResolution[1],
                                                                0, RenderTextureFormat.R8);
                        _RenderTextureTSDFTexture.dimension = UnityEngine.Rendering.TextureDimension.Tex3D;
                        _RenderTextureTSDFTexture.volumeDepth = _ActiveTSDFResolution[2];
                        _RenderTextureTSDFTexture.enableRandomWrite = true;
                        _RenderTextureTSDFTexture.Create();

                        // The new texture must be rebound to the kernel, because the kernel still
                        // references the previous texture object.
                        _update_occupied_tsdf_volume_blocks_compute_shader.SetBuffer(update_occupied_tsdf_volume_blocks_kernel_index,
                                    "OccupiedBrickIndicesBuffer", brick_upload_indices_cb);
                        _update_occupied_tsdf_volume_blocks_compute_shader.SetTexture(update_occupied_tsdf_volume_blocks_kernel_index, 
                                    "TSDFVolumeToWrite",                              _RenderTextureTSDFTexture);
                        _update_occupied_tsdf_volume_blocks_compute_shader.SetInts("VolDims", 
                                    volume_dims_info_mc);
                        _update_occupied_tsdf_volume_blocks_compute_shader.Dispatch(update_occupied_tsdf_volume_blocks_kernel_index, 
                                    _ActiveTSDFResolution[0] / OPTIMAL_BLOCK_SIZE_X, 
                                    _ActiveTSDFResolution[1] / OPTIMAL_BLOCK_SIZE_Y, 
                                    _ActiveTSDFResolution[2] / OPTIMAL_BLOCK_SIZE_Z);
                    }
                }
            }
            else if(1 == back_general_message_header.surface_data_send_mode_type[0])
            {
                // PARSE FULLY ENCODED TRIANGLES HEADERS
                triangle_back_message_header.general = back_general_message_header;
                triangle_back_message_header.geometry.parse_fully_encoded_triangle_geometry_info_header(
                    ref message, ref read_offset);

                if(2 == triangle_back_message_header.general.texture_type[0])
                {
                    triangle_back_message_header.texture.parse_occupied_color_block_texture_info_header(
                            ref message, ref read_offset);

                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Received dummy texture type");
                        Debug.Log("Received texture with res: " + triangle_back_message_header.texture.texture_resolution[0]
                                + ", " + triangle_back_message_header.texture.texture_resolution[1]);
                        Debug.Log("Texture read offset and length: " + triangle_back_message_header.texture.color_data_payload_offset[0]
                                + ",   " + triangle_back_message_header.texture.color_data_payload_length[0]);
                        Debug.Log("Texture LOD scale: " + triangle_back_message_header.texture.texture_lod_scaling[0]);
                    }
                }
                
                if(0 != triangle_back_message_header.general.pose_type[0])
                {
                    triangle_back_message_header.pose.parse_pose_info_header(
                        ref message, ref read_offset);
                        
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Parsed pose data");
                        Debug.Log("pose num bodies: " + triangle_back_message_header.pose.num_bodies[0]);
                        Debug.Log("pose compression mode: " + triangle_back_message_header.pose.pose_compression_mode[0]);
                        Debug.Log("pose payload: " + triangle_back_message_header.pose.pose_payload_length[0]);
                        Debug.Log("pose offset: " + triangle_back_message_header.pose.pose_payload_offset[0]);
                    }
                }
            }

            // Phase two for mode 0. Each payload is block-copied when its compression mode is 0
            // and LZ4-decoded otherwise, using offsets and lengths from the headers parsed above.
            if(0 == back_general_message_header.surface_data_send_mode_type[0])
            {
                 // DECODE CALIBRATION INFO
                if(occupied_tsdf_back_message_header.calibration.compression_mode[0] == 0)
                {
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Calib offset: " + occupied_tsdf_back_message_header.calibration.calibration_payload_offset[0]);
                        Debug.Log("Calib length: " + occupied_tsdf_back_message_header.calibration.calibration_payload_length[0]);
                    }
                    Buffer.BlockCopy(message, 
                                    occupied_tsdf_back_message_header.calibration.calibration_payload_offset[0], 
                                    received_decompressed_calibration_payload_back, 
                                    0, 
                                    occupied_tsdf_back_message_header.calibration.calibration_payload_length[0]);
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Calib encoding is plain");
                        Debug.Log("Sampling a fx: " + received_decompressed_calibration_payload_back[128]);
                    }
                }
                else
                {
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Calib encoding is LZ4");
                    }
                    // LZ4 output goes to a byte staging array first because Decode writes bytes.
                    // The decoded byte count then drives a block copy into the float array,
                    // bounded by the 1024-byte staging capacity.
                    var calibration_length = K4os.Compression.LZ4.LZ4Codec.Decode(
                                        message, 
                                        occupied_tsdf_back_message_header.calibration.calibration_payload_offset[0], 
                                        occupied_tsdf_back_message_header.calibration.calibration_payload_length[0], 
                                        received_decompressed_calibration_payload_back_as_bytes,
                                        0, 
                                        received_decompressed_calibration_payload_back_as_bytes.Length);
                    Buffer.BlockCopy(received_decompressed_calibration_payload_back_as_bytes, 0,
                                    received_decompressed_calibration_payload_back, 0, 
                                    calibration_length);
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Sampling a fx: " + received_decompressed_calibration_payload_back[128]);
                    }
                }

                // The TSDF payload decodes in one piece: brick indices followed by brick voxels.
                // Update later splits it at num_occupied_bricks * 4 bytes.
                if(occupied_tsdf_back_message_header.geometry.compression_mode[0] == 0)
                {
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("TSDF Encoding is plain.");
                    }
                    Buffer.BlockCopy(message, 
                                    occupied_tsdf_back_message_header.geometry.payload_offset[0], 
                                    received_decompressed_tsdf_payload_back, 
                                    0, 
                                    occupied_tsdf_back_message_header.geometry.payload_length[0]);

                }
                else
                {
                    var num_bytes_decoded = K4os.Compression.LZ4.LZ4Codec.Decode(
                                        message, 
                                        occupied_tsdf_back_message_header.geometry.payload_offset[0], 
                                        occupied_tsdf_back_message_header.geometry.payload_length[0], 
                                        received_decompressed_tsdf_payload_back,
                                        0, 
                                        received_decompressed_tsdf_payload_back.Length);
                }

                // In plain mode the copy length comes from the tile count, not the payload length
                // field. For example, 100 tiles copy 400 bytes.
                if(occupied_tsdf_back_message_header.texture.block_index_data_compression_mode[0] == 0)
                {
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Index Block Encoding is plain");
                    }
                    Buffer.BlockCopy(message, 
                                    occupied_tsdf_back_message_header.texture.block_index_data_payload_offset[0], 
                                    received_decompressed_block_indices_payload_back, 0, 
                                    occupied_tsdf_back_message_header.texture.num_occupied_tiles[0] 
                                    * sizeof(UInt32));
                }
                else
                {
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Index Block Encoding is LZ4");
                        Debug.Log("Offset: " + occupied_tsdf_back_message_header.texture.block_index_data_payload_offset[0]);
						Debug.Log("Length: " + occupied_tsdf_back_message_header.texture.block_index_data_payload_length[0]);
                    }
                    var num_bytes_decoded = K4os.Compression.LZ4.LZ4Codec.Decode(
                                        message, 
                                        occupied_tsdf_back_message_header.texture.block_index_data_payload_offset[0], 
                                        occupied_tsdf_back_message_header.texture.block_index_data_payload_length[0],
                                        received_decompressed_block_indices_payload_back, 
                                        0, 
                                        received_decompressed_block_indices_payload_back.Length);
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Decoded num bytes: " + num_bytes_decoded);
                    }
                }

                // Pose bytes are copied as they are, at the offset and length from the pose
                // header, into the back pose array.
                if(0 != occupied_tsdf_back_message_header.general.pose_type[0])
                {
                    Buffer.BlockCopy(message, 
                        occupied_tsdf_back_message_header.pose.pose_payload_offset[0],
                        received_pose_data_back,
                        0,
                        occupied_tsdf_back_message_header.pose.pose_payload_length[0]);
                }
            }
            else if(1 == back_general_message_header.surface_data_send_mode_type[0])
            {
                // Phase two for mode 1. Indices, positions and UVs each follow their own
                // compression mode.
                if(triangle_back_message_header.geometry.index_compression_mode[0] == 0)
                {
                    Buffer.BlockCopy(message, 
                                    triangle_back_message_header.geometry.index_payload_offset[0], 
                                    received_decompressed_triangle_index_payload_back, 
                                    0, 
                                    triangle_back_message_header.geometry.index_payload_length[0]);
                }
                else
                {
                    var num_bytes_decoded = K4os.Compression.LZ4.LZ4Codec.Decode(
                                        message, 
                                        triangle_back_message_header.geometry.index_payload_offset[0], 
                                        triangle_back_message_header.geometry.index_payload_length[0], 
                                        received_decompressed_triangle_index_payload_back,
                                        0, 
                                        received_decompressed_triangle_index_payload_back.Length);

                    // Mode 2 stores delta-encoded indices. A running sum restores them in place,
                    // starting at element 1 so the first index stays as sent. Stored values 5, 1,
                    // 2 become 5, 6, 8. The count is clamped to the buffer's 384,000 UInt32 slots,
                    // and sums wrap modulo 2^32 in the default unchecked context.
                    if(2 == triangle_back_message_header.geometry.index_compression_mode[0])
                    {
                        ulong max_num_indices_in_buffer = (ulong)(received_decompressed_triangle_index_payload_back.Length / sizeof(UInt32));
                        ulong num_indices_to_accumulate = Math.Min((ulong)triangle_back_message_header.geometry.num_indices[0],
                                                                   max_num_indices_in_buffer);
                        fixed(byte* ptr_byte_buffer = received_decompressed_triangle_index_payload_back)
                        {
                            UInt32* ptr_int_buffer = (UInt32*)ptr_byte_buffer;
                            for(ulong index_id = 1; 
                                    index_id < num_indices_to_accumulate; 
                                    index_id++)
                            {
                                // Each element address is computed from the byte base plus index *
                                // 4, so the current slot is updated from the previous slot's
                                // already-restored value.
                                UInt32* ptr_curr = (UInt32*)((byte*)ptr_int_buffer + index_id * sizeof(UInt32));
                                UInt32* ptr_prev = (UInt32*)((byte*)ptr_int_buffer + (index_id - 1) * sizeof(UInt32));

                                *ptr_curr += *ptr_prev;
                            }
                        }
                    }
                    else if(3 == triangle_back_message_header.geometry.index_compression_mode[0])
                    {
                        // Mode 3 leaves the decoded indices as they are and only raises
                        // has_new_job.
                        has_new_job = true;
                    }

                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Decompressed triangle index data byte: " + num_bytes_decoded);
                    }
                }

                // Positions are three 32-bit floats per vertex. Update uploads num_vertices * 12
                // bytes from the front copy of this array.
                if(triangle_back_message_header.geometry.position_compression_mode[0] == 0)
                {
                    Buffer.BlockCopy(message, 
                                    triangle_back_message_header.geometry.position_buffer_payload_offset[0], 
                                    received_decompressed_triangle_position_payload_back, 
                                    0, 
                                    triangle_back_message_header.geometry.position_buffer_payload_length[0]);
                }
                else
                {
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Going to LZ4 decompress geometry data now.");
                    }
                    var num_bytes_decoded = K4os.Compression.LZ4.LZ4Codec.Decode(
                                        message, 
                                        triangle_back_message_header.geometry.position_buffer_payload_offset[0], 
                                        triangle_back_message_header.geometry.position_buffer_payload_length[0], 
                                        received_decompressed_triangle_position_payload_back, 
                                        0, 
                                        received_decompressed_triangle_position_payload_back.Length);

                    

               }

                // UVs are two 32-bit values per vertex. Update uploads num_vertices * 8 bytes from
                // the front copy.
                if(triangle_back_message_header.geometry.uv_compression_mode[0] == 0)
                {
                    Buffer.BlockCopy(message, 
                                    triangle_back_message_header.geometry.uv_buffer_payload_offset[0], 
                                    received_decompressed_triangle_uv_payload_back, 
                                    0, 
                                    triangle_back_message_header.geometry.uv_buffer_payload_length[0]);
                }
                else
                {
                    var num_bytes_decoded = K4os.Compression.LZ4.LZ4Codec.Decode(
                                        message, 
                                        triangle_back_message_header.geometry.uv_buffer_payload_offset[0], 
                                        triangle_back_message_header.geometry.uv_buffer_payload_length[0], 
                                        received_decompressed_triangle_uv_payload_back, 
                                        0, 
                                        received_decompressed_triangle_uv_payload_back.Length);
                }

                // Tile indices for mode 1 are handled the same way as for mode 0, sizing the plain
                // copy by num_occupied_tiles * 4. The verbose branch reads the first ten indices
                // into a local buffer.
                if(triangle_back_message_header.texture.block_index_data_compression_mode[0] == 0)
                {
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Index Block Encoding is plain");
                        Int32[] debug_buffer = new Int32[10];
                        Buffer.BlockCopy(message, 
                                    triangle_back_message_header.texture.block_index_data_payload_offset[0], 
                                    debug_buffer, 0, 
                                    10 * sizeof(UInt32));
                    }

                        Buffer.BlockCopy(message, 
                                    triangle_back_message_header.texture.block_index_data_payload_offset[0], 
                                    received_decompressed_block_indices_payload_back, 0, 
                                    triangle_back_message_header.texture.num_occupied_tiles[0] 
                                    * sizeof(UInt32));
                }
                else
                {
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Index Block Encoding is LZ4");
                        Debug.Log("Offset: " + triangle_back_message_header.texture.block_index_data_payload_offset[0]);
						Debug.Log("Length: " + triangle_back_message_header.texture.block_index_data_payload_length[0]);
                    }
                    var num_bytes_decoded = K4os.Compression.LZ4.LZ4Codec.Decode(
                                        message, 
                                        triangle_back_message_header.texture.block_index_data_payload_offset[0], 
                                        triangle_back_message_header.texture.block_index_data_payload_length[0],
                                        received_decompressed_block_indices_payload_back, 
                                        0, 
                                        received_decompressed_block_indices_payload_back.Length);
                    if(enable_verbose_debugging)
                    {
                        if(num_bytes_decoded > 0)
                        {
                            Debug.Log("Managed to decode index data");
                        }
                        else
                        {
                            Debug.Log("DID NOT MANAGE TO DECODE INDEX  DATA");
                        }
                    }
                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Decoded num bytes: " + num_bytes_decoded);
                    }
                }

                // Pose bytes are copied without decoding, exactly as in the mode-0 path.
                if(0 != triangle_back_message_header.general.pose_type[0])
                {
                    Buffer.BlockCopy(message, 
                        triangle_back_message_header.pose.pose_payload_offset[0],
                        received_pose_data_back,
                        0,
                        triangle_back_message_header.pose.pose_payload_length[0]);
                }
            }

            // Phase three. Blocks until Update has released the lock, so the swaps and the shared
            // image copy never overlap an upload in progress.
            _TSDFUpdateMutex.WaitOne();
            // Publishes the newly parsed general header. Update reads front_general_message_header
            // to choose between the TSDF and the triangle upload.
            swap_double_buffered_header(ref front_general_message_header, ref back_general_message_header);

            if(0 == back_general_message_header.surface_data_send_mode_type[0])
            {
                // only copy the jpeg data if it even exists at all
                if(occupied_tsdf_back_message_header.texture.color_data_payload_length[0] > 0)
                {
                    Buffer.BlockCopy(message.SubArray(
                                        occupied_tsdf_back_message_header.texture.color_data_payload_offset[0], 
                                        occupied_tsdf_back_message_header.texture.color_data_payload_length[0]), 0, 
                                    received_compressed_jpeg_image, 0, 
                                    occupied_tsdf_back_message_header.texture.color_data_payload_length[0]);
                }

                // Reference swaps: after them, Update's front arrays hold this frame's data and
                // the back arrays hold stale data that the next message overwrites.
                swap_double_buffered_payload(ref received_decompressed_calibration_payload, 
                                                ref received_decompressed_calibration_payload_back);
                swap_double_buffered_payload(ref received_decompressed_tsdf_payload, 
                                                ref received_decompressed_tsdf_payload_back);
                swap_double_buffered_payload(ref received_decompressed_block_indices_payload, 
                                                ref received_decompressed_block_indices_payload_back);
                swap_double_buffered_header(ref occupied_tsdf_back_message_header, 
                                                ref occupied_tsdf_front_message_header);
                // The pose byte arrays are exchanged with the generic header swap, which swaps
                // their references just as the payload swap would.
                swap_double_buffered_header(ref received_pose_data, ref received_pose_data_back);
            } else if( 1 == back_general_message_header.surface_data_send_mode_type[0] )
            {
                if(triangle_back_message_header.texture.color_data_payload_length[0] > 0)
                {
                    Buffer.BlockCopy(message.SubArray(
                                    triangle_back_message_header.texture.color_data_payload_offset[0], 
                                    triangle_back_message_header.texture.color_data_payload_length[0]), 0, 
                                    received_compressed_jpeg_image, 0, 
                                    triangle_back_message_header.texture.color_data_payload_length[0]);
                }

                swap_double_buffered_payload(ref received_decompressed_triangle_index_payload, 
                                                ref received_decompressed_triangle_index_payload_back);
                swap_double_buffered_payload(ref received_decompressed_triangle_position_payload, 
                                                ref received_decompressed_triangle_position_payload_back);
                swap_double_buffered_payload(ref received_decompressed_triangle_uv_payload, 
                                                ref received_decompressed_triangle_uv_payload_back);
                swap_double_buffered_payload(ref received_decompressed_block_indices_payload, 
                                                ref received_decompressed_block_indices_payload_back);

                swap_double_buffered_header(ref triangle_back_message_header, ref triangle_front_message_header);
                swap_double_buffered_header(ref received_pose_data, ref received_pose_data_back);

                // Captures the LOD factor now, while the fresh header is at the front and the lock
                // is held.
                m_current_texture_lod_scaling = triangle_front_message_header.texture.texture_lod_scaling[0];
            }
            // Written under the mutex and consumed with a compare-exchange in Update. Several
            // messages arriving between two frames leave one pending upload holding the latest
            // data.
            _hasNewDataToUpload = 1;
            _TSDFUpdateMutex.ReleaseMutex();
        }

        /// <summary>
        /// Creates the initial 96x96x96 R8 TSDF texture with random write enabled. The brick and
        /// tile compute buffers are allocated only once, guarded by the null check. It then binds
        /// them and dispatches the brick kernel with 96 / 4 = 24 groups per axis. It relies on
        /// _load_compute_shaders having run first.
        /// </summary>
        void CreateBaseTexture3D()
        {
            if(enable_verbose_debugging)
            {
                Debug.Log("Created base texture");
            }
            int default_res = 96;
            
            for(int axis_id = 0; axis_id < 3; axis_id++)
            {
                _ActiveTSDFResolution[axis_id] = default_res;
            }

            _RenderTextureTSDFTexture = new RenderTexture(_ActiveTSDFResolution[0], 
                                    _ActiveTSDFResolution[1], 0, RenderTextureFormat.R8);
            _RenderTextureTSDFTexture.dimension = UnityEngine.Rendering.TextureDimension.Tex3D;
            _RenderTextureTSDFTexture.volumeDepth = _ActiveTSDFResolution[2];
            _RenderTextureTSDFTexture.enableRandomWrite = true;
            _RenderTextureTSDFTexture.Create();

            if(null == brick_upload_indices_cb)
            {
                // Reserve a whole bunch of buffers
                brick_upload_indices_cb = new ComputeBuffer(10000, 4, ComputeBufferType.Default, ComputeBufferMode.SubUpdates);
                int[] upload_buff_dummy  = new int[10000];
                upload_buff_dummy[0] = 50;
                brick_upload_indices_cb.SetData(upload_buff_dummy);

                occupied_brick_payload_cb = new ComputeBuffer(50000, 4, ComputeBufferType.Default, ComputeBufferMode.SubUpdates);
                uint[] occupied_brick_payload_dummy = new uint[50000];
                occupied_brick_payload_cb.SetData(occupied_brick_payload_dummy);
                
                tile_upload_indices_cb = new ComputeBuffer(10000, 4, ComputeBufferType.Default, ComputeBufferMode.SubUpdates);
                int[] tile_upload_indices_dummy  = new int[10000];
                tile_upload_indices_cb.SetData(tile_upload_indices_dummy);
            }

            _update_occupied_tsdf_volume_blocks_compute_shader.SetBuffer(update_occupied_tsdf_volume_blocks_kernel_index,
                                "OccupiedBrickIndicesBuffer", brick_upload_indices_cb);
            _update_occupied_tsdf_volume_blocks_compute_shader.SetBuffer(update_occupied_tsdf_volume_blocks_kernel_index,
                                "OccupiedBrickPayloadBuffer", occupied_brick_payload_cb);
            _update_occupied_tsdf_volume_blocks_compute_shader.SetInts("VolDims", 
                                volume_dims_info_mc);
            _update_occupied_tsdf_volume_blocks_compute_shader.SetTexture(update_occupied_tsdf_volume_blocks_kernel_index, 
                                "TSDFVolumeToWrite",                              _RenderTextureTSDFTexture);
            _update_occupied_tsdf_volume_blocks_compute_shader.Dispatch(update_occupied_tsdf_volume_blocks_kernel_index, 
                               _ActiveTSDFResolution[0] / OPTIMAL_BLOCK_SIZE_X, 
                               _ActiveTSDFResolution[1] / OPTIMAL_BLOCK_SIZE_Y, 
                               _ActiveTSDFResolution[2] / OPTIMAL_BLOCK_SIZE_Z);
        }

        /// <summary>
        /// Resources.Load takes paths without an extension, so ".json" is removed. Because Replace
        /// removes every occurrence, a name like "a.json.json" becomes "a". A missing asset returns
        /// null and sets the flag to false.
        /// </summary>
        static string _load_resource_JSON_text_file(string path, ref bool did_find_json_file)
        {
            var json_file = Resources.Load<TextAsset>(path.Replace(".json", ""));
            if(null != json_file)
            {
                did_find_json_file = true;
                return json_file.text;
            }
            else
            {
                did_find_json_file = false;
                return null;
            }
        }

        /// <summary>
        /// Three shaders use the kernel named CSMain, whose index is stored. A missing shader
        /// leaves the field null, and the FindKernel call on it then throws.
        /// </summary>
        void _load_compute_shaders()
        {
            _extract_tsdf_surface_compute_shader = Resources.Load("ComputeShaders/TSDFExtraction") as ComputeShader;
            _update_occupied_tsdf_volume_blocks_compute_shader = Resources.Load("ComputeShaders/UpdateOccupiedTSDFVolumeBlocks") as ComputeShader;
            _update_occupied_color_render_texture_tiles = Resources.Load("ComputeShaders/UpdateOccupiedColorTiles") as ComputeShader;
            _clear_tsdf_volume_compute_shader = Resources.Load("ComputeShaders/ClearTSDFVolume") as ComputeShader;
            clear_tsdf_volume_kernel_index = _clear_tsdf_volume_compute_shader.FindKernel("CSMain");
            update_occupied_tsdf_volume_blocks_kernel_index = _update_occupied_tsdf_volume_blocks_compute_shader.FindKernel("CSMain");
            update_color_render_texture_kernel_index = _update_occupied_color_render_texture_tiles.FindKernel("CSMain");
         }

        /// <summary>
        /// The avatar and box-surface materials keep any values already assigned and fall back to
        /// Resources defaults. The outline material is always loaded.
        /// </summary>
        void _load_procedural_draw_materials()
        {
            if(null == _DrawProceduralAvatarMat)
            {
                _DrawProceduralAvatarMat = Resources.Load("MaterialShaders/DefaultDrawProceduralAvatarMat",               typeof(Material)) as Material;
            }
            _DrawProceduralBoxOutlinesMat = Resources.Load("MaterialShaders/DrawProceduralBoxOutlinesMat",         typeof(Material)) as Material;
            if(null == _DrawProceduralBoxSurfaceMat)
            {
                _DrawProceduralBoxSurfaceMat = Resources.Load("MaterialShaders/DefaultDrawProceduralBoxSurfaceMat", typeof(Material)) as Material;
            }
        }

        /// <summary>
        /// Runs the setup in an order later steps depend on. The recording tables come first.
        /// Shaders are loaded before CreateBaseTexture3D binds them, and buffers exist before the
        /// listener can deliver frames. The counter buffer is created last.
        /// </summary>
        public void Start()
        {
            has_new_job = false;

            returnCodeNativeSlice = new NativeArray<int>(2, Allocator.Persistent);
            was_playback_mode_same_in_last_frame     = enable_playback_mode;

            all_cameras_array                        = new Camera[MAX_NUM_FEEDBACK_CAMERAS];

            // An empty path skips all recording setup and forces live mode.
            if("" != video_resource_json_file_path)
            {
                var json_file_found = false;
                var json_file_string = _load_resource_JSON_text_file(video_resource_json_file_path, ref json_file_found);
                if(json_file_found)
                {
                    video_resource_info                      = VideoResourceInfo.CreateFromJSON(json_file_string);
                    m_audio_source_in_child                  = gameObject.GetComponentInChildren<AudioSource>();
                    m_audio_source_in_child.clip             = Resources.Load<AudioClip>(video_resource_info.audio_player_component_description.stream_file_resource_path);
                    m_recorded_video_stream                  = Resources.Load<TextAsset>(video_resource_info.video_player_component_description.stream_file_resource_path);
                    // Playback is enabled only when both assets resolve. The byte copy below still
                    // dereferences the stream asset even when this check failed.
                    if(null != m_audio_source_in_child.clip && null != m_recorded_video_stream)
                    {
                        loaded_video_resource = true;
                    }
                    // Copies the stream bytes into a private array so the TextAsset can be
                    // unloaded straight away.
                    m_recorded_video_bytes = new byte[m_recorded_video_stream.bytes.Length];
                    Buffer.BlockCopy(m_recorded_video_stream.bytes, 0, m_recorded_video_bytes, 0, m_recorded_video_stream.bytes.Length);
                    Resources.UnloadAsset(m_recorded_video_stream);
                    int read_offset = 0;

                    // Reads the leading header directly from the first 92 bytes.
                    // MemoryMarshal.Read throws if the struct is larger than that span.
                    int flat_frame_header_size = 92;
                    avatar_recorded_stream_info_header[0] = System.Runtime.InteropServices.MemoryMarshal.Read<ProtocolHeaders.general_frame_header_t>(new ReadOnlySpan<byte>(m_recorded_video_bytes, read_offset, flat_frame_header_size));
                    read_offset += flat_frame_header_size;

                    // Frame data starts just after the length table. With 3 frames of lengths 100,
                    // 200 and 50, the table spans bytes 92 to 103 and the frames start at 104, 204
                    // and 404.
                    int running_offset       = read_offset + avatar_recorded_stream_info_header[0].num_recorded_frames * sizeof(UInt32);

                    // Read Offset data
                    for(int i = 0; i < avatar_recorded_stream_info_header[0].num_recorded_frames; i++)
                    {
                        package_lengths[i] = BitConverter.ToInt32(m_recorded_video_bytes, read_offset + i * sizeof(UInt32));
                        package_start_offsets[i] = running_offset;
                        running_offset += package_lengths[i];
                    }
                }
            } else {
                enable_playback_mode = false;

            }

            _load_compute_shaders();
            _load_procedural_draw_materials();
            _reserve_mesh_buffers();

            // Texture creation is kept on the main thread before the 3D texture and colour
            // textures are built.
            Texture.allowThreadedTextureCreation = false;
            CreateBaseTexture3D();

            // Starting size only: LoadImage in update_color_texture resizes it to the decoded
            // image. Point filtering avoids blending across tile borders.
            _packedColorTexture        = new Texture2D(1024, 512, TextureFormat.RGB24, false);
            _packedColorTexture.filterMode = FilterMode.Point;
            _packedColorTexture.Apply();

            // An 8-slice 2D array of 1280x720 ARGB32 with random write, which the tile compute
            // shader fills and the avatar material samples.
            _colorRenderTexture        = new RenderTexture(1280, 720, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            _colorRenderTexture.dimension = UnityEngine.Rendering.TextureDimension.Tex2DArray;
            _colorRenderTexture.enableRandomWrite = true;
            _colorRenderTexture.volumeDepth = 8;
            _colorRenderTexture.filterMode = FilterMode.Bilinear;
            _colorRenderTexture.Create();

            if(enable_verbose_debugging)
            {
                Debug.Log("Loaded image");
            }

            var target_volumetric_video_geometry_websocket_server = volumetric_video_geometry_websocket_server;
            var target_volumetric_video_geometry_zmq_server_socket_string = volumetric_video_geometry_zmq_server_socket_string;

            // Both receivers together are reduced to WebSocket only.
            if(enable_websocket_receiver && enable_zmq_receiver)
            {
                Debug.Log("Enabling both websocket and zmq receiver does not make much sense. Disabling the ZMQ receiver.");
                enable_zmq_receiver = false;
            }

            // HandleBinaryMessage becomes the listener's frame callback from this point on.
            _volumetricVideoListenerUpdater  = new VolumetricVideoBinaryListener(HandleBinaryMessage,
                                                    enable_websocket_receiver,
                                                    target_volumetric_video_geometry_websocket_server,
                                                    enable_zmq_receiver,
                                                    target_volumetric_video_geometry_zmq_server_socket_string,
                                                    enable_verbose_debugging);
            _volumetricVideoListenerUpdater.Start();

            prevFrameRenderMode = renderMode;

            // A one-element counter buffer, zeroed here and again before every extraction, whose
            // value afterwards becomes the draw's vertex count.
            occupied_voxel_atomic_counter_buffer = new ComputeBuffer(1, 4, ComputeBufferType.Counter);
            occupied_voxel_atomic_counter_buffer.SetData(atomic_counter_zero_clearing);
        }

        /// <summary>
        /// Marching-cubes lookup tables, created on the first extraction and released in OnDestroy.
        /// </summary>
        private ComputeBuffer cube_edge_flag_cb;
        private ComputeBuffer triangle_connection_cb;
        private ComputeBuffer brick_upload_indices_cb;
        private ComputeBuffer occupied_brick_payload_cb;

        private ComputeBuffer tile_upload_indices_cb;

        private int clear_tsdf_volume_kernel_index,
                    update_occupied_tsdf_volume_blocks_kernel_index,
                    update_color_render_texture_kernel_index;

        private ComputeBuffer occupied_voxel_atomic_counter_buffer;

        private uint avatar_playhead_idx = 0;

        /// <summary>
        /// Binds the lookup tables only once, then rebinds the brick indices, output buffers,
        /// calibration and 3D texture on each call. It dispatches one group per occupied brick, so
        /// 1200 bricks give 1200 groups. The caller must reset the counter first and read it back
        /// afterwards to know how many vertices were written.
        /// </summary>
        void MarchingCubesExtract(int active_tsdf_resolution)
        {
            if(null == cube_edge_flag_cb)
            {
                cube_edge_flag_cb = new ComputeBuffer(256, 4);
                cube_edge_flag_cb.SetData(MarchingCubesTables.CubeEdgeFlags);
            }

            if(null == triangle_connection_cb)
            {
                triangle_connection_cb = new ComputeBuffer(256*16, 4);
                triangle_connection_cb.SetData(MarchingCubesTables.TriangleConnectionTable);
            }

            if(!is_mc_shader_setup)
            {
                _extract_tsdf_surface_compute_shader.SetBuffer(0, "_CubeEdgeFlags", cube_edge_flag_cb);
                _extract_tsdf_surface_compute_shader.SetBuffer(0, "_TriangleConnectionTable", triangle_connection_cb);
                is_mc_shader_setup = true;
            }

            _extract_tsdf_surface_compute_shader.SetBuffer(0, "OccupiedBrickIndicesBuffer", brick_upload_indices_cb);

            _extract_tsdf_surface_compute_shader.SetBuffer(0, "Vertices", _vertexBufferGPUWritable);
            _extract_tsdf_surface_compute_shader.SetBuffer(0, "UVs",      _uvBufferGPUWritable);

            _extract_tsdf_surface_compute_shader.SetMatrixArray( "WorldToColorCamMatrices"    , world_to_color_cam_matrices);
            _extract_tsdf_surface_compute_shader.SetVectorArray(  "ColorCamIntrinsics"        , color_cam_intrinsics);
            _extract_tsdf_surface_compute_shader.SetMatrix(      "VolumeToCaptureSpaceMatrix" , volume_to_capture_space_transform);
            _extract_tsdf_surface_compute_shader.SetBuffer(0, "counterBuffer", occupied_voxel_atomic_counter_buffer);
            _extract_tsdf_surface_compute_shader.SetTexture(0, "TSDFVolumeToRead", _RenderTextureTSDFTexture);

            _extract_tsdf_surface_compute_shader.Dispatch(0, 
                                                        occupied_tsdf_front_message_header.geometry.num_occupied_bricks[0],
                                                        1,
                                                        1);
        }

        private void update_tsdf_volume()
        {

        }

        /// <summary>
        /// Does nothing when the front frame carries no image. Otherwise it decodes the image,
        /// uploads the occupied tile indices, and dispatches the tile copy into the colour texture
        /// array. It reads the front block indices, so it must run inside Update's locked section.
        /// </summary>
        void update_color_texture(ref ProtocolHeaders.occupied_color_block_texture_info_t reference_texture_header)
        {
            if(0 != reference_texture_header.color_data_payload_length[0])
            {
                var colorImageLoaded = _packedColorTexture.LoadImage(
                                    received_compressed_jpeg_image.SubArray(
                                        0, 
                                        reference_texture_header.color_data_payload_length[0]),
                                    false);

                if(enable_verbose_debugging)
                {
                    if(true == colorImageLoaded)
                    {
                        Debug.Log("Managed to decompress image!");
                    }
                    else
                    {
                        Debug.Log("Failed to decompress image!");
                    }
                    Debug.Log("Received that many occupied tiles: " + reference_texture_header.num_occupied_tiles[0]);
                }

                // Copy tile indices into GPU buffer
                NativeArray<byte> buffer = tile_upload_indices_cb.BeginWrite<byte>(
                            0, 
                            reference_texture_header.num_occupied_tiles[0] * sizeof(UInt32));
                var buffer_slice = buffer.Reinterpret<byte>(1);
                NativeArray<byte>.Copy(received_decompressed_block_indices_payload, 
                                0, buffer_slice, 0, 
                                reference_texture_header.num_occupied_tiles[0] * sizeof(UInt32));
                tile_upload_indices_cb.EndWrite<byte>(reference_texture_header.num_occupied_tiles[0] * sizeof(UInt32));

                if(reference_texture_header.num_occupied_tiles[0] > 0)
                {
                    _update_occupied_color_render_texture_tiles.SetBuffer(update_color_render_texture_kernel_index,
                                "OccupiedTileIndicesBuffer", tile_upload_indices_cb);
                    _update_occupied_color_render_texture_tiles.SetTexture(update_color_render_texture_kernel_index,
                                "_packedColorTexture", _packedColorTexture);
                    _update_occupied_color_render_texture_tiles.SetTexture(update_color_render_texture_kernel_index,
                                "ColorRenderTextureToWrite", _colorRenderTexture);

                    // Lays tiles out in rows of up to 128 groups. With 300 tiles, rows_needed =
                    // (300 + 127) / 128 = 3 and cols_needed = 128, giving 384 groups, and
                    // NumOccupiedTilesToUpdate = 300 lets the shader ignore the extra 84. With 50
                    // tiles there is one row of 50 columns.
                    int cols_tiles = 128;
                    int rows_tiles = 128;

                    int rows_needed = ((reference_texture_header.num_occupied_tiles[0] + (cols_tiles - 1)) / cols_tiles);
                    int cols_needed = rows_tiles;

                    if(1 == rows_needed)
                    {
                        cols_needed = reference_texture_header.num_occupied_tiles[0];
                    }

                    if(enable_verbose_debugging)
                    {
                        Debug.Log("Cols and rows needed: " + cols_needed + ", " + rows_needed);
                    }

                    _update_occupied_color_render_texture_tiles.SetInt("NumOccupiedTilesToUpdate", 
                            reference_texture_header.num_occupied_tiles[0]);
                    _update_occupied_color_render_texture_tiles.SetInt("TilesInCol", cols_needed);
                    _update_occupied_color_render_texture_tiles.SetInt("TilesInRow", rows_needed);
                    _update_occupied_color_render_texture_tiles.Dispatch(update_color_render_texture_kernel_index,
                                                            cols_needed,
                                                            rows_needed,
                                                            1);
                }
            }
        }

        

        /// <summary>
        /// Builds one view-projection-times-object matrix and resolution per mono camera, and two
        /// per stereo camera (left eye, then right). The count is bumped for each stereo camera.
        /// For example, one mono and one stereo camera give GetAllCameras = 2 but 3 feedback
        /// entries. With feedback disabled the count is 0.
        /// </summary>
        void _prepare_viewing_feedback()
        {
            if(send_viewing_feedback)
            {
                num_pieces_of_feedback[0] = Camera.GetAllCameras(all_cameras_array);
                var num_cams_including_stereoscopic_ones = num_pieces_of_feedback[0];
                int curr_feedback_index                  = 0;
                for(int cam_id = 0; cam_id < num_cams_including_stereoscopic_ones; cam_id++)
                {

                    if(!all_cameras_array[cam_id].stereoEnabled)
                    {
                        feedback_view_projection_matrices_to_submit[curr_feedback_index] = all_cameras_array[cam_id].projectionMatrix 
                                                                * all_cameras_array[cam_id].worldToCameraMatrix
                                                                * gameObject.transform.localToWorldMatrix;
                        curr_resolution_to_fill_in.x             = all_cameras_array[cam_id].pixelWidth;
                        curr_resolution_to_fill_in.y             = all_cameras_array[cam_id].pixelHeight;
                        feedback_resolutions_to_submit[curr_feedback_index] = curr_resolution_to_fill_in;

                        ++curr_feedback_index;
                    }
                    else
                    {
                        feedback_view_projection_matrices_to_submit[curr_feedback_index] = all_cameras_array[cam_id].GetStereoProjectionMatrix(Camera.StereoscopicEye.Left) 
                                                                * all_cameras_array[cam_id].GetStereoViewMatrix(Camera.StereoscopicEye.Left)
                                                                * gameObject.transform.localToWorldMatrix;
                        curr_resolution_to_fill_in.x             = all_cameras_array[cam_id].pixelWidth;
                        curr_resolution_to_fill_in.y             = all_cameras_array[cam_id].pixelHeight;
                        feedback_resolutions_to_submit[curr_feedback_index] = curr_resolution_to_fill_in;

                        ++curr_feedback_index;
                        feedback_view_projection_matrices_to_submit[curr_feedback_index] = all_cameras_array[cam_id].GetStereoProjectionMatrix(Camera.StereoscopicEye.Right) 
                                                                * all_cameras_array[cam_id].GetStereoViewMatrix(Camera.StereoscopicEye.Right)
                                                                * gameObject.transform.localToWorldMatrix;
                        curr_resolution_to_fill_in.x             = all_cameras_array[cam_id].pixelWidth;
                        curr_resolution_to_fill_in.y             = all_cameras_array[cam_id].pixelHeight;
                        feedback_resolutions_to_submit[curr_feedback_index] = curr_resolution_to_fill_in;

                        ++curr_feedback_index;
                        num_pieces_of_feedback[0]++;
                    }
                }
            }
            else
            {
                num_pieces_of_feedback[0] = 0;
            }

        }

        /// <summary>
        /// Sends the camera feedback once per frame after all Updates. An ArgumentException, raised
        /// when the camera array is too small for GetAllCameras, is logged and that frame's
        /// feedback is skipped.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                _prepare_viewing_feedback();

                _volumetricVideoListenerUpdater.SendViewingFeedback(
                                                    ref num_pieces_of_feedback,
                                                    ref feedback_view_projection_matrices_to_submit,
                                                    ref feedback_resolutions_to_submit);
            }
            catch(ArgumentException e)
            {
                Debug.Log("More than " + MAX_NUM_FEEDBACK_CAMERAS + " feedback cameras in the scene. Can not give feedback.");
            }

        }

        /// <summary>
        /// Each frame it feeds one frame from the recording or pumps live messages, then consumes
        /// any pending upload under the mutex. It then chooses a render mode and draws: the
        /// placeholder box until data arrives, and afterwards the isosurface or the triangle mesh.
        /// </summary>
        private void Update()
        {
            if(enable_playback_mode)
            {
                _volumetricVideoListenerUpdater.ignore_incoming_messages = true;
                if(was_playback_mode_same_in_last_frame != enable_playback_mode)
                {
                    needs_replay = true;
                }

                if(loaded_video_resource)
                {
                    if(!m_audio_source_in_child.isPlaying)
                    {
                        // Play is called only while the audio is stopped, so a running clip is
                        // never restarted by a replay request.
                        if(loop_recording || needs_replay)
                        {
                            m_audio_source_in_child.Play();
                            needs_replay = false;
                        }
                    }

                    // Maps audio time to a frame index as floor((time + offset) * fps), clamped to
                    // the last frame. At 2.51 s, offset 0 and 30 fps the index is floor(75.3) =
                    // 75. With 60 frames it clamps to 59 once the clip passes the end.
                    int playhead = (int)Math.Floor((m_audio_source_in_child.time
                                            + video_resource_info.video_player_component_description.offset_in_seconds)
                                            * video_resource_info.video_player_component_description.playback_framerate);
                    playhead = Math.Min(playhead, avatar_recorded_stream_info_header[0].num_recorded_frames-1);

                    // Copies the chosen package into the staging array and hands exactly its
                    // length to the listener.
                    Buffer.BlockCopy(m_recorded_video_bytes, package_start_offsets[playhead], max_message_size_arr, 0, package_lengths[playhead]);
                    _volumetricVideoListenerUpdater.Update(max_message_size_arr.SubArray(0, package_lengths[playhead]));
                }
            }
            else
            {
                // Leaving playback stops the audio, so switching back later counts as a change and
                // replays from the start.
                _volumetricVideoListenerUpdater.ignore_incoming_messages = false;

                if(loaded_video_resource && m_audio_source_in_child.isPlaying)
                {
                    m_audio_source_in_child.Stop();
                }

                _volumetricVideoListenerUpdater.Update();
            }
            was_playback_mode_same_in_last_frame = enable_playback_mode;
            
            // The lock plus the compare-exchange ensures that each published frame is uploaded at
            // most once and never while HandleBinaryMessage is swapping.
            _TSDFUpdateMutex.WaitOne();
            if(1 == Interlocked.CompareExchange(
                ref _hasNewDataToUpload, 0, 1) )
            {
                received_any_data_already = true;

                if(0 == front_general_message_header.surface_data_send_mode_type[0])
                {
                    renderMode = TSDFRenderMode.TSDFIsosurfaceExtraction;

                    // upload color texture
                    update_color_texture(ref occupied_tsdf_front_message_header.texture);

                    // VolDims is pushed to both shaders only when the active resolution differs
                    // from what was last set, after which last_set_tsdf_res holds a copy rather
                    // than a shared reference.
                    bool tsdf_res_changed = false;

                    for(int axis_id = 0; axis_id < 3; axis_id++)
                    {
                        if(last_set_tsdf_res[axis_id] != _ActiveTSDFResolution[axis_id])
                        {
                            tsdf_res_changed = true;
                            break;
                        }
                    }

                    if(tsdf_res_changed)
                    {
                        // update compute shader volume resolution
                        for(int axis_id = 0; axis_id < 3; axis_id++)
                        {
                            volume_dims_info_mc[axis_id] = _ActiveTSDFResolution[axis_id];
                        }
                        _extract_tsdf_surface_compute_shader.SetInts("VolDims", volume_dims_info_mc);
                        _update_occupied_tsdf_volume_blocks_compute_shader.SetInts("VolDims", volume_dims_info_mc);
                        last_set_tsdf_res = (int[])_ActiveTSDFResolution.Clone();
                    }

                    // The whole volume is cleared before this frame's bricks are written, so
                    // bricks missing from this frame disappear rather than persisting.
                    _clear_tsdf_volume_compute_shader.SetTexture(clear_tsdf_volume_kernel_index, 
                                "TSDFVolumeToWrite",                              _RenderTextureTSDFTexture);
                    _clear_tsdf_volume_compute_shader.Dispatch(clear_tsdf_volume_kernel_index, 
                               _ActiveTSDFResolution[0] / OPTIMAL_BLOCK_SIZE_X, 
                               _ActiveTSDFResolution[1] / OPTIMAL_BLOCK_SIZE_Y, 
                               _ActiveTSDFResolution[2] / OPTIMAL_BLOCK_SIZE_Z);

                    NativeArray<uint> NativebyteComplete;
                    NativeArray<byte> NativebyteSlice;
                    NativeArray<byte> DestinationNativeArrayComplete;
                    NativeArray<byte> DestinationNativeArray;

                    // Copy number of occupied tsdf voxels
                    NativebyteComplete = brick_upload_indices_cb.BeginWrite<uint>( 0, 
                                                  occupied_tsdf_front_message_header.geometry.num_occupied_bricks[0]);
                    NativebyteSlice = NativebyteComplete.Reinterpret<byte>(sizeof(UInt32));
                    NativeArray<byte>.Copy(received_decompressed_tsdf_payload, 
                                   0, NativebyteSlice, 0, 
                                   occupied_tsdf_front_message_header.geometry.num_occupied_bricks[0] * sizeof(UInt32));
                    brick_upload_indices_cb.EndWrite<uint>( occupied_tsdf_front_message_header.geometry.num_occupied_bricks[0]);

                    // Copy Occupied TSDF Volume data and upload it to GPU
                    _update_occupied_tsdf_volume_blocks_compute_shader.SetInts("VolDims", 
                                volume_dims_info_mc);

                    // Voxel data starts right after the indices. With 1000 bricks, indices take
                    // bytes 0 to 3999 and voxels bytes 4000 to 67999 (1000 * 64).
                    var bricks_payload_size_in_bytes = OPTIMAL_BLOCK_SIZE_X 
                                                    * OPTIMAL_BLOCK_SIZE_Y
                                                    * OPTIMAL_BLOCK_SIZE_Z;
                    // Copy TSDF Volume Bricks data per brick
                    DestinationNativeArrayComplete = occupied_brick_payload_cb.BeginWrite<byte>( 0, 
                                                  occupied_tsdf_front_message_header.geometry.num_occupied_bricks[0]
                                                  * bricks_payload_size_in_bytes);
                    DestinationNativeArray = DestinationNativeArrayComplete.Reinterpret<byte>(1);
                    NativeArray<byte>.Copy(received_decompressed_tsdf_payload, 
                                0 + occupied_tsdf_front_message_header.geometry.num_occupied_bricks[0] 
                                * sizeof(UInt32), 
                                                    DestinationNativeArray, 0, 
                                                    occupied_tsdf_front_message_header.geometry.num_occupied_bricks[0]
                                                    * bricks_payload_size_in_bytes);
                    occupied_brick_payload_cb.EndWrite<byte>( occupied_tsdf_front_message_header.geometry.num_occupied_bricks[0]
                                                  * bricks_payload_size_in_bytes);
                    // One group per occupied brick scatters its 64 voxels into the cleared 3D
                    // texture.
                    _update_occupied_tsdf_volume_blocks_compute_shader.Dispatch(0, 
                               occupied_tsdf_front_message_header.geometry.num_occupied_bricks[0], 1, 1);

                    // upload calibration data
                    if(!did_update_calibration_data)
                    {
                        for(int cam_id = 0; cam_id < occupied_tsdf_front_message_header.calibration.num_rgbd_cameras[0]; cam_id++)
                        {
                            for(int i = 0; i < 16; i++)
                            {
                                int calib_write_offset = cam_id * 16 + i;
                                world_to_color_cam_matrices[cam_id][i] = received_decompressed_calibration_payload[calib_write_offset];
                            }
                        }

                        for(int cam_id = 0; cam_id < occupied_tsdf_front_message_header.calibration.num_rgbd_cameras[0]; cam_id++)
                        {
                            for(int i = 0; i < 4; i++)
                            {
                                int calib_write_offset = occupied_tsdf_front_message_header.calibration.num_rgbd_cameras[0] * 16 
                                                        + cam_id * 4 + i;

                                
                                color_cam_intrinsics[cam_id][i] = received_decompressed_calibration_payload[calib_write_offset];
                            }
                        }

                        for(int i = 0; i < 16; i++)
                        {
                            volume_to_capture_space_transform[i] = occupied_tsdf_front_message_header.general.vol_to_world_transform[i];
                        }

                        did_update_calibration_data = true;
                    }

                    // Resets the counter, extracts, and then reads the counter back to the CPU.
                    // GetData waits for the GPU, so the draw below uses this frame's vertex count.
                    if(TSDFRenderMode.TSDFIsosurfaceExtraction == renderMode)
                    {
                        if(prevFrameRenderMode != renderMode 
                            || did_resolution_change)
                        {
                            did_resolution_change = false;
                        }

                        occupied_voxel_atomic_counter_buffer.SetData(atomic_counter_zero_clearing);

                        // update display
                        MarchingCubesExtract(_ActiveTSDFResolution[0]);

                        occupied_voxel_atomic_counter_buffer.GetData(atomic_counter_debug_buffer);
                    }
                    else if((TSDFRenderMode.TSDFRaycasting == renderMode
                            || did_resolution_change))
                    {
                        if(prevFrameRenderMode != renderMode)
                        {
                            Debug.Log("TSDF-Raycasting is currently not explciitly supported");
                        }
                    }
                } else if( 1 == front_general_message_header.surface_data_send_mode_type[0] )
                {
                    // upload color texture
                    update_color_texture(ref triangle_front_message_header.texture);
                    renderMode = TSDFRenderMode.VolumetricMesh;
                    // Uploads only the counts in the header: num_indices * 4 bytes of indices,
                    // num_vertices * 12 bytes of positions and num_vertices * 8 bytes of UVs. A
                    // frame with zero vertices keeps the previous buffer contents.
                    if(triangle_front_message_header.geometry.num_vertices[0] > 0)
                    {
                        int num_bytes_of_vertex_data = triangle_front_message_header.geometry.num_vertices[0] * 3 * sizeof(float);
                        _indexBufferGPUWritable.SetData(
                                received_decompressed_triangle_index_payload, 0, 
                                0, 
                                triangle_front_message_header.geometry.num_indices[0] * sizeof(UInt32));
                        _vertexBufferGPUWritable.SetData(
                                received_decompressed_triangle_position_payload, 0, 
                                0, 
                                num_bytes_of_vertex_data);
                        _uvBufferGPUWritable.SetData(
                                    received_decompressed_triangle_uv_payload, 0, 
                                    0, 
                                    triangle_front_message_header.geometry.num_vertices[0] * 2 * sizeof(int));

                        if(enable_verbose_debugging)
                        {
                            Debug.Log("Going to copy memory for that many vertices: " + triangle_front_message_header.geometry.num_vertices[0]); 
                        }
                    }   

                    // Reads three floats from each of four fixed byte offsets in the pose data,
                    // one set per limb target.
                    if(1 == triangle_front_message_header.general.pose_type[0])
                    {
                        var original_left_hand  = new float[3];
                        var original_right_hand = new float[3];

                        var original_left_leg  = new float[3];
                        var original_right_leg = new float[3];

                        Buffer.BlockCopy(received_pose_data, 256 , original_left_hand, 0, 3 * sizeof(float));
                        Buffer.BlockCopy(received_pose_data, 480 , original_right_hand, 0, 3 * sizeof(float));
                        Buffer.BlockCopy(received_pose_data, 672 , original_left_leg, 0, 3 * sizeof(float));
                        Buffer.BlockCopy(received_pose_data, 800 , original_right_leg, 0, 3 * sizeof(float));

                        // Each frame moves a target halfway toward its pose position: from x = 0
                        // toward 1 it goes 0.5, then 0.75, then 0.875.
                        var handFactor = 0.5f;

                        if(null != leftHandGameObject)
                        {
                            var left_hand_translation = new Vector3(original_left_hand[0], 
                                                                 original_left_hand[1],
                                                                 original_left_hand[2]);
                            leftHandGameObject.transform.localPosition   = Vector3.Lerp(leftHandGameObject.transform.localPosition,   left_hand_translation,  handFactor);
                        }

                        if(null != rightHandGameObject)
                        {
                            var right_hand_translation = new Vector3(original_right_hand[0], 
                                                                 original_right_hand[1],
                                                                 original_right_hand[2]);
                            rightHandGameObject.transform.localPosition  = Vector3.Lerp(rightHandGameObject.transform.localPosition,  right_hand_translation, handFactor);
                        }

                        if(null != leftFootGameObject)
                        {
                            var left__foot_translation = new Vector3(original_left_leg[0], 
                                                                 original_left_leg[1],
                                                                 original_left_leg[2]);
                            leftFootGameObject.transform.localPosition   = Vector3.Lerp(leftFootGameObject.transform.localPosition,   left__foot_translation,  handFactor);
                        }

                        if(null != rightFootGameObject)
                        {
                            var right_foot_translation = new Vector3(original_right_leg[0], 
                                                                 original_right_leg[1],
                                                                 original_right_leg[2]);
                            rightFootGameObject.transform.localPosition  = Vector3.Lerp(rightFootGameObject.transform.localPosition,  right_foot_translation, handFactor);
                        }
                    }
                }
            }
            _TSDFUpdateMutex.ReleaseMutex();

            prevFrameRenderMode = renderMode;
            
            // Bounds takes center then size, so the bounds below are centered at the origin and
            // extend 10000 along each axis.
            var boundsCenter = new Vector4(10000f, 10000f, 10000f, 0.0f);
            var boundsSize   = new Vector4(000f, 0f, 0f, 1.0f);

            // The constructor takes columns, so this is an identity rotation with a translation of
            // (-0.5, 0, -0.5) in the last column.
            var boundsRotation = new Matrix4x4(
                new Vector4(1.0f, 0.0f, 0.0f, 0.0f),
                new Vector4(0.0f, 1.0f, 0.0f, 0.0f),
                new Vector4(0.0f, 0.0f, 1.0f, 0.0f),
                new Vector4(-0.5f, 0.0f, -0.5f, 1.0f)
            );

            // Until the first frame is uploaded, a 36-vertex, 12-triangle box is drawn. The second
            // _ObjectToWorld assignment, which includes the offset matrix, replaces the first.
            // Once any data has arrived, the child MeshRenderer is disabled every frame.
            if(!received_any_data_already)
            {
                procedural_render_params_box_surface.material = _DrawProceduralBoxSurfaceMat;
                procedural_render_params_box_surface.worldBounds = new Bounds(
                                                                            boundsSize,
                                                                            boundsCenter);
                procedural_render_params_box_surface.matProps = new MaterialPropertyBlock();
                procedural_render_params_box_surface.matProps.SetMatrix("_ObjectToWorld",
                        gameObject.transform.localToWorldMatrix);
                procedural_render_params_box_surface.receiveShadows = false;
                procedural_render_params_box_surface.shadowCastingMode =  ShadowCastingMode.Off;
                procedural_render_params_box_surface.matProps.SetMatrix("_ObjectToWorld",
                        gameObject.transform.localToWorldMatrix * boundsRotation);
                Graphics.RenderPrimitives(procedural_render_params_box_surface, 
                                            MeshTopology.Triangles, 
                                            36, 1);
            }
            else
            {
                GetComponentInChildren<MeshRenderer>().enabled = false;
            }

            // Configures the isosurface draw once, binding the shared vertex and UV buffers. Each
            // frame it updates the transform and draws as many vertices as the extraction counter
            // reported.
            if(TSDFRenderMode.TSDFIsosurfaceExtraction == renderMode)
            {
                // isosurface draw
                if(!configured_render_params_already)
                {
                    procedural_render_params.material                       =   _DrawProceduralAvatarMat;
                    procedural_render_params.worldBounds                    =   new Bounds(
                                                                                    boundsSize,
                                                                                    boundsCenter);
                    procedural_render_params.matProps                       =   new MaterialPropertyBlock();
                    procedural_render_params.matProps.SetBuffer("_Positions", _vertexBufferGPUWritable);
                    procedural_render_params.matProps.SetBuffer("_UVs",       _uvBufferGPUWritable);
                    procedural_render_params.matProps.SetMatrix("_ObjectToWorld",
                            gameObject.transform.localToWorldMatrix);
                    procedural_render_params.matProps.SetTexture("_colorRenderTexture", 
                                        _colorRenderTexture);
                    procedural_render_params.receiveShadows                 =   true;
                    procedural_render_params.shadowCastingMode              =   ShadowCastingMode.On;

                    configured_render_params_already = true;
                }


                procedural_render_params.matProps.SetMatrix("_ObjectToWorld",
                        gameObject.transform.localToWorldMatrix * boundsRotation);
                Graphics.RenderPrimitives(procedural_render_params, 
                                        MeshTopology.Triangles, 
                                        atomic_counter_debug_buffer[0], 
                                        1);
            }
            else if(TSDFRenderMode.VolumetricMesh == renderMode)
            {
                // volumetric mesh draw
                if(draw_unpacked_texture)
                {
                    UInt32[] mesh_indices = {
                            0, 1, 2,
                            1, 3, 2,
                            0, 2, 1,
                            1, 2, 3, 
                    };

                    float[] mesh_vertices = {
                            0.0f, 0.0f, 0.0f,
                            1.0f, 0.0f, 0.0f,
                            0.0f, 1.0f, 0.0f,
                            1.0f, 1.0f, 0.0f,
                    };

                    _vertexBufferGPUWritable.SetData(mesh_vertices);

                    float[] mesh_uvs = {
                        0, 0,
                        1, 0,
                        0, 1,
                        1, 1,
                    };

                    for(int i = 0; i < mesh_uvs.Length; i++)
                    {
                        mesh_uvs[i] *= 1.0f/m_current_texture_lod_scaling;
                    }

                    _uvBufferGPUWritable.SetData(mesh_uvs);

                    _indexBufferGPUWritable.SetData(mesh_indices);

                    triangle_front_message_header.geometry.num_vertices[0] = 4; 
                    triangle_front_message_header.geometry.num_indices[0] = 12; 
                }

                
                // Configured once, sharing the same buffers, material and colour texture as the
                // isosurface draw but through separate RenderParams.
                if(!configured_render_params_volumetric_mesh_already)
                {
                    procedural_render_params_volumetric_mesh.material                       =   _DrawProceduralAvatarMat;
                    procedural_render_params_volumetric_mesh.worldBounds                    =   new Bounds(
                                                                                    boundsSize,
                                                                                    boundsCenter);
                    procedural_render_params_volumetric_mesh.matProps                       =   new MaterialPropertyBlock();
                    procedural_render_params_volumetric_mesh.matProps.SetBuffer("_Positions", _vertexBufferGPUWritable);
                    procedural_render_params_volumetric_mesh.matProps.SetBuffer("_UVs",       _uvBufferGPUWritable);
                    procedural_render_params_volumetric_mesh.matProps.SetMatrix("_ObjectToWorld",
                            gameObject.transform.localToWorldMatrix);
                    procedural_render_params_volumetric_mesh.matProps.SetTexture("_colorRenderTexture", 
                                        _colorRenderTexture);
                    procedural_render_params_volumetric_mesh.receiveShadows                 =   true;
                    procedural_render_params_volumetric_mesh.shadowCastingMode              =   ShadowCastingMode.On;

                    configured_render_params_volumetric_mesh_already = true;
                } 
                
                // Draws only when the front frame has indices, using the index buffer and
                // num_indices as the count.
                if(triangle_front_message_header.geometry.num_indices[0] > 0)
                {
                    procedural_render_params_volumetric_mesh.matProps.SetMatrix("_ObjectToWorld",
                            gameObject.transform.localToWorldMatrix );
                    procedural_render_params_volumetric_mesh.matProps.SetFloat("_texture_lod_scaling",
                                                        m_current_texture_lod_scaling);
                    if(!draw_unpacked_texture)
                    {
                        Graphics.RenderPrimitivesIndexed(procedural_render_params_volumetric_mesh, 
                                                    MeshTopology.Triangles, 
                                                    _indexBufferGPUWritable,
                                                    triangle_front_message_header.geometry.num_indices[0], 
                                                    0, 
                                                    1);
                    }
                    else
                    {   
                        Graphics.RenderPrimitivesIndexed(procedural_render_params_volumetric_mesh, 
                                                    MeshTopology.Triangles, 
                                                    _indexBufferGPUWritable,
                                                    triangle_front_message_header.geometry.num_indices[0], 
                                                    0, 
                                                    1);
                    }
                }   
            }
        }

         /// <summary>
         /// Disposes the persistent NativeArray, stops the listener, and releases every compute
         /// buffer, graphics buffer and render texture created earlier. The null-conditional calls
         /// cover buffers that were never created.
         /// </summary>
         private void OnDestroy()
         {
             returnCodeNativeSlice.Dispose();
             _volumetricVideoListenerUpdater.Stop();
             occupied_voxel_atomic_counter_buffer?.Dispose(); 
             cube_edge_flag_cb?.Dispose(); 
             triangle_connection_cb?.Dispose(); 
             brick_upload_indices_cb?.Dispose(); 
             occupied_brick_payload_cb?.Dispose(); 
             tile_upload_indices_cb?.Dispose(); 
             _indexBufferGPUWritable?.Dispose();
             _vertexBufferGPUWritable?.Dispose();
             _uvBufferGPUWritable?.Dispose();
             _colorRenderTexture?.Release();
             _RenderTextureTSDFTexture?.Release();
         }

    }
}
