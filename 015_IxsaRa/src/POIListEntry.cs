/*
 * Shows one POI as a clickable list entry. SetData stores the POI and fills the label and image,
 * and AddListeners turns clicks into select or activate callbacks carrying the entry's sibling
 * index.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IxsaRa.POI;
using IxsaRa.UI;


public class POIListEntry : UIImageButton, IUIListEntry<POI>
{
    private POI data;
    private float doubleClickThreshold = 0.3f; // seconds for double click detection
    private float lastClickTime;

    public UnityEvent onSelected = new UnityEvent();

    public void SetData(POI _data)
    {
        data = _data;

        if (textComponent != null && data != null)
        {
            // visible POIs always have an id
            textComponent.text = data.poiId;
        }

        SetImage(_data.imageUrl);
    }

    public void Init()
    {
    }

    public POI GetData()
    {
        return data;
    }

    public void Select()
    {
        SetItemState(ItemState.Pressed);
    }

    public void Deselect()
    {
        SetItemState(ItemState.Normal);
    }

    public void Destroy()
    {
        DestroyImmediate(gameObject);
    }

    public void AddListeners(Action<IUIListEntry<POI>, int> selectListener, Action<IUIListEntry<POI>, int> activateListener,
        Action<IUIListEntry<POI>, int> valueChangedListener)
    {
        button.onClick.AddListener(() =>
        {
            // double click activates the entry
            if (Time.time - lastClickTime < doubleClickThreshold)
            {
                lastClickTime = 0;
                activateListener.Invoke(this, gameObject.transform.GetSiblingIndex());
            }
            else
            {
                // The sibling index serves as the entry's position in the list, so reordering
                // children changes the reported index.
                selectListener.Invoke(this, (gameObject.transform.GetSiblingIndex()));
            }

            lastClickTime = Time.time;
        });
    }
}
