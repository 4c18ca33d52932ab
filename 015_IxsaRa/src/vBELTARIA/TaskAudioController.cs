/*
 * Plays the collected clip whenever TaskManager reports a new collected count above zero.
 */
using UnityEngine;
using UnityEngine.Events;

namespace vBELTARIA
{
    public class TaskAudioController : MonoBehaviour
    {
        [SerializeField]
        TaskManager taskManager;
        [SerializeField]
        AudioSource taskAudio;
        [SerializeField]
        AudioClip targetCollected;

        void Start()
        {
            if (taskManager != null)
            {
                taskManager.targetsCollectedChanged.AddListener(TargetCollected);
                taskAudio.clip = targetCollected;
            }
        }

        void TargetCollected(int targetCount)
        {
            // Each report first stops any clip still playing, so a count of zero or less only
            // silences it.
            taskAudio.Stop();
            if (targetCount <= 0)
            {
                return;
            }
            taskAudio.Play();
        }
    }
}
