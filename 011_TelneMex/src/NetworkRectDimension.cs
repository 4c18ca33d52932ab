using UnityEngine;

namespace TelneMex
{

    /// <summary>
    /// Size of a GameObject: a RectTransform takes it as its size, any other object as its scale.
    /// </summary>
    public class NetworkRectDimension : ChangeDetectingNetworkProperty<Vector2>
    {
        private Vector2 value;
        private GameObject go;

        public NetworkRectDimension(GameObject _go) : base(null)
        {
            go = _go;
        }

        public override void SetValue(Vector2 t)
        {
            value = t;
            // Note: In Unity, for objects that are separate or that don't have transforms 
            //   you can't really set both the world-space and the local-space dimensions independently.
            // Setting Rect is for the world dimensions (but only when inside a RectTransform).
            // Setting Scale is for the local dimensions (text always has scale 1, for instance). 
            //   But also, less obviously, the scale cascades through scene hierarchy
            
            if (go.GetComponent<RectTransform>() != null)
            {
                go.GetComponent<RectTransform>().sizeDelta = value;
            }
            else
            {
                // Set localscale from the Vector2, keeping the original z
                go.transform.localScale = new Vector3(t.x, t.y, go.transform.localScale.z);
            }
        }

        public override Vector2 GetValue()
        {
            if (go.GetComponent<RectTransform>() != null)
            {
                return new Vector2(go.GetComponent<RectTransform>().rect.width, go.GetComponent<RectTransform>().rect.height);
            }
            // Objects with no RectTransform always read as zero, so a value set on them is not
            // read back.
            return Vector2.zero;
        }
    }
}
