/*
 * Holds an inspector-editable list of named object groups. Each group has a label position, member
 * objects and occluders; there is no behavior, only data.
 */
using System.Collections.Generic;
using UnityEngine;

using System;
using UnityEngine.Events;

namespace Velbevo
{
    public class ObjectController : MonoBehaviour
    {
        [System.Serializable]
        public struct ObjectGroupStruct
        {
            public string name;
            public Vector3 labelPos;
            public List<GameObject> objects;
            public List<GameObject> occluders;
        }
        public List<ObjectGroupStruct> objectGroups;

    }
}
