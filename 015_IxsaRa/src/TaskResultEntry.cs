using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of the results list: it shows a name and a score and switches its background between two
/// colors.
/// </summary>
public class TaskResultEntry : MonoBehaviour
{
    [SerializeField] TMP_Text scoreText;
    [SerializeField] TMP_Text nameText;

    [SerializeField] Color highlightColor;
    [SerializeField] Color normaleColor;

    public void SetName(string name)
    {
        nameText.text = name;
    }

    public void SetScore(string score)
    {
        scoreText.text = score;
    }

    public void Highlight(bool highlight = true)
    {
        // Needs an Image on the same GameObject; calling it with no argument highlights the row.
        GetComponent<Image>().color = (highlight ? highlightColor : normaleColor);
    }
}
