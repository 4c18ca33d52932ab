/*
 * Base for elements whose control holds an OriginalValue while callers see a MappedValue. Setters
 * convert with MapReverse before touching the control. Reads and local change events convert with
 * MapForward.
 */
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public abstract class MappingElementValue<MappedValue,OriginalValue> : TypedElementValue<MappedValue>
    {
        public abstract MappedValue MapForward(OriginalValue value);
        public abstract OriginalValue MapReverse(MappedValue value);

        public override void SetValueOnElement(MappedValue value)
        {
            // For DropdownStringValue with options Low and High, setting "High" reverses to index
            // 1, which is then written to the dropdown.
            SetOriginalValueOnElement(MapReverse(value));
        }

        public override void SetValueOnElementWithoutNotify(MappedValue value)
        {
            SetOriginalValueOnElementWithoutNotify(MapReverse(value));
        }

        public abstract void SetOriginalValueOnElement(OriginalValue value);
        public abstract void SetOriginalValueOnElementWithoutNotify(OriginalValue value);

        public abstract OriginalValue GetOriginalValue();

        /// <summary>
        /// Subclasses connect this to the control's change event so that listeners get the mapped
        /// value instead of the raw one.
        /// </summary>
        protected void EmitOriginalValueChangedLocally(OriginalValue value)
        {
            EmitValueChangedLocally(MapForward(value));
        }

        public override MappedValue GetValue()
        {
            return MapForward(GetOriginalValue());
        }
    }
}
