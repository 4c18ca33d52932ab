/*
 * Plays a sound on every click of any child button, including inactive ones.
 */
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.UI;

public class WorldSpaceKeyBoardAudioHandler : MonoBehaviour
{
    [SerializeField]
    private AudioSource audioSource;

    protected void Awake()
    {
        // Falls back to an AudioSource on this object when none is set; if none is found, Start
        // registers no listeners.
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
    }

    protected void Start()
    {
        if (audioSource != null)
        {
            Button[] buttons = GetComponentsInChildren<Button>(true);

            foreach (Button keyboardButton in buttons)
            {
                keyboardButton.onClick.AddListener(() => Play());
            }
        }
    }

	private void Play()
	{
		if(audioSource != null)
        {
            audioSource.Play();
        }
	}
}
