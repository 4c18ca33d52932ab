/*
 * Shows an on, off or blinking state by setting the color of a mesh renderer's material. SetState
 * is the public entry point: OFF and ON stop any blink coroutine and set a fixed color. BLINK sets
 * the on color and starts a coroutine that swaps colors at each interval. actualColor records the
 * last color that was set, and the coroutine reads it to choose the next one.
 */
using System.Collections;
using UnityEngine;

public class ControlLight : MonoBehaviour
{
    public enum LightMode
    {
        OFF, ON, BLINK
    }

    [SerializeField]
    private Color onColor = Color.white;
    [SerializeField]
    private Color offColor = Color.gray;
    [SerializeField]
    private MeshRenderer rend;

    /// <summary>
    /// Seconds between color swaps while blinking.
    /// </summary>
    private float blinkIntervall = 0.4f;
    private IEnumerator blinkCoroutine;
    private Color actualColor;

    private void Awake()
    {
        if(rend == null)
        {
            if(GetComponent<MeshRenderer>() != null)
            {
                rend = GetComponent<MeshRenderer>();
            }else if(GetComponentInChildren<MeshRenderer>() != null)
            {
                rend = GetComponentInChildren<MeshRenderer>();
            }
        }
        // The light starts in the off color before any caller sets a mode.
        SetState(LightMode.OFF);
    }

    public void SetState(LightMode mode)
    {
        if (mode == LightMode.OFF)
        {
            StopBlinkCoroutine();
            SetColor(offColor);
        }else if(mode == LightMode.ON)
        {
            StopBlinkCoroutine();
            SetColor(onColor);
        } else if(mode == LightMode.BLINK)
        {
            // Blinking starts from the on color, so the first swap to the off color comes after
            // one interval.
            SetColor(onColor);
            StartBlinkCoroutine();
        }
    }

    private void SetColor(Color color)
    {
        // Storing the color here lets BlinkCoroutine know which color comes next.
        actualColor = color;
        rend.material.color = actualColor;
    }


    //Blink Handling

    private void StopBlinkCoroutine()
    {
        if(blinkCoroutine != null)
        {
            StopCoroutine(blinkCoroutine);
        }
    }

    private void StartBlinkCoroutine()
    {
        // Any running blink is stopped first, so repeated BLINK calls never leave two coroutines
        // alternating the same renderer.
        StopBlinkCoroutine();
        blinkCoroutine = BlinkCoroutine();
        StartCoroutine(blinkCoroutine);
    }

    private IEnumerator BlinkCoroutine()
    {
        while (true)
        {
            yield return new WaitForSeconds(blinkIntervall);
            // If actualColor matches neither color, the loop keeps waiting without changing it.
            if(actualColor == onColor)
            {
                SetColor(offColor);
            }else if(actualColor == offColor)
            {
                SetColor(onColor);
            }
        }
    }
}
