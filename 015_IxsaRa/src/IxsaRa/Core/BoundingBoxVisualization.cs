/*
 * Draws a box marker made of one small center cube and 24 thin bars, three at each corner. Awake
 * builds the geometry before any setter runs, because every setter reaches into the center cube or
 * the bar list. SetBounds takes bounds in this object's local space, pads them, places the center,
 * and lays out each corner's three bars along the box edges. Sizes are divided by this transform's
 * lossy X scale, so the marker keeps its world-space size under a scaled parent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Core
{
    public class BoundingBoxVisualization : MonoBehaviour
    {
        public Color centerColor = Color.red;
          public Color bracketColor = Color.yellow;

        public float centerSize = 0.06f;
        public float bracketThickness = 0.005f;
        [Range(0, 1)] public float bracketLengthRatio = 0.1f;

        public float boundsOffset = 0.01f; // added to each side


          GameObject center;
          /// <summary>
          /// Holds 24 bars in corner-major order (x, y, z per corner); SetBounds walks the same
          /// order with a running counter, so both loops must stay in step.
          /// </summary>
          List<GameObject> bracketList;


        void Awake()
        {
            InitGeometry();

            SetCenterColor(centerColor);
            SetBracketColor(bracketColor);
            SetCenterSize(centerSize);
        }

        void InitGeometry()
        {
            center = GameObject.CreatePrimitive(PrimitiveType.Cube);
            center.name = "center";
            center.transform.SetParent(transform, false);
            // CreatePrimitive adds a BoxCollider; disabling it keeps the marker out of physics and
            // raycast hits.
            center.GetComponent<BoxCollider>().enabled = false;

            bracketList = new List<GameObject>();
            // 8 corners times 3 axes gives 24 bars, matching the corner loop in SetBounds.
            for (int i = 0; i < 8; i++)
            {
                foreach (string dim in new string[] { "x", "y", "z" })
                {
                    GameObject bracket = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    bracket.name = $"bracket_corner{i}_{dim}";
                    bracket.transform.SetParent(transform, false);
                    bracket.GetComponent<BoxCollider>().enabled = false;
                    bracketList.Add(bracket);
                }
            }
        }

        /// <summary>
        /// Passing false both hides and destroys the whole GameObject, so this instance cannot be
        /// shown again afterwards.
        /// </summary>
        public void Enable(bool flag)
        {
            gameObject.SetActive(flag);
            if (!flag)
            {
                Destroy(gameObject);
            }
        }

        public void SetCenterColor(Color color)
        {
            centerColor = color;
            // Renderer.material gives this renderer its own material instance, so recoloring one
            // marker does not tint others.
            center.GetComponent<Renderer>().material.color = centerColor;
        }

        public void SetBracketColor(Color color)
        {
            bracketColor = color;
            foreach (var bracket in bracketList)
                bracket.GetComponent<Renderer>().material.color = bracketColor;
        }

        public void SetCenterSize(float value)
        {
            centerSize = value;

            // compensate parent's lossy scale
            value /= transform.lossyScale.x;

            // Example: centerSize 0.06 under a lossy scale of 2 gives local scale 0.03, which is
            // 0.06 in world units.
            center.transform.localScale = Vector3.one * value;
        }

        public void SetBounds(Bounds originalBounds)
        {
            // Example: size (1, 2, 1) with offset 0.01 becomes (1.02, 2.02, 1.02).
            Bounds bounds = new Bounds(originalBounds.center, originalBounds.size + Vector3.one * (boundsOffset * 2));

            center.transform.localPosition = bounds.center;

            // 8 corners
            Vector3[] corners = new Vector3[8];
            Vector3 extents = bounds.extents;
            Vector3 c = bounds.center;
            int index = 0;
            // The sign loops enumerate corners as index = 4·x + 2·y + z bits, so corner 0 is
            // (-,-,-) and corner 7 is (+,+,+).
            for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2)
            for (int z = -1; z <= 1; z += 2)
                corners[index++] = c + Vector3.Scale(extents, new Vector3(x, y, z));

        
            // Bar length is the mean extent times the ratio, in local units. Example: extents
            // (0.51, 1.01, 0.51) at ratio 0.1 and scale 1 give about 0.0677.
            float length = (extents.x + extents.y + extents.z) / 3 * bracketLengthRatio / transform.lossyScale.x;
            float thickness = bracketThickness / transform.lossyScale.x;

            int b = 0;
            foreach (var v in corners)
            {
                // v - c points from the center out to the corner; only its per-axis signs are
                // used.
                Vector3 dirToCenter = (v - c).normalized;

                foreach (string dim in new string[] { "x", "y", "z" })
                {
                    Vector3 unitDir = dim == "x" ? Vector3.right * Mathf.Sign(dirToCenter.x) : dim == "y" ? Vector3.up * Mathf.Sign(dirToCenter.y) : Vector3.forward * Mathf.Sign(dirToCenter.z);

                    var current = bracketList[b++];
                    // Shifting the bar inward by half its length less half its thickness makes it
                    // run from the corner along the edge. Its outer end sticks out by half a
                    // thickness, so the three bars overlap in a small cube at the corner.
                    current.transform.localPosition = v - unitDir * (length / 2 - thickness / 2);
                    current.transform.localRotation = Quaternion.identity;
                
                    // Starts as a thickness-sized cube and is then stretched only along the bar's
                    // own axis.
                    Vector3 scale = new Vector3(thickness, thickness, thickness);
                    if (dim == "x") scale.x = length;
                    if (dim == "y") scale.y = length;
                    if (dim == "z") scale.z = length;
                    current.transform.localScale = scale;
                }
            }
        }
    }
}
