/*
 * Mirrors a Light's enabled state, color, range, spot angle, intensity, shadow settings and
 * culling layers as network properties. Each public Set method writes its property. The matching
 * Apply handler writes the value into the Light component when the property changes. Start values
 * are read from the Light and its GameObject in Awake, so the setup in the scene is what the
 * properties begin with.
 */
using System.Collections.Generic;
using UnityEngine;
using TelneMex;

namespace IxsaRa.Core
{
    public class NetworkLight : NetworkWorldspaceTransformObject
    {
        private NetworkProperty<bool> enabledFlag;
        private NetworkProperty<Color> color;
        private NetworkProperty<float> range;
        private NetworkProperty<float> angle;
        private NetworkProperty<float> intensity;

        private NetworkProperty<LightShadows> shadowType;
        private NetworkProperty<float> shadowBias;
        private NetworkProperty<float> shadowNearPlane;

        private NetworkProperty<List<string>> cullingLayers;

        private Light networkLight;

        protected override void Awake()
        {
            // Needs a Light on the same GameObject, since every property below except
            // cullingLayers reads its start value from it.
            networkLight = GetComponent<Light>();
            enabledFlag = new NetworkProperty<bool>(ApplyEnableFlag, gameObject.activeSelf);
            color = new NetworkProperty<Color>(ApplyColor, networkLight.color);
            range = new NetworkProperty<float>(ApplyRange, networkLight.range);
            angle = new NetworkProperty<float>(ApplyAngle, networkLight.spotAngle);
            intensity = new NetworkProperty<float>(ApplyIntensity, networkLight.intensity);

            shadowType = new NetworkProperty<LightShadows>(ApplyShadowType, networkLight.shadows);
            shadowBias = new NetworkProperty<float>(ApplyShadowBias, networkLight.shadowBias);
            shadowNearPlane = new NetworkProperty<float>(ApplyShadowNearPlane, networkLight.shadowNearPlane);

            // Unlike the others, this property gets no start value. The culling mask stays as set
            // in the scene until a list is applied.
            cullingLayers = new NetworkProperty<List<string>>(ApplyCullingLayers);


            AddProperty("enabledFlag", enabledFlag);
            AddProperty("color", color);
            AddProperty("range", range);
            AddProperty("angle", angle);
            AddProperty("intensity", intensity);

            AddProperty("shadowType", shadowType);
            AddProperty("shadowBias", shadowBias);
            AddProperty("shadowNearPlane", shadowNearPlane);

            AddProperty("cullingLayers", cullingLayers);

            // All nine properties are added before base.Awake runs.
            base.Awake();
        }

        public void SetEnableFlag(bool flag)
        {
            enabledFlag.Set(flag);
        }

        private void ApplyEnableFlag(bool flag)
        {
            // True reactivates the GameObject as well as the Light. False only disables the Light
            // component and leaves the GameObject active, so its other components keep running.
            if (flag)
            {
                gameObject.SetActive(true);
            }

            networkLight.enabled = flag;
        }

        public void SetColor(Color color)
        {
            this.color.Set(color);
        }

        private void ApplyColor(Color color)
        {
            networkLight.color = color;
        }

        public void SetRange(float value)
        {
            range.Set(value);
        }

        private void ApplyRange(float value)
        {
            networkLight.range = value;
        }

        public void SetAngle(float value)
        {
            angle.Set(value);
        }

        private void ApplyAngle(float value)
        {
            // Only spot lights use this angle; other light types keep the value without visible
            // effect.
            networkLight.spotAngle = value;
        }

        public void SetIntensity(float value)
        {
            intensity.Set(value);
        }

        private void ApplyIntensity(float value)
        {
            networkLight.intensity = value;
        }

        public void SetShadowType(LightShadows shadowType)
        {
            this.shadowType.Set(shadowType);
        }

        private void ApplyShadowType(LightShadows shadowType)
        {
            networkLight.shadows = shadowType;
        }

        public void SetShadowBias(float value)
        {
            shadowBias.Set(value);
        }

        private void ApplyShadowBias(float value)
        {
            networkLight.shadowBias = value;
        }

        public void SetShadowNearPlane(float value)
        {
            shadowNearPlane.Set(value);
        }

        private void ApplyShadowNearPlane(float value)
        {
            networkLight.shadowNearPlane = value;
        }

        /// <summary>
        /// The list only removes layers from the mask, and a layer left out of a later list is not
        /// added back. Example: sending ["A"] and then ["B"] leaves both A and B excluded.
        /// </summary>
        public void SetCullingLayers(List<string> cullingLayers)
        {
            this.cullingLayers.Set(cullingLayers);
        }

        private void ApplyCullingLayers(List<string> cullingLayers)
        {
            // Each named layer is cleared from the mask, so applying the same list twice keeps it.
            foreach (string layer in cullingLayers)
            {
                // NameToLayer returns -1 for an unknown name, and 1 << -1 is bit 31, clearing
                // layer 31.
                networkLight.cullingMask &= ~(1 << LayerMask.NameToLayer(layer));
            }
        }
    }
}
