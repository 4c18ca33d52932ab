/*
 * Keeps one GameObject from the list active, switching whenever the public index changes between
 * frames.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.People
{
    public class SwitchModel : MonoBehaviour
    {
        public int index = 0;
        /// <summary>
        /// Starting at -1 makes the first Update apply index, even when it is 0.
        /// </summary>
        private int oldIndex = -1;
        public List<GameObject> objects;

        void Update()
        {
            if (index != oldIndex)
            {
                oldIndex = index;
                foreach (var item in objects)
                {
                    item.SetActive(false);
                }
                objects[index].SetActive(true);
            }
        }
    }
}
