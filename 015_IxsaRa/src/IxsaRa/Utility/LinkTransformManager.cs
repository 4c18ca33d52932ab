/*
 * Singleton MonoBehaviour that holds the registered LinkTransform objects. In LateUpdate, after
 * every Update has moved the lead objects, it asks each link to copy its lead's transform. Links
 * that report failure are removed during the same pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Utility
{
    public class LinkTransformManager : MonoBehaviour
    {
        public static LinkTransformManager instance { get; private set; }
        private List<LinkTransform> links = new List<LinkTransform>();
        
        private void Awake()
        {
            if (instance != null && instance != this)
            {
                // Destroys only this duplicate component, not its GameObject.
                Destroy(this);
            }
            else
            {
                instance = this;
            }
        }

        public void AddLink(LinkTransform link)
        {
            links.Add(link);
        }

        public void RemoveLink(LinkTransform link)
        {
            if(links.Contains(link))
                links.Remove(link);
        }
        
        private void LateUpdate()
        {
            for (int i = 0; i < links.Count; i++)
            {
                if(links[i].TryUpdateTransform() == false)
                {
                    RemoveLink(links[i]);
                    // Steps back so that the element shifted into slot i by the removal is still
                    // visited this frame.
                    i--;
                }
            }
        }
    }
}
