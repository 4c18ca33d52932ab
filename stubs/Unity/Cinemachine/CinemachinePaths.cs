// Stand-in for Unity.Cinemachine paths and dolly carts (Cinemachine package, legacy API): a path runs through its waypoints, linear between them; a cart moves along it at its speed.
using System;
using UnityEngine;

namespace Unity.Cinemachine
{
    public abstract class CinemachinePathBase : MonoBehaviour
    {
        /// <summary>
        /// Only path units are used: position i is waypoint i, fractions lie between waypoints.
        /// </summary>
        public enum PositionUnits { PathUnits, Distance, Normalized }

        public abstract bool Looped { get; }
        public abstract float MinPos { get; }
        public abstract float MaxPos { get; }

        /// <summary>
        /// Point of the path at a position in path units, in the path's local space.
        /// </summary>
        public abstract Vector3 EvaluateLocalPosition(float pos);

        public Vector3 EvaluatePosition(float pos)
        {
            return transform.TransformPoint(EvaluateLocalPosition(pos));
        }

        /// <summary>
        /// Wraps a looped path's position into [MinPos, MaxPos), clamps an open path's.
        /// </summary>
        public float StandardizePos(float pos)
        {
            if (Looped && MaxPos > 0)
            {
                pos %= MaxPos;
                if (pos < 0)
                    pos += MaxPos;
                return pos;
            }
            return Mathf.Clamp(pos, MinPos, MaxPos);
        }

        /// <summary>
        /// World-space length of the path from its first waypoint to its end.
        /// </summary>
        public float PathLength
        {
            get
            {
                float length = 0;
                int segments = Mathf.CeilToInt(MaxPos);
                Vector3 previous = EvaluatePosition(MinPos);
                for (int i = 1; i <= segments; i++)
                {
                    Vector3 next = EvaluatePosition(Mathf.Min(i, MaxPos));
                    length += Vector3.Distance(previous, next);
                    previous = next;
                }
                return length;
            }
        }
    }

    public class CinemachineSmoothPath : CinemachinePathBase
    {
        [Serializable]
        public struct Waypoint
        {
            public Vector3 position;
            public float roll;
        }

        public bool m_Looped;
        public Waypoint[] m_Waypoints = Array.Empty<Waypoint>();

        public override bool Looped => m_Looped;
        public override float MinPos => 0;

        public override float MaxPos
        {
            get
            {
                int count = m_Waypoints == null ? 0 : m_Waypoints.Length;
                if (count == 0)
                    return 0;
                return m_Looped ? count : count - 1;
            }
        }

        public override Vector3 EvaluateLocalPosition(float pos)
        {
            if (m_Waypoints == null || m_Waypoints.Length == 0)
                return Vector3.zero;
            pos = StandardizePos(pos);
            int count = m_Waypoints.Length;
            int index = Mathf.FloorToInt(pos);
            if (index >= count - 1 && !m_Looped)
                return m_Waypoints[count - 1].position;
            float t = pos - index;
            Vector3 from = m_Waypoints[index % count].position;
            Vector3 to = m_Waypoints[(index + 1) % count].position;
            return Vector3.Lerp(from, to, t);
        }
    }

    public class CinemachineDollyCart : MonoBehaviour
    {
        public CinemachinePathBase m_Path;
        public float m_Speed;
        public float m_Position;
        public CinemachinePathBase.PositionUnits m_PositionUnits = CinemachinePathBase.PositionUnits.Distance;

        void Update()
        {
            SetCartPosition(m_Position + m_Speed * Time.deltaTime);
        }

        void SetCartPosition(float pos)
        {
            if (m_Path == null)
                return;
            m_Position = m_Path.StandardizePos(pos);
            transform.position = m_Path.EvaluatePosition(m_Position);
        }
    }
}
