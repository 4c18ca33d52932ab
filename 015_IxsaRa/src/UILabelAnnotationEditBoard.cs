/*
 * Connects an edit board to the label annotation whose ID it receives. It finds the annotation
 * object, then hooks up the board's color button, scale slider, billboard checkbox and visibility
 * range toggles. Each edit goes through a UILabelAnnotation setter and is followed by
 * AnnotationEditor.UpdateAnnotationJson. Each control also gets a ready listener that reads the
 * annotation's current networked value back into the control. The board's canvas follows the
 * manager's edit mode, and the base ApplyAnnotationID runs only after all listeners are attached.
 */
using UnityEngine;
using TelneMex;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Linq;
using IxsaRa.UI;
using IxsaRa.Core;

/// <summary>
/// Script for the EditBoard of a UI Label. Inheritor of UIAnnotationEditBoard.
/// </summary>
public class UILabelAnnotationEditBoard : UIAnnotationEditBoard {
    /// <summary>
    /// Applies ID to connected UIAnnotation and EditBoard.
    /// </summary>
    /// <param name="value">The desired ID.</param>
    protected override void ApplyAnnotationID(int value) { 
        //Get the respective Annotation
        if (LabelAnnotationsManager.instance.GetAnnotationJsonById(value) != null)
        {
            // The manager's stored entry is used first. Otherwise the object is found by the name
            // that UILabelAnnotation gives itself in ApplyAnnotationID, so ID 7 looks for
            // "UILabelAnnotation7".
            annotation = LabelAnnotationsManager.instance.GetAnnotationJsonById(value).GetUIElement();
        }
        else
        {
            annotation = GameObject.Find("UILabelAnnotation" + value.ToString());
        }
        
        if (annotation == null)
        {
            // If no annotation is found, nothing is wired and the base ApplyAnnotationID is not
            // called either.
            return;
        }

        // Get components
        UILabelAnnotation uiAnnotation = annotation.GetComponent<UILabelAnnotation>();
        AnnotationDesign annotationDesign = annotation.GetComponent<AnnotationDesign>();
        AnnotationEditor annotationEditor = annotation.GetComponent<AnnotationEditor>();
        
        EditBoard editBoardScipt = base.GetComponent<EditBoard>();

        // Links the annotation back to this board.
        annotationEditor.SetEditBoard(gameObject);

        // Customize drag & drop handle network id, to minimize network use.
        DragHandle dragHandle = GetComponent<DragHandle>();
        if (dragHandle)
        {
            // Each board's drag handle gets its own network name built from the ID, such as
            // editBoardLabelAnnotation7. The handle is enabled only after that name is set.
            dragHandle.networkName = "editBoardLabelAnnotation" + value.ToString();
            dragHandle.enabled = true;
        }

        //changeColor
        if (editBoardScipt.changeColor)
        {
            editBoardScipt.changeColor.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() =>
            {
                // This moves to the next design ID and wraps to 1 after the last one. With three
                // designs, ID 2 becomes 3 and ID 3 becomes 1.
                int designId = annotationDesign.GetDesignIDByColor(uiAnnotation.GetDesign());

                if (designId < annotationDesign.GetNumberOfDesigns())
                {
                    uiAnnotation.SetDesign(annotationDesign.GetDesignColorByID(designId + 1));
                }
                else
                {
                    uiAnnotation.SetDesign(annotationDesign.GetDesignColorByID(1));
                }

                Color color = annotationDesign.GetMainColor();
                // The click path takes ownership of the color button before setting its image
                // color. The ready listener below sets the color without taking ownership.
                editBoardScipt.changeColor.TakeOwnership();
                editBoardScipt.changeColor.SetImageColor(color);
                annotationEditor.UpdateAnnotationJson();             
            });

            editBoardScipt.changeColor.ready.AddListener(() =>
            {
                //Better than checking IsOwnedByMe().
                Color color = annotationDesign.GetMainColor();
                editBoardScipt.changeColor.SetImageColor(color);          
            });
        }

