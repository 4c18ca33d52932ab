/*
 * Exposes a TMP_Dropdown as a string equal to the selected option's text. The index is stored in
 * the dropdown, and the options list maps between index and text.
 */
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    public class DropdownStringValue : MappingElementValue<string,int>
    {
        [SerializeField]
        protected TMP_Dropdown element;

        private void OnEnable()
        {
            element.onValueChanged.AddListener(EmitOriginalValueChangedLocally);
        }
        private void OnDisable()
        {
            element.onValueChanged.RemoveListener(EmitOriginalValueChangedLocally);
        }

        public override void SetOriginalValueOnElement(int value)
        {
            element.value = value;
        }

        public override void SetOriginalValueOnElementWithoutNotify(int value)
        {
            element.SetValueWithoutNotify(value);
        }

        public override int GetOriginalValue()
        {
            return element.value;
        }

        public override string MapForward(int index)
        {
            // Indexes options directly, so an index outside the list throws.
            return element.options[index].text;
        }

        public override int MapReverse(string targetText)
        {
            // Linear search for an option whose text is exactly equal. With options Low, Mid,
            // High, "Mid" gives 1. If texts are duplicated, the earliest one wins.
            for( int i = 0; i < element.options.Count; ++ i ){
                if( element.options[i].text == targetText ){
                    return i;
                }
            }
            // When nothing matches, -1 is returned and passed on to the dropdown as the index.
            return -1;
        }


        private void Awake()
        {
            if (element == null)
            {
                element = GetComponentInChildren<TMP_Dropdown>();
            }
        }
    }
}
