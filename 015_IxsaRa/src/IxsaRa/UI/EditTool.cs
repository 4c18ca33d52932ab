/*
 * Tool that opens an editor for the EditableBehaviour under the ray when an action starts.
 * StartStopAction first tries HandleEditAction and falls back to the base action only when no
 * editor was opened, so a successful edit replaces the usual action. Opening an editor destroys
 * the previous one. Disabling the tool destroys the current editor and forgets the selected
 * object.
 */
using System;
using UnityEngine;
using IxsaRa.CameraRaycast;
using IxsaRa.UI;
using IxsaRa.Core;

namespace IxsaRa.UI
{
    public class EditTool : ToolBaseClass
    {
        private EditableBehaviour editableObject;
        private GameObject editor;

        public override void Awake()
        {
            base.Awake();

            sceneObjectDraggingSupport = true;
            uiObjectDraggingSupport = true;

            iconPath = "Textures/Icons/pen";
        }

        public override void OnEnable()
        {
            base.OnEnable();
        }

        public override void OnDisable()
        {
            base.OnDisable();
            if (editor != null)
            {
                Destroy(editor);
                editor = null;
            }
            editableObject = null;
        }

        //override default StartStopAction
        public override void StartStopAction(bool flag, GameObject controller = null)
        {
            // When starting, a missing controller defaults to this GameObject.
            if (flag && (controller == null))
                controller = gameObject;
            if (!HandleEditAction(flag, controller))
                base.StartStopAction(flag, controller);
        }

        bool HandleEditAction(bool flag, GameObject attachmentRoot = null)
        {
            if (flag)
            {
                if (LastRaycastHitSomething())
                {
                    var go = rayPointer.hitInfo.gameObject;
                    // Searches the hit object and its parents, so hitting a child collider still
                    // finds the editable.
                    var editable = go.GetComponentInParent<EditableBehaviour>();
                    if (editable != null)
                    {
                        // do not close the editor when re-selecting the current one again
                        if (editable == editableObject)
                        {
                            // Returning false lets the base action run while the already open
                            // editor stays.
                            return false;
                        }
                        editableObject = editable;
                        if (editor != null)
                        {
                            editor.SetActive(false);
                            Destroy(editor);
                        }
                        try
                        {
                            // An exception from OpenEditor is logged instead of propagating to
                            // StartStopAction.
                            editor = editableObject.OpenEditor();
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                        // True only when OpenEditor produced an object, which tells
                        // StartStopAction to skip the base action.
                        return editor != null;
                    }
                }
            }
            return false;
        }

    }
}
