/*
 * At Awake, creates a centered white TextMeshPro UI text in a 210 by 45 box, auto-sized between 10
 * and 30 points. It is parented to this object without keeping its world position.
 */
using UnityEngine;

using TMPro;

namespace IxsaRa.People
{
    public class InstantiateText : MonoBehaviour
    {
        void Awake()
        {
            GameObject textObject = new GameObject("TMP_Text");
            TextMeshProUGUI tmp = textObject.AddComponent<TextMeshProUGUI>();
            tmp.fontSize = 24;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 10;
            tmp.fontSizeMax = 30f;
            tmp.color = Color.white;
            tmp.alignment = TextAlignmentOptions.Center;
            RectTransform rectTransform = tmp.rectTransform;
            rectTransform.anchoredPosition = Vector2.zero; 
            rectTransform.sizeDelta = new Vector2(210f, 45f);
            textObject.transform.SetParent(transform, false);
        }
    }
}
