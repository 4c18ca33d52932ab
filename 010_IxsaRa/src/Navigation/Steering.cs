/*
 * Moves, turns and scales this object's own transform from per-call input vectors, and shows a
 * sphere marker at a pivot point found by raycast. Start creates the hidden marker from a prefab
 * and subscribes to the navigation platform's scale event, so the marker's size follows
 * localScale.x. Translation, the pivot ray length and the marker size all grow with localScale.x.
 * A rotation can turn about a reference matrix by offsetting the position before and after Rotate.
 * HandleRotationConstraints then removes axes by rotMode and clamps pitch. Scaling snaps to
 * exactly 1.0 when it crosses it, then ignores input for scaleLevelStopDuration seconds.
 */
using System.Linq;
using UnityEngine;
using IxsaRa.CameraRaycast;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Navigation
{
    public class Steering : MonoBehaviour
    {
        public GameObject refGO;
        public GameObject mainCamera;

        public CameraRaycastObject cameraRaycast;
        /// <summary>
        /// Reused for every pivot raycast; CalcPivotPoint fills it by ref and reads its point.
        /// </summary>
        private CameraRaycastObject.CrcHitInfo hitInfo;


        // Transformation variables
        [Tooltip("Translation Velocity [m/sec]"), Range(0.1f, 10.0f)]
        public float transVel = 3.0f;
        [Tooltip("Rotation Velocity [°/sec]"), Range(5.0f, 90.0f)]
        public float rotVel = 35.0f;

        // Scaling variables
        public float scaleLevelStopDuration = 0.75f;

        [Tooltip("Min Scale Level")]
        public float minScale = 0.1f;
        [Tooltip("Max Scale Level")]
        public float maxScale = 10000.0f;

        // Clamping variables
        [Tooltip("Enable Pitch Clamping")]
        public bool pitchClampFlag = true;
        [Tooltip("Abs Pitch Clamp Angle [°]")]
        private float pitchClampAngle = 65.0f;

        // Pivot point variables
        public float rayLength = 100.0f;
        private NetworkGeometryPrimitive pivotPointNGP;
        public float pivotPointSize = 0.05f;
        [SerializeField]
        private Color pivotPointColor = Color.magenta;


        public enum RotMode
        {
            YAW = 0,
            YAW_PITCH,
            YAW_PITCH_ROLL,
            /// <summary>
            /// NONE has the same value 0 as YAW, so it behaves exactly like YAW in every comparison
            /// in this class.
            /// </summary>
            NONE = YAW
        }
        public RotMode rotMode = RotMode.YAW;
        /// <summary>
        /// Time.time at the last snap to scale 1.0. MapScaleInput ignores input until
        /// scaleLevelStopDuration has passed since this moment.
        /// </summary>
        private float scaleLevelSavTime;
        public bool invertPitch;

        public NavigationPlatform navigationPlatform;

        private void Start()
        {
            GameObject go = Instantiate(Resources.Load("Prefabs/NetworkGeometryPrimitive", typeof(GameObject))) as GameObject;
            go.name += "_Steering_PivotPoint";
            pivotPointNGP = go.GetComponent<NetworkGeometryPrimitive>();
            pivotPointNGP.InitPrimitive(PrimitiveType.Sphere);
            pivotPointNGP.SetEnabledFlag(false);
            // A transparent color (alpha below 1) gets a separate material path, set before the
            // color is applied.
            if (pivotPointColor.a < 1.0f)
            {
                pivotPointNGP.SetMaterialPath("Navigation/WorldGrab/WorldGrab");
            }
            pivotPointNGP.SetColor(pivotPointColor);
            pivotPointNGP.SetTransform(scale: new Vector3(pivotPointSize, pivotPointSize, pivotPointSize));
            // Ignore Raycast is the built-in layer that Unity physics raycasts skip by default.
            pivotPointNGP.SetLayerMask("Ignore Raycast");

            // Needed so the marker is resized whenever the navigation scale changes.
            navigationPlatform.navScaleChangedEvent.AddListener(OnNavScaleChangedEvent);
        }

        private void OnDestroy()
        {
            if (pivotPointNGP != null)
            {
                DestroyImmediate(pivotPointNGP.gameObject);
            }
        }

        public Vector3? CalcPivotPoint(UnityEngine.Matrix4x4 pointerMat)
        {
            // Casts from the pointer position along its forward axis, up to rayLength times the
            // current scale, e.g. 100 * 2 = 200 units. Returns null on a miss.
            if(cameraRaycast.Raycast(new Ray(pointerMat.GetPosition(), pointerMat.rotation * Vector3.forward), ref hitInfo, rayLength * this.transform.localScale.x))
            {
                return hitInfo.point;
            }
            return null;
        }

        public void EnablePivotPoint(bool flag)
        {
            pivotPointNGP.SetEnabledFlag(flag);
            // The marker size follows the scale, e.g. 0.05 * 4 = 0.2 units per axis.
            Vector3? scale = new Vector3(pivotPointSize, pivotPointSize, pivotPointSize) * this.transform.localScale.x;
            SetPivotPointTransform(scale: scale);
        }

        public void SetPivotPointTransform(Vector3? pos = null, Quaternion? rot = null, Vector3? scale = null)
        {
            pivotPointNGP.SetTransform(pos, rot, scale);
        }

        public void MapTranslationInput(Vector3 transInput, float exp = 3.0f, float? vel = null, Matrix4x4? refMat=null)
        {
            // The early return also avoids normalizing a zero vector.
            if(transInput.magnitude == 0.0f)
            {
                return;
            }
            float velo = transVel;
            if(vel != null)
            {
                velo = (float)vel;
            }
            // Keeps the direction and shapes the strength as min(|v|,1)^exp. For example, |v| =
            // 0.5 with exp 3 gives 0.125, times velocity 3 gives 0.375, times the fixed 1/60 s
            // gives 0.00625 per call, before the scale factor below.
            transInput = transInput.normalized * Mathf.Pow(Mathf.Min(transInput.magnitude, 1.0f), exp) * velo * 0.016666668f;
            transInput *= this.transform.localScale.x;
            if(refMat == null)
            {        
                // With no reference matrix, the step is taken along this transform's own local
                // axes.
                this.transform.Translate(transInput);
                return;
            }
            // The reference matrix's rotation turns the input into world directions, such as a
            // controller's forward.
            transInput = ((Matrix4x4)refMat).rotation * transInput;
            this.transform.Translate(transInput, Space.World);
        }

        public void MapRotationInput(Vector3 rotInput, Matrix4x4? refMat=null)
        {
            if(rotInput.magnitude == 0.0)
            {
                return;
            }
            // Euler degrees per call at a fixed 1/60 s, e.g. an input of (0,1,0) yaws 35/60 ≈
            // 0.58°.
            rotInput = rotInput * rotVel * 0.016666668f;
            if(invertPitch)
            {
                rotInput.x *= -1;
            }
            if(refMat == null)
            {
                this.transform.Rotate(rotInput);
                HandleRotationConstraints();
                return;
            }

            Matrix4x4 mat = this.transform.localToWorldMatrix;

            // Gives the reference point's position in this transform's local space. The inverse
            // divides out the scale, so it is multiplied back by lossyScale.x.
            Matrix4x4 relMat = mat.inverse * (Matrix4x4)refMat;
            Vector3 relPos = relMat.GetPosition();      // get relative position
            relPos *= mat.lossyScale.x;

            //apply pivot compensation translation
            this.transform.localPosition += this.transform.localRotation * relPos;

            //apply rotation around new pivot
            this.transform.Rotate(rotInput);
            // The constraints run before the compensation is removed, so the removal below uses
            // the final, constrained rotation. The add, rotate and subtract steps together turn
            // the view about the reference point instead of this transform's origin.
            HandleRotationConstraints();

            // remove pivot compensation
            this.transform.localPosition -= this.transform.localRotation * relPos;
        }

        // NavigationPlatform rotation can only be set with a certain rotation mode
        public void SetRotationMode(RotMode rotMode)
        {
            // Only a change from a pitched mode to YAW (or NONE) levels the platform first. Other
            // changes just store the mode.
            if(this.rotMode==RotMode.YAW_PITCH || this.rotMode== RotMode.YAW_PITCH_ROLL)
            {
                if (rotMode == RotMode.YAW)
                {
                    // switching to horizontal steering mode
                    TriggerHorizontalAlignment();
                }
            }
            this.rotMode = rotMode;
        }

        // Helper Method for switching from similarity to horizontal listener activation
        public void TriggerHorizontalAlignment(NavigationPlatform.TransitionType transitionType = NavigationPlatform.TransitionType.INTERPOLATION)
        {
            Matrix4x4 xform = this.transform.localToWorldMatrix;
            Matrix4x4 camxform = ViewingSetupManager.instance.GetViewingSetup().GetCameraGO(0).transform.localToWorldMatrix;

            // This is the position of camera 0 relative to the platform, rescaled below to
            // parent-space length.
            Matrix4x4 relMat = Matrix4x4.Inverse(xform) * camxform;
            Vector3 relativeListenerPosition = relMat.GetPosition();                                        // get relative position

            relativeListenerPosition *= this.transform.localScale.x;

            // Keeps only the current yaw and drops pitch and roll.
            Quaternion rotation = Quaternion.Euler(0.0f, this.transform.localRotation.eulerAngles.y, 0.0f);

            // Places the platform so that, with the level rotation, the camera stays at its
            // current world position.
            Vector3 projectedPosition = camxform.GetPosition() - rotation * relativeListenerPosition;
            Vector3 scale = camxform.lossyScale;

            navigationPlatform.ApplyNavigationPose(projectedPosition, rotation, scale, transitionType, NavigationPlatform.ReferenceMode.CAMERA);
        }

        public void HandleRotationConstraints()
        {
            Vector3 localAngles = this.transform.localRotation.eulerAngles;
            // YAW clears pitch and roll, YAW_PITCH clears only roll, and YAW_PITCH_ROLL keeps all
            // three.
            if(rotMode == RotMode.YAW)
            {
                localAngles.x = 0.0f;
                localAngles.z = 0.0f;
            }
            else if(rotMode == RotMode.YAW_PITCH)
            {
                localAngles.z = 0.0f;
            }

            if(pitchClampFlag)
            {
                // eulerAngles returns 0..360, so pitch is shifted into a signed range before
                // clamping. For example, 350 becomes -10 and stays; 280 becomes -80 and is clamped
                // to -65.
                if (localAngles.x > 180.0f)
                {
                    localAngles.x = -(360.0f - localAngles.x);
                }

                localAngles.x = Mathf.Clamp(localAngles.x, -pitchClampAngle, pitchClampAngle);
            }
            this.transform.localRotation = Quaternion.Euler(localAngles);
        }

        public void MapScaleInput(float scaleInput, Matrix4x4? refMat=null)
        {
            if(scaleInput == 0.0f)
            {
                return;
            }
            // The factor per call is 1 + input * min(deltaTime, 1/60), e.g. input 0.6 with a 0.02
            // s frame gives 1.01.
            scaleInput = 1.0f + scaleInput * Mathf.Min(Time.deltaTime, 0.016666668f);
            if (Time.time - scaleLevelSavTime > scaleLevelStopDuration)
            {
                float scale = this.transform.localScale.x * scaleInput;
                scale = Mathf.Clamp(scale, minScale, maxScale);
                // Crossing 1.0 in either direction lands exactly on 1.0 and starts the pause.
                if ((this.transform.localScale.x > 1.0f && scale < 1.0f) || (this.transform.localScale.x < 1.0f && scale > 1.0f))
                {
                    scale = 1.0f;
                    scaleLevelSavTime = Time.time;
                }
                // This is the ratio actually applied after clamping and snapping. It equals 1 when
                // the scale already sits at a bound, so nothing changes.
                scaleInput = scale / this.transform.localScale.x;
                if (scaleInput != 1.0f)
                {
                    if (refMat != null)
                    {
                        // Scales the position about the reference point, p' = r + (p - r) * ratio,
                        // so that point stays fixed in the world.
                        this.transform.position = ((Matrix4x4)refMat).GetPosition() + (this.transform.position - ((Matrix4x4)refMat).GetPosition()) * scaleInput;
                    }
                    this.transform.localScale = new Vector3(scale, scale, scale);
                }
            }
        }


        private void OnNavScaleChangedEvent(float scale)
        {
            // Ignores the event's argument and reads localScale.x directly.
            Vector3? scalee = new Vector3(pivotPointSize, pivotPointSize, pivotPointSize) * this.transform.localScale.x;
            SetPivotPointTransform(scale: scalee);
        }
    }
}
