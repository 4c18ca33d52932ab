/*
 * Makes scene objects follow other objects. A JSON list of name pairs is loaded from a string or
 * fetched from a URL, and each pair is resolved through Fixture.Reference into a leader and
 * follower transform pair. Every LateUpdate then copies each leader's world position and rotation
 * onto its follower. The pairs list is shared state: LinkAnimation fills it, and the per-frame
 * update and the two lookup methods read it. The small serializable classes define the JSON shape
 * that JsonUtility maps onto.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using TelneMex;

namespace IxsaRa.Core
{
    [Serializable]
    public class ClippingPlaneSettings
    {
        public List<ClippingPlaneDescription> clippingPlaneObjects;
    }
    
    [Serializable]
    public class ObjectAnimationList
    {
        /// <summary>
        /// Initialized so that Clear and LinkAnimation work on an empty list before any JSON has
        /// been loaded.
        /// </summary>
        public List<ObjectAnimationLink> animationLinks = new List<ObjectAnimationLink>();
    }

    [Serializable] 
    public class ObjectAnimationLink
    {
        public string nameLead;
        public string nameFollow;
    }
    
    /// <summary>
    /// Order 1500 runs this LateUpdate after scripts with a lower execution order, so followers
    /// copy leader poses those scripts already set this frame.
    /// </summary>
    [DefaultExecutionOrder(1500)]
    public class AnimationLinker : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake with no duplicate check, so the last AnimationLinker to wake is the
        /// one reachable here.
        /// </summary>
        public static AnimationLinker instance;
        
        private ObjectAnimationList animationList = new ObjectAnimationList();
        /// <summary>
        /// Key is the leader transform and Value the follower; because this is a list, one leader
        /// can appear in several pairs.
        /// </summary>
        private List<KeyValuePair<Transform, Transform>> linkedObjects = new List<KeyValuePair<Transform, Transform>>();

        private void Awake()
        {
            instance = this;
        }

        private void OnEnable()
        {
            Utility.Utility.FindRecursive(ApplicationManager.instance.gameObject, "BehaviorManager").GetComponent<IxsaRa.Behavior.BehaviorObjectImporter>();
        }
        
        private void OnDisable()
        {
            Utility.Utility.FindRecursive(ApplicationManager.instance.gameObject, "BehaviorManager").GetComponent<IxsaRa.Behavior.BehaviorObjectImporter>();
        }

        private void LateUpdate()
        {
            UpdateLinkedTransform();
        }

        public void Clear()
        {
            // Only the parsed link list is emptied; pairs already resolved into linkedObjects keep
            // being updated.
            animationList.animationLinks.Clear();
        }
        
        public void LoadAnimationFromUrl(string url)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
	            // The download runs as a coroutine on this component, so it stops if the
	            // GameObject is deactivated or the component destroyed before it finishes.
	            StartCoroutine(RequestNewAnimationJson(url));
            }
        }
        
        IEnumerator RequestNewAnimationJson(string url)
        {
	        // The using block disposes the request after the response is handled, on both the
	        // error and the success path.
	        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
	        {
		        // Request and wait for the desired page.
		        yield return webRequest.SendWebRequest();

		        // handle error
		        if (webRequest.result != UnityWebRequest.Result.Success)
		        {
			        // On failure the current link list and resolved pairs are left as they were.
			        Debug.Log(url + " " + webRequest.error);
		        }
		        else
		        {
			        LoadAnimationFromJson(webRequest.downloadHandler.text);
		        }
	        }
        }
        
        public void LoadAnimationFromJson(string json)
        {
            // The parsed result replaces the previous link list; if JsonUtility throws on
            // malformed JSON, LinkAnimation is not reached.
            animationList = JsonUtility.FromJson<ObjectAnimationList>(json);
            LinkAnimation();
        }

        public void UpdateLinkedTransform()
        {
            foreach (KeyValuePair<Transform, Transform> links in linkedObjects)
            {
                // waiting for reference to resolve
                if (links.Value == null || links.Key == null)
                {
                    continue;
                }
                
                // This copies world-space values, so the follower matches the leader whatever the
                // parents of either object are.
                links.Value.position = links.Key.position;
                links.Value.rotation = links.Key.rotation;
                
                // check if the local scale z value is negative so that the object is flipped (an exported model's y axis may be inverted, thus the negative scale-z)
                if (Mathf.Sign(links.Value.localScale.z) == -1)
                {
                    // For a follower with local scale z of -2, Mathf.Sign gives -1 and the copied
                    // rotation is turned 180 degrees about local Y; a scale z of 0 gives Sign 1
                    // and no turn.
                    links.Value.Rotate(new Vector3(0, 180, 0), Space.Self);
                }
            }
        }
        
        private void LinkAnimation()
        {
            // The follower lookup starts only inside the leader's callback, so a pair is added
            // only after both names have been resolved through Fixture.Reference callbacks.
            foreach (ObjectAnimationLink link in animationList.animationLinks)
            {
                // get instance id from the name lead reference
                Fixture.Reference(link.nameLead, fixtureLead =>
                {
                    // using the instance id of the leading name reference the following reference
                    Fixture.Reference(link.nameFollow, fixtureFollow =>
                    {
                        linkedObjects.Add(new KeyValuePair<Transform, Transform>(fixtureLead.transform, fixtureFollow.transform));
                    });
                });
            }
        }

        public GameObject GetLinkedNexusObject(GameObject go)
        {
	        // Returns the follower of the first pair whose leader is go, skipping pairs whose
	        // follower is destroyed; returns null when nothing matches.
	        foreach (KeyValuePair<Transform, Transform> links in linkedObjects)
	        {
		        if (links.Key == go.transform && links.Value != null)
		        {
			        return links.Value.gameObject;
		        }
	        }

	        return null;
        }
        
        public GameObject GetOriginalGameObject(GameObject go)
        {
	        // This is the reverse lookup: it returns the leader of the first pair whose live
	        // follower is go, or null.
	        foreach (KeyValuePair<Transform, Transform> links in linkedObjects)
	        {
		        if (links.Value != null && links.Value.gameObject == go)
		        {
			        return links.Key.gameObject;
		        }
	        }

	        return null;
        }
    }
}
