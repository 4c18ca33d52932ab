/*
 * Copies a lead GameObject's world position, rotation and scale into caller-supplied setter
 * callbacks once per frame. A link registers with LinkTransformManager.instance when built with
 * arguments or given SetLink. The manager then calls TryUpdateTransform every LateUpdate and drops
 * the link as soon as it returns false. The Enable* methods pick which of the three parts are
 * copied.
 */
using UnityEngine;

namespace IxsaRa.Utility
{
    public class LinkTransform
    {
        [SerializeField] private GameObject lead;
        [SerializeField] private bool linkPosition = true;
        [SerializeField] private bool linkRotation = true;
        [SerializeField] private bool linkScale = true;
        [SerializeField] private bool global = true;
        
        [SerializeField] private System.Action<Vector3> setPosition;
        [SerializeField] private System.Action<Quaternion> setRotation;
        [SerializeField] private System.Action<float> setScale;

        private Transform leadLocalReferenceTransform;
        private Transform followLocalReferenceTransform;
        
        /// <summary>
        /// Does not register with the manager, so nothing is updated until SetLink is called.
        /// </summary>
        public LinkTransform()
        {
            lead = null;
            setPosition = null;
            setRotation = null;
            setScale = null;
        }
        
        /// <summary>
        /// Registers at once, so LinkTransformManager.instance must already be set by its Awake, or
        /// this throws a NullReferenceException.
        /// </summary>
        public LinkTransform(GameObject l, System.Action<Vector3> sp, System.Action<Quaternion> sr, System.Action<float> ss)
        {
            lead = l;
            setPosition = sp;
            setRotation = sr;
            setScale = ss;
            LinkTransformManager.instance.AddLink(this);
        }

        /// <summary>
        /// Registers with the manager, the same as the four-argument constructor, and also needs
        /// LinkTransformManager.instance to exist.
        /// </summary>
        public void SetLink(GameObject l, System.Action<Vector3> sp, System.Action<Quaternion> sr, System.Action<float> ss)
        {
            lead = l;
            setPosition = sp;
            setRotation = sr;
            setScale = ss;
            LinkTransformManager.instance.AddLink(this);
        }

        public void EnablePosLink(bool p)
        {
            linkPosition = p;
        }
        
        public void EnableRotLink(bool r)
        {
            linkRotation = r;
        }
        
        public void EnableScaleLink(bool s)
        {
            linkScale = s;
        }
        
        public void SetGlobal(bool g)
        {
            global = g;
        }
        
        /// <summary>
        /// Switches all three parts together and leaves the global setting as it is.
        /// </summary>
        public void EnableLink(bool l)
        {
            linkPosition = l;
            linkRotation = l;
            linkScale = l;
        }
        public void SetLeadLocal(Transform newLocal)
        {
            leadLocalReferenceTransform = newLocal;
        }
        public void SetFollowLocal(Transform newLocal)
        {
            followLocalReferenceTransform = newLocal;
        }
        
        /// <summary>
        /// Only removes the link from the manager's list. Lead and callbacks stay set, so SetLink
        /// can register the link again.
        /// </summary>
        public void Unlink()
        {
            LinkTransformManager.instance.RemoveLink(this);
        }

        void UpdateLocalTransform()
        {
        }
        
        /// <summary>
        /// Scale is passed as the single value lossyScale.x, so a lead scaled (2, 3, 1) sends 2.
        /// setScale must be non-null while linkScale is true, because it is not checked in
        /// TryUpdateTransform.
        /// </summary>
        void UpdateGlobalTransform()
        {
            if(linkPosition)
                setPosition.Invoke(lead.transform.position);
            if (linkRotation)
                setRotation.Invoke(lead.transform.rotation);
            if(linkScale)
                setScale.Invoke(lead.transform.lossyScale.x);
        }

        /// <summary>
        /// A false result makes the manager remove this link. A destroyed lead compares equal to
        /// null through Unity's overloaded ==, so links whose lead is gone unregister themselves on
        /// the next frame.
        /// </summary>
        public bool TryUpdateTransform()
        {
            if(lead == null || setPosition == null || setRotation == null)
                return false;
            if(lead.transform == null)
                return false;
                
            if(global)
                UpdateGlobalTransform();
            else
                UpdateLocalTransform();
            return true;
        }
        
    }
}
