// Stand-in for Unity.Cinemachine virtual camera, brain and core (Cinemachine package, legacy API): the camera is locked to its Follow target, looks at its LookAt target, and the brain moves its own camera there.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public float FieldOfView;
        public float NearClipPlane;
        public float FarClipPlane;
    }

    public abstract class CinemachineComponentBase
    {
        internal abstract void Apply(CinemachineVirtualCamera vcam, ref Vector3 position, ref Quaternion rotation);
    }

    /// <summary>
    /// Body: the camera takes the Follow target's position.
    /// </summary>
    public class CinemachineHardLockToTarget : CinemachineComponentBase
    {
        internal override void Apply(CinemachineVirtualCamera vcam, ref Vector3 position, ref Quaternion rotation)
        {
            if (vcam.Follow != null)
                position = vcam.Follow.position;
        }
    }

    /// <summary>
    /// Aim: the camera turns to the LookAt target, world up kept up.
    /// </summary>
    public class CinemachineHardLookAt : CinemachineComponentBase
    {
        internal override void Apply(CinemachineVirtualCamera vcam, ref Vector3 position, ref Quaternion rotation)
        {
            if (vcam.LookAt == null)
                return;
            Vector3 direction = vcam.LookAt.position - position;
            if (direction.sqrMagnitude > 1e-10f)
                rotation = Quaternion.LookRotation(direction, Vector3.up);
        }
    }

    public class CinemachineVirtualCamera : MonoBehaviour
    {
        internal static readonly List<CinemachineVirtualCamera> active = new List<CinemachineVirtualCamera>();

        public LensSettings m_Lens = new LensSettings { FieldOfView = 60f, NearClipPlane = 0.1f, FarClipPlane = 5000f };
        public Transform Follow;
        public Transform LookAt;

        readonly List<CinemachineComponentBase> pipeline = new List<CinemachineComponentBase>();

        public T AddCinemachineComponent<T>() where T : CinemachineComponentBase, new()
        {
            pipeline.RemoveAll(c => c.GetType() == typeof(T));
            T component = new T();
            // Body before aim, so the aim looks from the final position.
            if (component is CinemachineHardLockToTarget)
                pipeline.Insert(0, component);
            else
                pipeline.Add(component);
            return component;
        }

        internal void ComputeState(ref Vector3 position, ref Quaternion rotation)
        {
            foreach (CinemachineComponentBase component in pipeline)
                component.Apply(this, ref position, ref rotation);
        }

        void OnEnable()
        {
            active.Remove(this);
            active.Add(this);
        }

        void OnDisable()
        {
            active.Remove(this);
        }

        void OnDestroy()
        {
            active.Remove(this);
        }
    }

    public class CinemachineBrain : MonoBehaviour
    {
        public enum UpdateMethods { FixedUpdate, LateUpdate, SmartUpdate, ManualUpdate }

        public UpdateMethods UpdateMethod = UpdateMethods.SmartUpdate;

        void LateUpdate()
        {
            // The most recently enabled live virtual camera drives this brain's camera.
            CinemachineVirtualCamera vcam = null;
            for (int i = CinemachineVirtualCamera.active.Count - 1; i >= 0; i--)
            {
                CinemachineVirtualCamera candidate = CinemachineVirtualCamera.active[i];
                if (candidate != null && candidate.isActiveAndEnabled)
                {
                    vcam = candidate;
                    break;
                }
            }
            if (vcam == null)
                return;

            Vector3 position = vcam.transform.position;
            Quaternion rotation = vcam.transform.rotation;
            vcam.ComputeState(ref position, ref rotation);
            transform.position = position;
            transform.rotation = rotation;

            Camera camera = GetComponent<Camera>();
            if (camera != null)
            {
                camera.fieldOfView = vcam.m_Lens.FieldOfView;
                camera.nearClipPlane = vcam.m_Lens.NearClipPlane;
                camera.farClipPlane = vcam.m_Lens.FarClipPlane;
            }

            CinemachineCore.CameraUpdatedEvent.Invoke(this);
        }
    }

    public static class CinemachineCore
    {
        public static UnityEvent<CinemachineBrain> CameraUpdatedEvent = new UnityEvent<CinemachineBrain>();

        static CinemachineCore()
        {
            // A fresh player starts without the listeners and cameras of the previous one.
            UnityEngine.StandIn.Player.ResetHooks += () =>
            {
                CameraUpdatedEvent.RemoveAllListeners();
                CinemachineVirtualCamera.active.Clear();
            };
        }
    }
}
