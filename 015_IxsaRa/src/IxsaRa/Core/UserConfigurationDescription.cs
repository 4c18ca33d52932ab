/*
 * Holds one user's configuration as plain serializable data: projection screen and viewport,
 * tracking offsets, user and pointer tracking, navigation, and a UDP transform sender. The field
 * initializers give the values a newly created instance starts with.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Core
{
    [Serializable]
    public class UserConfigurationDescription
    {
        [Serializable]
        public class ProjectionDescription
        {
            public bool enabledFlag;
            public Vector2 screenSize = new Vector2(3, 2);
            public Vector3 screenPos = new Vector3(0, 1.7f, 1);
            public Vector3 screenRot = new Vector3(0, 0, 0);

            /// <summary>
            /// By default the viewport matches the display size and starts at its origin, so it
            /// covers the whole display.
            /// </summary>
            public Vector2 displaySize = new Vector2(4096, 2560);
            public Vector2 viewportSize = new Vector2(4096, 2560);
            public Vector2 viewportPos = new Vector2(0, 0);
        }

        [Serializable]
        public class DTrackDescription
        {
            /// <summary>
            /// Same default port as targetPort in UDPTransformSenderDescription.
            /// </summary>
            public int dtrackPort = 5000;
            public Vector3 trackingOffsetPos = new Vector3(0, 0, 0);
            public Vector3 trackingOffsetRot = new Vector3(0, 0, 0);
            public Vector3 trackingOffsetScale = new Vector3(1, 1, 1);
        }

        [Serializable]
        public class UserDescription
        {
            /// <summary>
            /// Defaults to false, like every other bool in these descriptions.
            /// </summary>
            public bool masterFlag;

            public bool trackingFlag;
            public int dtrackBodyID;
            public Vector3 fixedHeadPos = new Vector3(0, 1.7f, 0);

            /// <summary>
            /// The default eye offset is 0.064.
            /// </summary>
            public float eyeOffset = 0.064f;
        }

        [Serializable]
        public class PointerDescription
        {
            public int dtrackBodyID;
        }

        [Serializable]
        public class NavigationDescription
        {
            public string navigationGroup = "";
            public string navigationTechnique = "Desktop";
        }

        [Serializable]
        public class UDPTransformSenderDescription
        {
            public bool enabledFlag;
            public string targetHost;
            public int targetPort = 5000;
        }

        public ProjectionDescription projectionDescription;
        public DTrackDescription dtrackDescription;
        public UserDescription userDescription;
        /// <summary>
        /// One entry per pointer, each with its own tracked body ID.
        /// </summary>
        public List<PointerDescription> pointerDescriptions;
        public NavigationDescription navigationDescription;
        public UDPTransformSenderDescription udpTransformSenderDescription;
    }
}
