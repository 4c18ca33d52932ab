/*
 * Drags an object rigidly with a pointer and then bends the result to per-axis constraints.
 * StartDragging stores the contact point in the attachment root's frame and the object's matrix
 * relative to that contact. Every frame, UpdateDraggingTransform rebuilds the contact matrix and
 * carries the object along. It then zeroes locked rotation axes, pins the contact point, adds only
 * the unlocked parts of the contact's movement, and pushes the position back inside the
 * translation bounds. With useObjectOriginAsRotationCenter the pointer instead turns the object
 * about its own position. The result goes through the overridable ApplyWorldTransform, and
 * contactMatLF keeps last frame's contact matrix for change tests and per-frame deltas.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Core
{
    public class IxsaRaRayInteractable : IxsaRaInteractable
    {
        /// <summary>
        /// Each constraint is a (min, max) pair. Start turns null into (float.MinValue,
        /// float.MaxValue), which the update treats as unbounded, and a (0, 0) pair locks that
        /// axis.
        /// </summary>
        public Vector2? constTX;
        public Vector2? constTY;
        public Vector2? constTZ;
        
        public Vector2? constRX;
        public Vector2? constRY;
        public Vector2? constRZ;

        public Vector2? constSX;
        public Vector2? constSY;
        public Vector2? constSZ;

        public UnityEvent transformUpdated = new UnityEvent();

        [HideInInspector]
        protected Vector3 pointerToContactOffsetPos = Vector3.zero;
        /// <summary>
        /// Object world matrix relative to the contact matrix, so the contact matrix times this
        /// gives the object's matrix back.
        /// </summary>
        Matrix4x4 contactToObjectOffsetMat = Matrix4x4.identity;
        protected Matrix4x4 contactMatLF = Matrix4x4.identity;
        /// <summary>
        /// World matrix at Start; only its rotation and scale feed the bound check.
        /// </summary>
        Matrix4x4 initialObjectMat = Matrix4x4.identity;
        
        /// <summary>
        /// When set, the update keeps position and scale and only turns the object about its own
        /// position.
        /// </summary>
        public bool useObjectOriginAsRotationCenter = false;

        protected Vector3? contactPos;

        protected override void Start()
        {
            base.Start();
            
            // Unset constraints become the full float range, so the .Value reads in the update
            // don't meet null once Start has run.
            constTX = constTX == null ? new Vector2(Single.MinValue, Single.MaxValue) : constTX;
            constTY = constTY == null ? new Vector2(Single.MinValue, Single.MaxValue) : constTY;
            constTZ = constTZ == null ? new Vector2(Single.MinValue, Single.MaxValue) : constTZ;
            
            constRX = constRX == null ? new Vector2(Single.MinValue, Single.MaxValue) : constRX;
            constRY = constRY == null ? new Vector2(Single.MinValue, Single.MaxValue) : constRY;
            constRZ = constRZ == null ? new Vector2(Single.MinValue, Single.MaxValue) : constRZ;
            
            constSX = constSX == null ? new Vector2(Single.MinValue, Single.MaxValue) : constSX;
            constSY = constSY == null ? new Vector2(Single.MinValue, Single.MaxValue) : constSY;
            constSZ = constSZ == null ? new Vector2(Single.MinValue, Single.MaxValue) : constSZ;

            // Taken once, before any drag, and not refreshed later.
            initialObjectMat = transform.localToWorldMatrix;
        }

        /// <summary>
        /// Runs the same checks as the base, but starts no coroutine and does no UI raycast
        /// handling; on stop, the tool reference is just cleared.
        /// </summary>
        public override void ActivateDragging(bool flag, GameObject attachmentRoot = null, Vector3? contactPos = null, ToolBaseClass tool = null)
        {
            if (!enabledFlag)
            {
                return;
            }

            if (flag == isDraggedFlag)
            {
                return;
            }

            if (flag)
            {
                if (dragHandle != null
                   && dragHandle.IsDockingSlotLocked())
                {
                    Debug.Log("Object is grabbed from a locked docking slot -> abort");
                    return;
                }

                if (networkObject != null
                    && !networkObject.Lock())
                {
                    Debug.Log("Object is locked by an other network user -> abort");
                    return;
                }

                // A start request without both values gives back any network lock taken above and
                // leaves the flag unset.
                if (attachmentRoot != null
                    && contactPos != null)
                {
                    this.tool = tool;
                    // StartDragging stores the pointer-to-contact and contact-to-object offsets,
                    // sets isDraggedFlag and raises the start event.
                    StartDragging(attachmentRoot, contactPos);

                    contactOffset = contactPos.Value - transform.position;
                    contactOffset = Quaternion.Inverse(transform.rotation) * contactOffset;
                }
                else if (networkObject != null)
                {
                    networkObject.Unlock();
                }
            }
            else
            {
                if (this.tool != null)
                {
                    this.tool = null;
                }

                if (networkObject != null)
                {
                    networkObject.Unlock();
                }

                isDraggedFlag = false;

                draggingStartStopEvent.Invoke(isDraggedFlag);
            }
        }
    
        protected override void UpdateDraggingTransform()
        {
            //check if dragging is enabled
            if (!isDraggedFlag)
            {
                return;
            }

            //check if attachmentRoot exists
            if (attachmentRoot == null)
            {
                return;
            }

            // The stored offset is reapplied through the root's current matrix, so the contact
            // point follows the root's movement and turning.
            Matrix4x4 contactPointMat = attachmentRoot.transform.localToWorldMatrix * Matrix4x4.Translate(pointerToContactOffsetPos);

            //no change since last frame => return
            if (contactMatLF == contactPointMat)
            {
                return;
            }

            //collect some information of the current object matrix 
            Matrix4x4 currentObjectMat = GetCurrentWorldTransform();

            //translation and rotation of the object
            Matrix4x4 newT = contactPointMat * contactToObjectOffsetMat;

            //x,y,z-rotation
            Quaternion r = newT.rotation;
            // Locked rotation axes are removed from the rotation axis; e.g. a turn about (0.6,
            // 0.8, 0) with constRX at (0, 0) becomes the same angle about (0, 0.8, 0).
            r.ToAngleAxis(out float originalAngle, out Vector3 originalV);
            Vector3 v = originalV;

            //clamping x,y,z rotation
            if (constRX.Value.magnitude == 0)
            {
                v.x = 0;
            }

            if (constRY.Value.magnitude == 0)
            {
                v.y = 0;
            }

            if (constRZ.Value.magnitude == 0)
            {
                v.z = 0;
            }                        

            r = Quaternion.AngleAxis(originalAngle, v);           

            //transform matrix with only rotation clamping
            newT = Matrix4x4.TRS(newT.GetPosition(), r, newT.lossyScale);

            //move object so that contactToObjectOffset is maintained
            Matrix4x4 oldObjectMatWithoutScale = currentObjectMat * contactToObjectOffsetMat.inverse;
            Vector3 oldObjectMatWithoutScaleOrigin = oldObjectMatWithoutScale.GetPosition();

            Matrix4x4 newObjectMatWithoutScale = newT * contactToObjectOffsetMat.inverse;
            Vector3 newObjectMatWithoutScaleOrigin = newObjectMatWithoutScale.GetPosition();

            Vector3 deltaVector = newObjectMatWithoutScaleOrigin - oldObjectMatWithoutScaleOrigin;

            newT = Matrix4x4.TRS(newT.GetPosition() - deltaVector, newT.rotation, newT.lossyScale);

            //x,y,z-translation 
            Vector3 oldContactPosition = contactMatLF.GetPosition();
            Vector3 newContactPosition = contactPointMat.GetPosition();

            if (constTX.Value.magnitude == 0)
            {
                newContactPosition.x = oldContactPosition.x;
            }

            if (constTY.Value.magnitude == 0)
            {
                newContactPosition.y = oldContactPosition.y;
            }                        

            if (constTZ.Value.magnitude == 0)
            {
                newContactPosition.z = oldContactPosition.z;
            }            
            

            newT = Matrix4x4.TRS(newT.GetPosition() + (newContactPosition - oldContactPosition), newT.rotation, newT.lossyScale);

            //reduce distance to object in x,y,z dimension

            //determine current distance
            Matrix4x4 currentOrigin = Matrix4x4.Rotate(initialObjectMat.rotation) * 
                                      Matrix4x4.Scale(initialObjectMat.lossyScale) * contactToObjectOffsetMat.inverse;
            Vector3 currentOriginPosition = currentOrigin.GetPosition();

            //determine future distance
            Matrix4x4 newOrigin = Matrix4x4.Rotate(newT.rotation) *
                                  Matrix4x4.Scale(newT.lossyScale) * contactToObjectOffsetMat.inverse;
            Vector3 newOriginPosition = newOrigin.GetPosition();

            Vector3 futurePositionTemp = newT.GetPosition() + (newOriginPosition - currentOriginPosition);


            //apply x,y,z-translation constraints from constTX/constTY/constTZ, 
            //since it is okay for the pointer to be behind the contraint, and the object to finally be clamped
            //the following is done, checking the new object position after a normalized distance reduction

            Vector3 deltaVectorXYZ = Vector3.zero;

            // Bounds are checked only for set, non-default pairs, and the gap to the crossed bound
            // is added to newT; e.g. constTX (-1, 1) with a tested x of 1.3 adds -0.3.
            if (constTX.Value.magnitude > 0)
            {
                if (constTX != new Vector2(Single.MinValue, Single.MaxValue))
                {
                    if (futurePositionTemp.x < constTX.Value.x)
                    {
                        deltaVectorXYZ.x = constTX.Value.x - futurePositionTemp.x;
                    }
                    else if (futurePositionTemp.x > constTX.Value.y)
                    {
                        deltaVectorXYZ.x = constTX.Value.y - futurePositionTemp.x;
                    }
                }
            }

            if (constTY.Value.magnitude > 0)
            {
                if (constTY != new Vector2(Single.MinValue, Single.MaxValue))
                {
                    if (futurePositionTemp.y < constTY.Value.x)
                    {
                        deltaVectorXYZ.y = constTY.Value.x - futurePositionTemp.y;
                    }
                    else if (futurePositionTemp.y > constTY.Value.y)
                    {
                        deltaVectorXYZ.y = constTY.Value.y - futurePositionTemp.y;
                    }
                }
            }

            if (constTZ.Value.magnitude > 0)
            {
                if (constTZ != new Vector2(Single.MinValue, Single.MaxValue))
                {
                    if (futurePositionTemp.z < constTZ.Value.x)
                    {
                        deltaVectorXYZ.z = constTZ.Value.x - futurePositionTemp.z;
                    }
                    else if (futurePositionTemp.z > constTZ.Value.y)
                    {
                        deltaVectorXYZ.z = constTZ.Value.y - futurePositionTemp.z;
                    }
                }
            }

            newT = Matrix4x4.TRS(newT.GetPosition() + deltaVectorXYZ, newT.rotation, newT.lossyScale);


            // This branch discards the translation worked out above: it keeps the current position
            // and scale and only builds a new rotation.
            if(useObjectOriginAsRotationCenter)
            {
                //see https://stackoverflow.com/questions/7432722/how-to-calculate-the-axis-of-rotation-from-a-rotation-matrix-in-3d

                int coordinateSystemFlag = 1; //0 -> world coor, 1 -> parent

                //determine current point of center
                Vector3 oldContactPointPositionRelative = contactMatLF.GetPosition() - currentObjectMat.GetPosition();
                Vector3 newContactPointPositionRelative = contactPointMat.GetPosition() - currentObjectMat.GetPosition();

                if (coordinateSystemFlag == 1)
                {
                    if (transform.parent != null)
                    {
                        oldContactPointPositionRelative = Quaternion.Inverse(transform.parent.rotation) * oldContactPointPositionRelative;
                        newContactPointPositionRelative = Quaternion.Inverse(transform.parent.rotation) * newContactPointPositionRelative;
                    }
                }

                // The cross product is perpendicular to both vectors, so turning about it takes
                // the old direction towards the new one; locked axes are then zeroed.
                Vector3 rotationAxis = Vector3.Cross(oldContactPointPositionRelative, newContactPointPositionRelative);

                if (constRX.Value.magnitude == 0)
                {
                    rotationAxis.x = 0;
                }

                if (constRY.Value.magnitude == 0)
                {
                    rotationAxis.y = 0;
                }

                if (constRZ.Value.magnitude == 0)
                {
                    rotationAxis.z = 0;
                }

                //rotate around rotationAxis drawn through worldCenter
                float deltaAngle = Vector3.SignedAngle(oldContactPointPositionRelative, newContactPointPositionRelative, rotationAxis);
                Quaternion newRotation = Quaternion.AngleAxis(deltaAngle, rotationAxis) * currentObjectMat.rotation;

                if (coordinateSystemFlag == 1)
                {
                    if (transform.parent != null)
                    {
                        newRotation = currentObjectMat.rotation * Quaternion.AngleAxis(deltaAngle, rotationAxis);
                    }
                }

                if (coordinateSystemFlag == 1)
                {
                    if (transform.parent != null)
                    {
                        newRotation = Quaternion.Inverse(transform.parent.rotation) * newRotation;
                    }
                }


                // Each bounded axis overwrites its Euler angle with a clamped value. For X it uses
                // the signed angle between forward and the rotated forward about right, for Y the
                // same about up, and for Z the angle between up and the rotated up about forward.
                Vector3 newEulerAngles = newRotation.eulerAngles;

                if (constRX.Value.magnitude > 0)
                {
                    if (constRX != new Vector2(Single.MinValue, Single.MaxValue))
                    {
                        oldContactPointPositionRelative = Vector3.forward;
                        newContactPointPositionRelative = newRotation * Vector3.forward;
                        newEulerAngles.x = ClampAngle(Vector3.SignedAngle(oldContactPointPositionRelative, newContactPointPositionRelative, Vector3.right), constRX.Value.x, constRX.Value.y);
                    }
                }

                if (constRY.Value.magnitude > 0)
                {
                    if (constRY != new Vector2(Single.MinValue, Single.MaxValue))
                    {
                        oldContactPointPositionRelative = Vector3.forward;
                        newContactPointPositionRelative = newRotation * Vector3.forward;
                        newEulerAngles.y = ClampAngle(Vector3.SignedAngle(oldContactPointPositionRelative, newContactPointPositionRelative, Vector3.up), constRY.Value.x, constRY.Value.y);
                    }
                }

                if (constRZ.Value.magnitude > 0)
                {
                    if (constRZ != new Vector2(Single.MinValue, Single.MaxValue))
                    {
                        oldContactPointPositionRelative = Vector3.up;
                        newContactPointPositionRelative = newRotation * Vector3.up;
                        newEulerAngles.z = ClampAngle(Vector3.SignedAngle(oldContactPointPositionRelative, newContactPointPositionRelative, Vector3.forward), constRZ.Value.x, constRZ.Value.y);
                    }
                }

                // The parent rotation is put back so that newT holds a world rotation again.
                if (transform.parent != null)
                {
                    newRotation = transform.parent.rotation * Quaternion.Euler(newEulerAngles);
                }
                else
                {
                    newRotation = Quaternion.Euler(newEulerAngles);
                }
                newT = Matrix4x4.TRS(currentObjectMat.GetPosition(), newRotation, currentObjectMat.lossyScale);
            }

            ApplyWorldTransform(newT);
            // Stored after applying, so next frame's deltas start from this contact.
            contactMatLF = contactPointMat;
        }

        /// <summary>
        /// Writes world position and rotation. With a parent, the local scale is derived by taking
        /// the scale matrix through the parent's inverse world matrix. transformUpdated then fires.
        /// </summary>
        protected virtual void ApplyWorldTransform(Matrix4x4 t)
        {
            transform.position = t.GetPosition();
            transform.rotation = t.rotation;

            if (transform.parent != null)
            {
                transform.localScale = (transform.parent.transform.localToWorldMatrix.inverse * Matrix4x4.Scale(t.lossyScale)).lossyScale;
            }
            else
            {
                transform.localScale = t.lossyScale;
            }

            transformUpdated.Invoke();
        }

        /// <summary>
        /// Hook for the matrix the update treats as the object's current one; by default this is
        /// its world matrix.
        /// </summary>
        protected virtual Matrix4x4 GetCurrentWorldTransform()
        {
            return transform.localToWorldMatrix;
        }

        /// <summary>
        /// Shifts all angles by 180, then returns the value limited by whichever bound lies closer.
        /// E.g. value 50, min -30, max 40 give offsets 230, 150 and 220 and residuals 80 and 10, so
        /// the result is min(230, 220) - 180 = 40. Value 0 gives residuals 30 and 40 and stays 0.
        /// </summary>
        private float ClampAngle(float value, float min, float max)
        {
            // A min of -180 is moved to 180, which makes its offset 360.
            if (min == -180.0f)
                min = 180.0f;

            float offsetAngle = value + 180.0f;
            float offsetAngleMin = min + 180.0f;
            float offsetAngleMax = max + 180.0f;

            // Adjust the upper angle to the range [0; 360]
            if (offsetAngleMax >= 360.0f)
                offsetAngleMax -= 360.0f;

            float residual1 = Mathf.Max(offsetAngle, offsetAngleMin) - Mathf.Min(offsetAngle, offsetAngleMin);
            float residual2 = Mathf.Max(offsetAngle, offsetAngleMax) - Mathf.Min(offsetAngle, offsetAngleMax);

            if (residual1 < residual2)
            {
                return Mathf.Max(offsetAngle, offsetAngleMin) - 180.0f;
            }
            else
            {
                return Mathf.Min(offsetAngle, offsetAngleMax) - 180.0f;
            }
        }

        /// <summary>
        /// Re-anchors a drag without the enabled or network checks, which lets subclasses call it
        /// mid-drag. It needs both arguments, else it does nothing. Setting contactMatLF to the
        /// fresh contact matrix means the next update sees no change until the root moves.
        /// </summary>
        public void StartDragging(GameObject attachmentRoot = null, Vector3? contactPos = null)
        {
            if (attachmentRoot != null
                && contactPos != null)
            {
                this.attachmentRoot = attachmentRoot;

                //enable dragging
                this.contactPos = contactPos;
                pointerToContactOffsetPos = contactPos.Value - attachmentRoot.transform.position;
                pointerToContactOffsetPos = Quaternion.Inverse(attachmentRoot.transform.rotation) * pointerToContactOffsetPos;

                Matrix4x4 contactPointMat = attachmentRoot.transform.localToWorldMatrix * Matrix4x4.Translate(pointerToContactOffsetPos);
                contactMatLF = contactPointMat;

                // Chosen so that contactPointMat * contactToObjectOffsetMat equals the object's
                // current world matrix.
                contactToObjectOffsetMat = contactPointMat.inverse * transform.localToWorldMatrix;

                //flags for update loop in frame
                isDraggedFlag = true;

                draggingStartStopEvent.Invoke(isDraggedFlag);
            }
        }
    }
}
