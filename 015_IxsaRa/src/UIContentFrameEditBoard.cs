/*
 * Binds an edit board's controls to one content frame annotation, chosen by id. ApplyAnnotationID
 * looks the frame up through the content frames manager's JSON entry or, failing that, by its
 * scene name, then wires the size slider, scale slider, visibility-range toggles and font-size
 * toggles. Each edit sets the frame's networked property and rewrites the annotation JSON, and
 * size, visibility range and font size are also recorded as the manager's latest values. The
 * "ready" events of the sliders and texts seed the controls from the frame's current values. Base
 * ApplyAnnotationID runs only after all wiring succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Core;
using IxsaRa.UI;

public class UIContentFrameEditBoard : UIAnnotationEditBoard
{
    /// <summary>
    /// The scale slider's value is used as an index into this list, so the slider must stay within
    /// 0 to 6; for example, value 4 gives scale 0.1.
    /// </summary>
    private List<float> scales = new List<float>(new float[] { 0.001f, 0.005f, 0.01f, 0.05f, 0.1f, 0.5f, 1f });
    /// <summary>
    /// Keeps the lambda added to each toggle so a later ApplyAnnotationID call can remove exactly
    /// that listener and leave any other listeners on the toggle in place.
    /// </summary>
    private Dictionary<UIToggle, UnityAction<bool>> visibilityRangeHandlers = new Dictionary<UIToggle, UnityAction<bool>>();
    private Dictionary<UIToggle, UnityAction<bool>> fontSizeHandlers = new Dictionary<UIToggle, UnityAction<bool>>();


    protected override void ApplyAnnotationID(int value)
    {
        // Get the annotation from the ContentFrame.json file
        if (ContentFramesManager.instance.GetAnnotationJsonById(value) != null)
        {
            annotation = ContentFramesManager.instance.GetAnnotationJsonById(value).GetUIElement();
        }
        // If the annotation is not in the json-file yet, find the annotation through the name
        else
        {
            // This name matches the one UIContentFrame.ApplyAnnotationID gives the frame, so a
            // frame not yet written to JSON can still be found.
            annotation = GameObject.Find("UIContentFrameAnnotation" + value);
        }

        // With no frame found, nothing is wired and base.ApplyAnnotationID is skipped.
        if (annotation == null)
        {
            return;
        }

        // Get UIContentFrame from Annotation to use functions etc.
        UIContentFrame uiAnnotation = annotation.GetComponent<UIContentFrame>();
        AnnotationEditor annotationEditor = annotation.GetComponent<AnnotationEditor>();
        EditBoard editBoardScipt = GetComponent<EditBoard>();

        annotationEditor.SetEditBoard(this.gameObject);

        // Edit Board movability
        DragHandle dragHandle = GetComponent<DragHandle>();
        if (dragHandle)
        {
            // The prefix differs from the frame's own "UIContentFrameAnnotation" name, so the
            // board and the frame get separate drag network names.
            dragHandle.networkName = "editBoardContentFrameAnnotation" + value;
            dragHandle.enabled = true;
        }


        // Build Edit Board

        // Size Slider
        if (editBoardScipt.sizeSlider)
        {
            editBoardScipt.sizeSlider.valueChanged.RemoveAllListeners();
            editBoardScipt.sizeSlider.ready.RemoveAllListeners();
            // The valueChanged listener is only added once the slider is ready and seeded, so
            // SetValue on the old width happens before edits are forwarded.
            editBoardScipt.sizeSlider.ready.AddListener(() =>
            {
                // Inverse of the mapping below: a width of 30 gives slider value 0.5.
                float oldValue = (uiAnnotation.GetSizeFactor() - 20) / 20;
                editBoardScipt.sizeSlider.SetValue(oldValue);
                editBoardScipt.sizeSlider.SetText("Width: " + uiAnnotation.GetSizeFactor());
                editBoardScipt.sizeSlider.valueChanged.AddListener((Value) =>
                {
                    // Slider value maps linearly to width: 0 gives 20 and 1 gives 40.
                    float sizeFactor = 20 + Value * 20;
                    uiAnnotation.SetSizeFactor(sizeFactor);
                    editBoardScipt.sizeSlider.SetText("Width: " + sizeFactor);
                    annotationEditor.UpdateAnnotationJson();
                    ContentFramesManager.instance.SetLatestSize(sizeFactor);
                });
            });
        }

        // Scale Slider
        if (editBoardScipt.scaleSlider)
        {
            editBoardScipt.scaleSlider.valueChanged.RemoveAllListeners();
            editBoardScipt.scaleSlider.valueChanged.AddListener((value) =>
            {
                // The cast truncates, so a value of 2.7 picks index 2, which is 0.01.
                uiAnnotation.SetScale(scales[(int)value]);
                editBoardScipt.scaleSlider.SetText("Scale: " + scales[(int)value]);
                annotationEditor.UpdateAnnotationJson();
            });
            editBoardScipt.scaleSlider.ready.RemoveAllListeners();
            editBoardScipt.scaleSlider.ready.AddListener(() =>
            {
                // IndexOf needs an exact float match; a scale not in the list leaves the slider
                // where it is, though the text still shows the real scale.
                int scaleIndex = scales.IndexOf(uiAnnotation.GetScale());
                if (scaleIndex >= 0)
                {
                    editBoardScipt.scaleSlider.SetValue(scaleIndex);
                }
                editBoardScipt.scaleSlider.SetText("Scale: " + uiAnnotation.GetScale());
            });
        }

        // Visibility Range
        if (editBoardScipt.visibilityRange)
        {
            List<UIToggle> VisibilityRangeToggles = editBoardScipt.visibilityRange.GetComponentsInChildren<UIToggle>().ToList();
            // Earlier listeners are cleared first, so each call leaves one set on the toggles.
            editBoardScipt.visibilityRangeText.ready.RemoveAllListeners();
            editBoardScipt.visibilityRangeText.ready.AddListener(() =>
            {
                Range<float> oldValue = uiAnnotation.GetVisibilityRange();
                List<UIToggle> VisibilityRangeToggles = editBoardScipt.visibilityRange.GetComponentsInChildren<UIToggle>().ToList();
                foreach (UIToggle item in VisibilityRangeToggles)
                {
                    // A toggle is chosen only by comparing its range minimum with the frame's; the
                    // maximum is not checked.
                    if (item.GetComponent<UIToggleRange>().range.min == oldValue.min)
                    {
                        item.SetToggleState(true);
                    }
                    else
                    {
                        item.SetToggleState(false);
                    }
                }
                editBoardScipt.visibilityRangeText.SetText("Visibility Range: [" + oldValue.min + ", " + oldValue.max + "]");
                for (int n = 0; n < VisibilityRangeToggles.Count; n++)
                {
                    UnityAction<bool> previousHandler;
                    if (visibilityRangeHandlers.TryGetValue(VisibilityRangeToggles[n], out previousHandler))
                    {
                        // Removing the stored handler before adding a new one keeps repeated ready
                        // events from stacking duplicate listeners on a toggle.
                        VisibilityRangeToggles[n].onValueChanged.RemoveListener(previousHandler);
                    }
                    UnityAction<bool> handler = (Value) =>
                    {
                        // Only a toggle turning on acts, and the range is read from the group's
                        // first active toggle, not from the toggle that fired.
                        if (Value)
                        {
                            if (editBoardScipt.visibilityRange.GetFirstActiveToggle() != null)
                            {
                                Range<float> value = editBoardScipt.visibilityRange.GetFirstActiveToggle().GetComponent<UIToggleRange>().range;
                                uiAnnotation.SetVisibilityRange(value);
                                editBoardScipt.visibilityRangeText.SetText("Visibility Range: [" + value.min + ", " + value.max + "]");
                                annotationEditor.UpdateAnnotationJson();
                                ContentFramesManager.instance.SetLatestVisibilityRange(value);
                            }
                        }
                    };
                    visibilityRangeHandlers[VisibilityRangeToggles[n]] = handler;
                    VisibilityRangeToggles[n].onValueChanged.AddListener(handler);
                }
            });
        }

        // Font Size
        if (editBoardScipt.fontSize)
        {
            // Unlike the visibility range, these toggle handlers are wired right away rather than
            // inside the ready event.
            List<UIToggle> FontSizeToggles = editBoardScipt.fontSize.GetComponentsInChildren<UIToggle>().ToList();
            for (int i = 0; i < FontSizeToggles.Count; i++)
            {
                UnityAction<bool> previousHandler;
                if (fontSizeHandlers.TryGetValue(FontSizeToggles[i], out previousHandler))
                {
                    FontSizeToggles[i].onValueChanged.RemoveListener(previousHandler);
                }
                UnityAction<bool> handler = (Value) =>
                {
                    if (Value)
                    {
                        if (editBoardScipt.fontSize.GetFirstActiveToggle() != null)
                        {
                            // The FontSize component on the active toggle carries both the title
                            // and the text size, and both are set on the frame.
                            FontSize value = editBoardScipt.fontSize.GetFirstActiveToggle().GetComponent<FontSize>();
                            uiAnnotation.SetTitleFontSize(value.titleFontSize);
                            uiAnnotation.SetTextFontSize(value.textFontSize);
                            editBoardScipt.fontSizeText.SetText("Font Sizes: [" + value.textFontSize + ", " + value.titleFontSize + "]");
                            annotationEditor.UpdateAnnotationJson();
                            ContentFramesManager.instance.SetLatestFontSize(value);
                        }
                    }
                };
                fontSizeHandlers[FontSizeToggles[i]] = handler;
                FontSizeToggles[i].onValueChanged.AddListener(handler);
            }
            editBoardScipt.fontSizeText.ready.RemoveAllListeners();
            editBoardScipt.fontSizeText.ready.AddListener(() =>
            {
                List<UIToggle> FontSizeToggles = editBoardScipt.fontSize.GetComponentsInChildren<UIToggle>().ToList();
                float oldValue = uiAnnotation.GetTextFontSize();
                foreach (UIToggle item in FontSizeToggles)
                {
                    // Toggle state is matched on the text font size alone; the title size plays no
                    // part.
                    if (item.GetComponent<FontSize>().textFontSize == oldValue)
                    {
                        item.SetToggleState(true);
                    }
                    else
                    {
                        item.SetToggleState(false);
                    }
                }
                // The text lists the text size first and the title size second.
                editBoardScipt.fontSizeText.SetText("Font Sizes: [" + uiAnnotation.GetTextFontSize() + ", " + uiAnnotation.GetTitleFontSize() + "]");
            });
        }

        // Change Edit Mode
        GetComponent<Canvas>().enabled = ContentFramesManager.instance.GetEditMode();
        // The check on this matters because Unity treats a destroyed board as equal to null, and
        // the listener stays on the manager after the board is gone.
        ContentFramesManager.instance.ChangeEditMode.AddListener((flag) =>
        {
            if (this != null)
            {
                GetComponent<Canvas>().enabled = flag;
            }
        });

        // Called last, so the base handling runs only for a frame that was found and wired.
        base.ApplyAnnotationID(value);
    }
}
