/*
 * Mirrors the per-user configuration JSON so JsonUtility can fill it: projection screen geometry,
 * tracking port and offsets, user head and tracking settings, tracked pointers, navigation group
 * and a UDP transform sender target. Field initializers give the values that stand until parsed
 * data overwrites them.
 */
using UnityEngine;


using System;
using System.Collections.Generic;

namespace IxsaRa.Database
{
    [System.Serializable]
    public class UserConfigurationDescription
    {

        [System.Serializable]
        public class ProjectionDescription
        {
            public bool enabledFlag;
            public Vector2 screenSize = new Vector2(3.0f, 2.0f); /* width, height */
            public Vector3 screenPos = new Vector3(0.0f, 1.7f, 1.0f);
            public Vector3 screenRot = new Vector3(0.0f, 0.0f, 0.0f);
            /// <summary>
            /// displaySize and viewportSize share the same default of 4096 by 2560, so by default
            /// the viewport covers the whole display from position 0,0.
            /// </summary>
            public Vector2 displaySize = new Vector2(4096.0f, 2560.0f);
            public Vector2 viewportSize = new Vector2(4096.0f, 2560.0f);
            public Vector2 viewportPos = new Vector2(0.0f, 0.0f);
        }
        public ProjectionDescription projectionDescription;


        [System.Serializable]
        public class DTrackDescription
        {
            /// <summary>
            /// The tracking port and the UDP sender's targetPort both default to 5000.
            /// </summary>
            public int dtrackPort = 5000;
            public Vector3 trackingOffsetPos = new Vector3(0.0f, 0.0f, 0.0f);
            public Vector3 trackingOffsetRot = new Vector3(0.0f, 0.0f, 0.0f);
            /// <summary>
            /// Scale defaults to 1 on each axis, so a default offset leaves tracked transforms
            /// unscaled.
            /// </summary>
            public Vector3 trackingOffsetScale = new Vector3(1.0f, 1.0f, 1.0f);
        }
        public DTrackDescription dtrackDescription;


        [System.Serializable]
        public class UserDescription
        {
            public bool masterFlag;
            public bool trackingFlag;
            public int dtrackBodyID;
            public Vector3 fixedHeadPos = new Vector3(0.0f, 1.7f, 0.0f);
            public float eyeOffset = 0.064f;
        }
        public UserDescription userDescription;


        [System.Serializable]
        public class PointerDescription
        {
            /// <summary>
            /// Each entry binds one pointer to a tracked body id; the list may hold any number of
            /// entries, including none.
            /// </summary>
            public int dtrackBodyID;
        }
        public List<PointerDescription> pointerDescriptions;


        [System.Serializable]
        public class NavigationDescription
        {
            public string navigationGroup = "";   // may be empty
        }
        public NavigationDescription navigationDescription;


        [System.Serializable]
        public class UDPTransformSenderDescription
        {
            /// <summary>
            /// The sender stays off unless the configuration enables it, and targetHost has no
            /// default.
            /// </summary>
            public bool enabledFlag = false;
            public string targetHost;
            public int targetPort = 5000;
        }
        public UDPTransformSenderDescription udpTransformSenderDescription;
        
    }
}
