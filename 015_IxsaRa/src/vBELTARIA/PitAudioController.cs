/*
 * Loops the pit sound only while suction is enabled through EnablePitSounds and an object tagged
 * SuctionTube is inside this trigger. Each change calls UpdateAudio, which starts the sound if it
 * is not playing or stops it.
 */
using UnityEngine;
using UnityEngine.Events;

namespace vBELTARIA
{
    public class PitAudioController : MonoBehaviour
    {
        [SerializeField]
        AudioSource pitAudio;
        [SerializeField]
        AudioClip pitSound;

        [SerializeField]
        ArmController armController;

        bool suctionOn = false;
        /// <summary>
        /// A flag, not a count: with two tube colliders inside, the exit of one clears it.
        /// </summary>
        bool inTrigger = false;

        void Start()
        {
            pitAudio.loop = true;
            pitAudio.clip = pitSound;
        }

        public void EnablePitSounds(bool enabled)
        {
            suctionOn = enabled;
            UpdateAudio();
        }

        void OnTriggerEnter(Collider other)
        {
            if (other.tag != "SuctionTube")
            {
                return;
            }
            inTrigger = true;
            UpdateAudio();
        }

        void OnTriggerExit(Collider other)
        {
            if (other.tag != "SuctionTube")
            {
                return;
            }
            inTrigger = false;
            UpdateAudio();
        }

        void UpdateAudio()
        {
            if (suctionOn && inTrigger)
            {
                // The isPlaying check keeps repeated calls from restarting the loop from the
                // beginning.
                if (!pitAudio.isPlaying)
                {
                    pitAudio.Play();
                }
            }
            else
            {
                pitAudio.Stop();
            }
        }
    }
}
