/*
 * Marks part of an avatar prefab by type and applies color, transparency and local-view hiding to
 * the renderers beneath it.
 */
using UnityEngine;

namespace IxsaRa.People
{
    public class AvatarBodyPart: MonoBehaviour
    {
        public AvatarBodyPartType bodyPartType = AvatarBodyPartType.HEAD;
        public bool hideForSelf = false;
        public bool isAudioPeerPosition = false;
        public bool recolorableFlag = true;
        
        /// <summary>
        /// Parts with recolorableFlag off keep their colors. Otherwise every renderer below,
        /// inactive ones included, gets its material color set.
        /// </summary>
        public void ApplyColor(Color color)
        {
            if (!recolorableFlag)
                return;

            foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>(true)) {
                renderer.material.color = color;
            }
        }

        public void ApplyTransparency(float transparency)
        {
            // HACK: Avoid problems switching from transparent
            if (transparency == 1.0f) {
                transparency += 0.001f;
            }
            
            // Writes the value to each material's _Transparency property. Renderers are turned off
            // at 1 or above, so a part at 1.001 stops drawing.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) {
                foreach (Material material in renderer.materials) {
                    material.SetFloat("_Transparency", transparency);
                }

                // Prevent drawfalls
                renderer.enabled = !(transparency >= 1.0f);
            }
        }

        /// <summary>
        /// For the local user, parts flagged hideForSelf are deactivated; remote avatars still show
        /// them.
        /// </summary>
        public void Initialize(bool isLocal)
        {
            if (isLocal) {
                if (hideForSelf) {
                    gameObject.SetActive(false);
                }
            }
        }
    }
}
