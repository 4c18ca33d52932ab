using System;
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    /// <summary>
    /// One button style: background colours per state, text colours per state and an optional
    /// background sprite.
    /// </summary>
    [Serializable]
    public class UIStyleBlock
    {
        public ColorBlock colors;
        public ColorBlock textColors;
        public Sprite sprite;
    }
}
