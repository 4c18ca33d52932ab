/*
 * Stores a head pose relative to the geometric center of the headset's play area in PlayerPrefs,
 * and reads it back only while the current play area still matches the one it was saved with.
 * Update waits for the OVR boundary to be configured and then fetches the play-area points once.
 * It builds a hidden cylinder marker for each point and deletes any saved anchor whose boundary
 * checksum no longer matches. Saving maps a pose into the play-area center frame through the
 * inverse of the center matrix, then stores position, Euler angles, a checksum of the play-area
 * size and a UTC timestamp. Reading rebuilds the matrix from the stored values only after the
 * checksum comparison passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.ViewingSetupModule
{
    /// <summary>
    /// Saves the transform of the HMD relative to the center of the play area to the device.
    /// Make sure that you call SaveSpatialAnchorFromHMDPose() once where you face the content you want to have visualized in correct scale
    /// </summary>
    public class PersistentSpatialAnchor : MonoBehaviour
    {
        /// <summary>
        /// Invoked after the play-area points are loaded and any mismatched anchor has been
        /// deleted, so listeners find playareaPoints already set.
        /// </summary>
        public UnityEvent playareaInfoAvailableEvent = new UnityEvent();
        /// <summary>
        /// Taken from the same GameObject in Start; it supplies the TrackingSpaceOffset parent and
        /// the head camera.
        /// </summary>
        private ViewingSetup localViewingSetup;
        private GameObject playareaGO;
        private TMP_Text checksumText;
        /// <summary>
        /// Null until the boundary is configured; the save methods, the checksum and the
        /// visualization all read these points, and the checksum and center code index points 0 to
        /// 3.
        /// </summary>
        private Vector3[] playareaPoints;
        /// <summary>
        /// Set after the first successful boundary read so that Update does the setup only once.
        /// </summary>
        private bool playareaInfoAvailableFlag = false;

        void Start()
        {
            localViewingSetup = GetComponent<ViewingSetup>();
        }

        void Update()
        {
            // OVRManager.boundary may be null or not yet configured in early frames, so this check
            // repeats every frame until both conditions hold.
            if (!playareaInfoAvailableFlag && OVRManager.boundary != null && OVRManager.boundary.GetConfigured())
            {
                playareaPoints = OVRManager.boundary.GetGeometry(OVRBoundary.BoundaryType.PlayArea);

                InitPlayareaVisualization();

                // Must come after the points are fetched, because the comparison recomputes the
                // checksum from playareaPoints; it is also false when no checksum was ever saved,
                // and the delete then finds no keys to remove.
                if (!IsBoundaryMatch())
                {
                    DeleteSpatialAnchorFromPlayerPrefs();
                }

                playareaInfoAvailableFlag = true;
                playareaInfoAvailableEvent.Invoke();
            }
        }

        private void InitPlayareaVisualization()
        {
            // The markers hang under TrackingSpaceOffset, so their local coordinates are the
            // boundary's own tracking-space coordinates.
            var tsOffset = localViewingSetup.transform.Find("TrackingSpaceOffset").gameObject;
            playareaGO = new GameObject("Playarea");
            playareaGO.transform.SetParent(tsOffset.transform, false);
            // Hidden by default; cylinders added later under the inactive parent stay hidden until
            // EnablePlayareaVisualization(true) is called.
            EnablePlayareaVisualization(false);

            //Playarea points are defined like this:
            //       ^
            // [0][1]|
            //[3][2] |
            List<Color> colorList = new List<Color>();
            colorList.Add(Color.red); colorList.Add(Color.green); colorList.Add(Color.blue); colorList.Add(Color.yellow);

            int c = 0;
            // Point i gets colorList[i], so the corners appear red, green, blue and yellow in
            // boundary order.
            foreach (var point in playareaPoints)
            {
                var cube = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // A Unity cylinder primitive is 2 units tall, so centering it at y = 1 with
                // y-scale 1 makes each marker stand from the floor up to 2 units, 0.1 units wide.
                cube.transform.localPosition = new Vector3(point.x, 1, point.z);
                cube.transform.localScale = new Vector3(0.1f, 1, 0.1f);
                // With worldPositionStays false, the local position set above is kept as a
                // position relative to playareaGO.
                cube.transform.SetParent(playareaGO.transform, false);
                cube.GetComponent<MeshRenderer>().material.color = colorList[c];
                c++;
            }
        }

        /// <summary>
        ///  Returns true if playarea visualization gameobject is created and active.
        /// </summary>
        /// <returns></returns>
        public bool GetPlayareaVisualizationEnabledState()
        {
            return playareaGO != null && playareaGO.activeSelf;
        }

        public void EnablePlayareaVisualization(bool flag)
        {
            if (playareaGO != null)
            {
                playareaGO.SetActive(flag);
            }
        }

        // Calculate the center and orientation matrix
        private Matrix4x4 CalculateCenterMatrix(Vector3[] points)
        {
            // The center is the plain average of all points; for corners (-1,0,1), (1,0,1),
            // (1,0,-1) and (-1,0,-1) it is the origin.
            Vector3 center = Vector3.zero;
            foreach (Vector3 point in points)
            {
                center += point;
            }
            center /= points.Length;

            // The axes come from corners 0, 1 and 2 only: right follows the edge from 0 to 1 and
            // forward the edge from 2 to 1, and their cross product gives an up vector
            // perpendicular to both.
            Vector3 right = (points[1] - points[0]).normalized;
            Vector3 forward = (points[1] - points[2]).normalized;

            Vector3 up = Vector3.Cross(right, forward).normalized;
            // LookRotation aligns the frame's z-axis with the right edge, using up as its y-axis,
            // and the extra 180 degree yaw then reverses that z-axis.
            Quaternion rotation = Quaternion.LookRotation(right, up);
            rotation *= Quaternion.Euler(0, 180, 0);

            // Translation is applied after rotation, so the matrix maps center-frame coordinates
            // into the tracking space of the points.
            return Matrix4x4.Translate(center) * Matrix4x4.Rotate(rotation);
        }

        // Function to save the spatial anchor matrix
        public void SaveSpatialAnchorFromHMDPose()
        {
            // Silently does nothing until Update has read the boundary.
            if (playareaPoints == null || playareaPoints.Length == 0)
            {
                return;
            }

            // Calculate the center matrix
            Matrix4x4 centerMatrix = CalculateCenterMatrix(playareaPoints);

            //headPos (Vector3) and headRot (Quaternion)
            var hmdGO = localViewingSetup.GetCameraGO(0);
            // Only the head's yaw is kept; pitch and roll are dropped so the stored anchor stays
            // level even if the head was tilted while saving. Multiplying by the center matrix's
            // inverse then expresses this pose in the play-area center frame.
            Matrix4x4 hmdMatrixLocal = Matrix4x4.Translate(hmdGO.transform.localPosition) * Matrix4x4.Rotate(Quaternion.Euler(0f, hmdGO.transform.localEulerAngles.y, 0f));

            // Multiply by the inverse of the center matrix
            Matrix4x4 remappedMatrix = centerMatrix.inverse * hmdMatrixLocal;

            // Save the remapped matrix
            SaveSpatialAnchorToPlayerPrefs(remappedMatrix);
        }

        /// <summary>
        /// Calculates the differnce of the matrix and the geometric center of the play area. 
        /// </summary>
        /// <param name="mat"></param>
        public void SaveSpatialAnchorMatrix(Matrix4x4 mat)
        {
            // Applies the same remapping as SaveSpatialAnchorFromHMDPose, but to a pose given by
            // the caller; it does nothing before the play area is known.
            if (playareaPoints == null || playareaPoints.Length == 0)
            {
                return;
            }

            // Calculate the center matrix
            Matrix4x4 centerMatrix = CalculateCenterMatrix(playareaPoints);
            
            // Multiply by the inverse of the center matrix
            Matrix4x4 remappedMatrix = centerMatrix.inverse * mat;

            // Save the remapped matrix
            SaveSpatialAnchorToPlayerPrefs(remappedMatrix);
        }

        private void SaveSpatialAnchorToPlayerPrefs(Matrix4x4 mat)
        {
            // Only translation and rotation are stored, so any scale in mat is lost; the rotation
            // is kept as Euler angles in degrees, which GetSpatialAnchorMatrix turns back into a
            // quaternion.
            Vector3 headPos =   mat.GetPosition();
            Vector3 headRot =   mat.rotation.eulerAngles;

            PlayerPrefs.SetFloat("SpatialAnchorPosX",   headPos.x);
            PlayerPrefs.SetFloat("SpatialAnchorPosY",   headPos.y);
            PlayerPrefs.SetFloat("SpatialAnchorPosZ",   headPos.z);

            PlayerPrefs.SetFloat("SpatialAnchorRotX",   headRot.x);
            PlayerPrefs.SetFloat("SpatialAnchorRotY",   headRot.y);
            PlayerPrefs.SetFloat("SpatialAnchorRotZ",   headRot.z);

            // Save additional checksum information
            float checksum = CalcPlayareaChecksum();
            // Written with the invariant culture so the float.Parse calls in IsBoundaryMatch and
            // SetChecksumText read the same decimal separator whatever the device locale.
            PlayerPrefs.SetString("SpatialAnchorChecksum",      checksum.ToString(CultureInfo.InvariantCulture));

            // Save the current UTC timestamp as a string
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // Kept only for display in the checksum text.
            PlayerPrefs.SetString("SpatialAnchorTimestamp", timestamp);

            // Flushes the values to storage so the anchor survives an app restart.
            PlayerPrefs.Save();

            Debug.Log("Spatial anchor and offset matrix saved from HMD pose to PlayerPrefs! " + headPos + " | " + headRot + " | " + checksum + " | " + timestamp);
        }

        //deleting a spatial anchor matrix from the permanent storage
        public void DeleteSpatialAnchorFromPlayerPrefs()
        {
            // Each key is removed on its own, so a partly saved set is cleared as well.
            if (PlayerPrefs.HasKey("SpatialAnchorPosX"))
                PlayerPrefs.DeleteKey("SpatialAnchorPosX");
            if (PlayerPrefs.HasKey("SpatialAnchorPosY"))
                PlayerPrefs.DeleteKey("SpatialAnchorPosY");
            if (PlayerPrefs.HasKey("SpatialAnchorPosZ"))
                PlayerPrefs.DeleteKey("SpatialAnchorPosZ");

            if (PlayerPrefs.HasKey("SpatialAnchorRotX"))
                PlayerPrefs.DeleteKey("SpatialAnchorRotX");
            if (PlayerPrefs.HasKey("SpatialAnchorRotY"))
                PlayerPrefs.DeleteKey("SpatialAnchorRotY");
            if (PlayerPrefs.HasKey("SpatialAnchorRotZ"))
                PlayerPrefs.DeleteKey("SpatialAnchorRotZ");

            if (PlayerPrefs.HasKey("SpatialAnchorChecksum"))
                PlayerPrefs.DeleteKey("SpatialAnchorChecksum");

            if (PlayerPrefs.HasKey("SpatialAnchorTimestamp"))
                PlayerPrefs.DeleteKey("SpatialAnchorTimestamp");

            PlayerPrefs.Save();

            Debug.Log("Spatial anchor and associated data deleted from PlayerPrefs.");
        }

        /// <summary>
        /// Checks only the six pose keys and not the checksum, so this can return true while
        /// GetSpatialAnchorMatrix returns null for a changed boundary.
        /// </summary>
        public bool IsSpatialAnchorAvailable()
        {
            bool hasPosX = PlayerPrefs.HasKey("SpatialAnchorPosX");
            bool hasPosY = PlayerPrefs.HasKey("SpatialAnchorPosY");
            bool hasPosZ = PlayerPrefs.HasKey("SpatialAnchorPosZ");

            bool hasRotX = PlayerPrefs.HasKey("SpatialAnchorRotX");
            bool hasRotY = PlayerPrefs.HasKey("SpatialAnchorRotY");
            bool hasRotZ = PlayerPrefs.HasKey("SpatialAnchorRotZ");

            return hasPosX && hasPosY && hasPosZ && hasRotX && hasRotY && hasRotZ;
        }

        /// <summary>
        /// Returns the transform matrix if stored on device.
        /// </summary>
        /// <returns></returns>
        public Matrix4x4? GetSpatialAnchorMatrix()
        {
            // The checksum test runs first and, as a side effect, also refreshes the checksum
            // text.
            if (IsBoundaryMatch())
            {
            
                bool hasPosX = PlayerPrefs.HasKey("SpatialAnchorPosX");
                bool hasPosY = PlayerPrefs.HasKey("SpatialAnchorPosY");
                bool hasPosZ = PlayerPrefs.HasKey("SpatialAnchorPosZ");

                bool hasRotX = PlayerPrefs.HasKey("SpatialAnchorRotX");
                bool hasRotY = PlayerPrefs.HasKey("SpatialAnchorRotY");
                bool hasRotZ = PlayerPrefs.HasKey("SpatialAnchorRotZ");

                if (hasPosX && hasPosY && hasPosZ && hasRotX && hasRotY && hasRotZ)
                {
                    Vector3 storedPositionL = new Vector3(
                                        PlayerPrefs.GetFloat("SpatialAnchorPosX"),
                                        PlayerPrefs.GetFloat("SpatialAnchorPosY"),
                                        PlayerPrefs.GetFloat("SpatialAnchorPosZ")
                                        );

                    Quaternion storedRotationL = Quaternion.Euler(
                        PlayerPrefs.GetFloat("SpatialAnchorRotX"),
                        PlayerPrefs.GetFloat("SpatialAnchorRotY"),
                        PlayerPrefs.GetFloat("SpatialAnchorRotZ")
                    );

                    // The result is the pose in the play-area center frame exactly as it was
                    // saved; it is not multiplied back by the center matrix here.
                    Matrix4x4 storedAnchorMat = Matrix4x4.Translate(storedPositionL) * Matrix4x4.Rotate(storedRotationL);

                    return storedAnchorMat;
                }
            }

            // Null when no checksum was saved, when the boundary changed, or when any pose key is
            // missing.
            return null;
        }

        /// <summary>
        /// Treats the play area as a rectangle: the length of side 0-1 times the length of side
        /// 1-2.
        /// </summary>
        private float CalculateSurfaceArea(Vector3[] points)
        {
            // Calculate lengths of edges
            float lengthSide1 = Vector3.Distance(points[0], points[1]);
            float lengthSide2 = Vector3.Distance(points[1], points[2]);
       
            // Calculate surface area
            float surfaceArea = lengthSide1 * lengthSide2;

            return surfaceArea;
        }

        /// <summary>
        /// Adds the two diagonals, 0-2 and 1-3.
        /// </summary>
        private float CalculateDiagonalSum(Vector3[] points)
        {
            // Calculate lengths of diagonals
            float diagonal1 = Vector3.Distance(points[0], points[2]);
            float diagonal2 = Vector3.Distance(points[1], points[3]);

            // Calculate sum of diagonals
            float sumOfDiagonals = diagonal1 + diagonal2;

            return sumOfDiagonals;
        }

        /// <summary>
        /// Area plus diagonal sum; for the 2 by 2 square above the area is 4 and each diagonal
        /// about 2.828, giving about 9.657. Moving or turning the same rectangle leaves the value
        /// unchanged, so only its size and shape affect the match.
        /// </summary>
        private float CalcPlayareaChecksum()
        {
            float surfaceArea = CalculateSurfaceArea(playareaPoints);
            float sumOfDiagonals = CalculateDiagonalSum(playareaPoints);

            return  surfaceArea + sumOfDiagonals;
        }

        private bool IsBoundaryMatch()
        {
            if (PlayerPrefs.HasKey("SpatialAnchorChecksum"))
            {
                //calc boundary checksum
                float actualChecksum = CalcPlayareaChecksum();
                float savedChecksum = float.Parse(PlayerPrefs.GetString("SpatialAnchorChecksum"), CultureInfo.InvariantCulture);
                string timestamp = PlayerPrefs.GetString("SpatialAnchorTimestamp");
                float difference = Math.Abs(savedChecksum - actualChecksum);
                // The tolerance is 0.1 percent of the larger checksum: with saved 9.657 and actual
                // 9.665, the difference 0.008 is below 0.009665, so the boundary matches.
                float relativeDifference = 0.001f * Mathf.Max(savedChecksum, actualChecksum);

                // Called before the comparison, so the text shows both values whether or not they
                // match.
                UpdateChecksumText(actualChecksum, savedChecksum, timestamp);

                if (difference < relativeDifference)
                {
                    return true;
                }

                return false;
            }

            return false;

        }

        /// <summary>
        /// Stores the text target and fills it at once when a checksum is saved, so the text does
        /// not wait for the next boundary check.
        /// </summary>
        public void SetChecksumText(TMP_Text textComponent)
        {
            checksumText = textComponent;

            if (PlayerPrefs.HasKey("SpatialAnchorChecksum"))
            {
                //calc boundary checksum
                float actualChecksum = CalcPlayareaChecksum();
                float savedChecksum = float.Parse(PlayerPrefs.GetString("SpatialAnchorChecksum"), CultureInfo.InvariantCulture);
                string timestamp = PlayerPrefs.GetString("SpatialAnchorTimestamp");
                UpdateChecksumText(actualChecksum, savedChecksum, timestamp);
            }
        }

        private void UpdateChecksumText(float _actualChecksum, float _savedChecksum, string timestamp)
        {
            // When no text component is assigned, the update is skipped.
            if (checksumText != null)
            {
                checksumText.text = "Saved: " + _savedChecksum + ", Actual: " + _actualChecksum + ", Time: " + timestamp;
            }
        }


    }
}