        //Scale
        if (editBoardScipt.scaleSlider) {
            editBoardScipt.scaleSlider.valueChanged.AddListener((float g) =>
            {

                // Slider values map to a scale in three bands. Below 10 the value is divided by
                // 1000 in total, so 5 gives 0.005. From 10 up to 20 the scale stays at 0.01. From
                // 20 upward it is (g - 18) / 100, so 23 gives 0.05.
                if (g < 10) {
                    g /= 10;
                } else if (g < 20) {
                    g = 1;
                } else {
                    g -= 18;
                }

                // The label shows the same value that is passed to SetScale.
                uiAnnotation.SetScale(g / 100);
                editBoardScipt.scaleSlider.SetText("Scale: " + (g / 100).ToString());
                annotationEditor.UpdateAnnotationJson();
            });

            // The ready listener reverses the slider mapping: a scale of 0.005 gives slider value
            // 5, exactly 0.01 gives 15 in the middle of the flat band, and 0.05 gives 23.
            editBoardScipt.scaleSlider.ready.AddListener(() =>
            {
                //SetText needed cause only active EditBoards are sent update-calls
                if(uiAnnotation.GetScale() < 0.01f)
                {
                    //Recalulate editor values to slider values
                    editBoardScipt.scaleSlider.SetValue(uiAnnotation.GetScale() * 1000);
                    editBoardScipt.scaleSlider.SetText("Scale: " + uiAnnotation.GetScale().ToString());
                }else if(uiAnnotation.GetScale() == 0.01f)
                {
                    editBoardScipt.scaleSlider.SetValue(15);
                    editBoardScipt.scaleSlider.SetText("Scale: " + uiAnnotation.GetScale().ToString());
                }
                else
                {
                    editBoardScipt.scaleSlider.SetValue(uiAnnotation.GetScale() * 100 + 18);
                    editBoardScipt.scaleSlider.SetText("Scale: " + uiAnnotation.GetScale().ToString());
                }            
            });
        }

        //BillboardCheckbox
        if (editBoardScipt.billboardToggle) {
            // A change to the checkbox updates the networked billboard state and then saves the
            // annotation data.
            editBoardScipt.billboardToggle.onValueChanged.AddListener(state =>
            {
                uiAnnotation.SetBillboard(state);
                annotationEditor.UpdateAnnotationJson();
            });

            // On ready, the checkbox is set from the annotation's current billboard value.
            editBoardScipt.billboardToggle.ready.AddListener(() =>
            {
                editBoardScipt.billboardToggle.SetToggleState(uiAnnotation.GetBillboard());
            });
        }

        if (editBoardScipt.visibilityRange)
        {
            // Only a toggle that turns on is handled. The range is read from the first active
            // toggle in the group, not from the toggle that raised the event.
            UnityAction<bool> rangeToggleChanged = Value =>
            {
                // if toggle-value has changed to true
                if (Value == true)
                {
                    if (editBoardScipt.visibilityRange.GetFirstActiveToggle() != null)
                    {
                        Range<float> newRange = editBoardScipt.visibilityRange.GetFirstActiveToggle().GetComponent<UIToggleRange>().range;
                        //Save new range to networkProperty visibilityRange
                        uiAnnotation.SetVisibilityRange(newRange);

                        //apply display-text of new visibility-range-setting
                        editBoardScipt.visibilityRangeText.SetText("Visibility Range: [" + newRange.min.ToString() + ", " + newRange.max.ToString() + "]");
                    
                        //save new range as default setting for new annotations
                        annotationEditor.UpdateAnnotationJson();
                        LabelAnnotationsManager.instance.SetLatestVisibilityRange(newRange);
                    }                            
                }
            };
            // The toggles are synced when the range text reports ready. A toggle is switched on
            // when its range min equals the stored min; the max is not compared.
            editBoardScipt.visibilityRangeText.ready.AddListener(() =>
            {
                Range<float> range = uiAnnotation.GetVisibilityRange();

                //set Toggle corresponding to setting in json-file
                List<UIToggle> toggles = editBoardScipt.visibilityRange.GetComponentsInChildren<UIToggle>().ToList();
                foreach (UIToggle toggle in toggles)
                {
                    if (toggle.GetComponent<UIToggleRange>().range.min == range.min)
                    {
                        toggle.SetToggleState(true);
                    }
                    else
                    {
                        toggle.SetToggleState(false);
                    }
                }

                //Set DisplayText beside toggle-group to visibility-range setting in json-file
                editBoardScipt.visibilityRangeText.SetText("Visibility Range: [" + range.min.ToString() + ", " + range.max.ToString() + "]");

                // A listener left by an earlier ready call is removed first, so each toggle keeps one.
                for (int i = 0; i < toggles.Count; i++)
                {
                    // RemoveListener finds the same delegate instance captured in this
                    // ApplyAnnotationID call, so only that copy is removed before it is added
                    // again.
                    toggles[i].onValueChanged.RemoveListener(rangeToggleChanged);
                    toggles[i].onValueChanged.AddListener(rangeToggleChanged);
                }
            });
        }

        // The board is visible only while the manager is in edit mode, and it follows each later
        // mode change.
        GetComponent<Canvas>().enabled = LabelAnnotationsManager.instance.GetEditMode();
        LabelAnnotationsManager.instance.ChangeEditMode.AddListener(flag =>
        {
            // The manager's listener can outlive this board, so Unity's destroyed-object check
            // skips the canvas update after the board is gone.
            if (this)
            {
                GetComponent<Canvas>().enabled = flag;
            }
        });

        // The base handling runs last, after every listener above has been attached.
        base.ApplyAnnotationID(value);
    }
}
