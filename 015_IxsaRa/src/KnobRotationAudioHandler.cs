/*
 * Plays the knob's sound each time its local rotation has turned at least 5 degrees, measured
 * about transform.up, away from the direction it had at the last sound.
 */
using UnityEngine;

public class KnobRotationAudioHandler : MonoBehaviour
{
    [SerializeField]
    AudioSource audioSource;
    /// <summary>
    /// _vec0 is the forward direction at the last sound, or at Start. _vec1 is the current forward
    /// direction.
    /// </summary>
    Vector3 _vec0;
    Vector3 _vec1;

    private void Start()
    {
        _vec0 = this.transform.localRotation * Vector3.forward;
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
    }

    void Update()
    {
        _vec1 = transform.localRotation * Vector3.forward;
        // SignedAngle gives a value between -180 and 180. Because the reference moves only when a
        // sound plays, slow turning adds up: a turn of 2° per frame plays on the third frame, at
        // 6°.
        float result = Vector3.SignedAngle(_vec1, _vec0, transform.up);

        if (result >= 5 || result <= -5)
        {
            if (audioSource != null)
            {
                audioSource.Play();
            }
            result = 0;
            // Moving the reference to the current direction starts counting the next 5 degrees
            // from here.
            _vec0 = _vec1;
        }
    }

}
