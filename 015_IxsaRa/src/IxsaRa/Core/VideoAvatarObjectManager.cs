/*
 * Keeps a single instance. On Init, it places a volumetric avatar under itself for each entry in
 * the active scene's video avatar settings, positions it from that entry and points it at the
 * entry's websocket server. Clear destroys those children. Init does not clear them, so calling
 * Init twice without Clear leaves two sets.
 */
using UnityEngine;
using IxsaRa.ViewingSetupModule;
using VALTEZA.VolumetricVideo;

namespace IxsaRa.Core
{
    /// <summary>
    /// Manages video avatar objects in the scene.
    /// The video avatar objects are defined in the scene manifest.
    /// </summary>
    public class VideoAvatarObjectManager : MonoBehaviour
    {
        public static VideoAvatarObjectManager instance { get; private set; }

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                // Only the duplicate component is destroyed, not its GameObject.
                Destroy(this);
            }
            else
            {
                instance = this;
            }
        }


        /// <summary>
        /// Destroys all children game objects.
        /// </summary>
        public void Clear()
        {
            // Destroy takes effect at the end of the frame, so the children are still present
            // right after Clear returns.
            foreach (Transform child in transform)
            {
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Initializes the module based on its underlying system.
        /// </summary>
        public void Init()
        {

            VideoAvatarObjectSettings settings = SceneManager.instance.GetActiveSceneDescription().videoAvatarObjectSettings;
            // A null list skips all setup, including the LZ4 and shader settings.
            if (settings.videoAvatarObjects != null)
            {
                // LZ4 library settings
                K4os.Compression.LZ4.LZ4Codec.Enforce32 = true;

                // check viewing setup type
                var viewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();
                bool singleStereoFlag = false;
                // Only this device type turns on the shader keyword. Once enabled, nothing here
                // turns it off again.
                if (viewingSetup.deviceType == ViewingSetup.DeviceType.HEADSET_DUAL_MOVING_SINGLE_STEREO)
                {
                    singleStereoFlag = true;
                }

                if (singleStereoFlag)
                {
                    Shader.EnableKeyword("RalbeTor_SINGLE_STEREO");
                }


                // add additional volumetric avatar objects
                foreach (VideoAvatarObject volumetricAvatarObject in settings.videoAvatarObjects)
                {
                    // The prefab is loaded from Resources on each pass, and the instance name gets
                    // the entry name appended after an underscore.
                    GameObject volumetricAvatar = Instantiate(Resources.Load("ProxyGeometry/VolumetricAvatar_TransformableParent", typeof(GameObject))) as GameObject;
                    volumetricAvatar.name = volumetricAvatar.name + "_" + volumetricAvatarObject.name;
                    // Passing false keeps the prefab's local values, which the next lines replace
                    // with the entry's position, rotation from Euler angles, and scale.
                    volumetricAvatar.transform.SetParent(transform, false);
                    volumetricAvatar.transform.localPosition = volumetricAvatarObject.pos;
                    volumetricAvatar.transform.localRotation = Quaternion.Euler(volumetricAvatarObject.rot);
                    volumetricAvatar.transform.localScale = volumetricAvatarObject.scale;

                    // Passing true lets the updater be found on an inactive child.
                    VolumetricVideoUpdater vvu = volumetricAvatar.GetComponentInChildren<VolumetricVideoUpdater>(true);
                    vvu.volumetric_video_geometry_websocket_server = volumetricAvatarObject.websocketServer;
                    vvu.send_viewing_feedback = volumetricAvatarObject.sendViewingFeedback;
                }
            }

        }
    }
}
