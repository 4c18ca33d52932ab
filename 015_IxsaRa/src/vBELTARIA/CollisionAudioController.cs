/*
 * Plays the collision clip when the nozzle goes from no collision into any collision, by listening
 * to CollisionControl's nozzle event.
 */
using UnityEngine;
using UnityEngine.Events;

namespace vBELTARIA
{
    public class CollisionAudioController : MonoBehaviour
    {
        [SerializeField]
        CollisionControl collisionManager;
        [SerializeField]
        AudioSource collisionAudio;
        [SerializeField]
        AudioClip collision;

        CollisionControl.collisionType lastCollision;

        void Start()
        {
            if (collisionManager != null)
            {
                collisionManager.nozzleCollisonEvent.AddListener(CollisionChanged);
                // The last state is seeded at start, so a collision already in progress does not
                // trigger a sound.
                lastCollision = collisionManager.GetCollisionType();
                collisionAudio.clip = collision;
            }
        }

        void CollisionChanged(CollisionControl.collisionType type)
        {
            // Only a change out of None plays: None to Uncritical plays, while Uncritical to
            // Critical does not.
            if (type != CollisionControl.collisionType.None && lastCollision == CollisionControl.collisionType.None)
            {
                collisionAudio.Play();
            }
            lastCollision = type;
        }
    }
}
