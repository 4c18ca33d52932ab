/*
 * Draws a heading row with a label centred between two horizontal lines that fill the remaining
 * width. The row height comes from the LayoutElement's minHeight, and the lines are laid out again
 * whenever the text or the row's rect changes.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using IxsaRa.Utility;

namespace IxsaRa.OldUI
{
    public class ScrollViewSpacer : UIBehaviour
    {
        public GameObject leftLine;
        public GameObject rightLine;
        public TextMeshProUGUI text;
        public float lineHeight;
        private float height;



        protected override void Awake()
        {
            height = GetComponent<LayoutElement>().minHeight;
            // Keeps the text's current width and sets its height to the row height.
            text.GetComponent<RectTransform>().sizeDelta = new Vector2(text.GetComponent<RectTransform>().rect.width, height);
            Resize();
        }

        public void SetText(string newText)
        {
            text.text = newText;
            // Applies the fitter's width at once so Resize below reads the new text width.
            text.GetComponent<ContentSizeFitter>().SetLayoutHorizontal();
            Resize();
        }

        private void OnRectTransformDimensionsChange()
        {
            Resize();
        }

        private void Resize()
        {


            // Inset that centres a line of lineHeight vertically, and is also used as the outer
            // and text margins. Example: height 40, lineHeight 2 gives 19.
            float outerLineTmpWidth = (height - lineHeight) / 2;
            float middleLinePaddingRight = 0;
            if (text.text != "")
            {
                // Example: row 400, text 100, inset 19 gives (400+100+38)/2 = 269, so the left
                // line spans 19 to 131 and the right line spans 269 to 381. This leaves a centred
                // gap of text width plus two insets.
                middleLinePaddingRight = ((GetComponent<RectTransform>().rect.width + text.GetComponent<RectTransform>().rect.width) + (outerLineTmpWidth * 2)) / 2;
            }
            else
            {
                // With no text both lines meet at the row's centre.
                middleLinePaddingRight = ((GetComponent<RectTransform>().rect.width)) / 2;
            }


            leftLine.GetComponent<RectTransform>().SetLeft(outerLineTmpWidth);
            leftLine.GetComponent<RectTransform>().SetTop(outerLineTmpWidth);
            leftLine.GetComponent<RectTransform>().SetBottom(outerLineTmpWidth);

            leftLine.GetComponent<RectTransform>().SetRight(middleLinePaddingRight);


            rightLine.GetComponent<RectTransform>().SetRight(outerLineTmpWidth);
            rightLine.GetComponent<RectTransform>().SetTop(outerLineTmpWidth);
            rightLine.GetComponent<RectTransform>().SetBottom(outerLineTmpWidth);

            rightLine.GetComponent<RectTransform>().SetLeft(middleLinePaddingRight);




        }
    }
}
