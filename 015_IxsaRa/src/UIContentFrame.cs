using TelneMex;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.Core;
using IxsaRa.UI;
using UnityEngine.Events;
using static TelneMex.Fixture;
using static UnityEngine.UI.GridLayoutGroup;
using TMPro;
using Vuplex;
using System.Linq;
using WebSocketSharp;

/// <summary>
/// Frame annotation whose width, scale, visibility range and font sizes are network properties;
/// each Set takes ownership first and each Apply runs the local effect.
/// </summary>
public class UIContentFrame : UIAnnotation
{
    private NetworkProperty<float> sizeFactor;
    private NetworkProperty<float> scale;
    public NetworkProperty<Range<float>> visibilityRange;
    public NetworkProperty<float> textFontSize;
    public NetworkProperty<float> titleFontSize;
    public TMP_Text titleText;
    public GameObject verticalLayout;

    public UnityEvent<float> sizaFactorChange = new UnityEvent<float>();
    public UnityEvent<float> scaleFactorChange = new UnityEvent<float>();


    protected override void Awake()
    {
        // Define property actions when a event occured
        sizeFactor = new TelneMex.NetworkProperty<float>(ApplySizeFactor);
        // Properties are registered before base.Awake so the base initialisation already sees
        // them; the name strings are the network keys and must match on every peer.
        AddProperty("sizeFactor", sizeFactor);
        scale = new TelneMex.NetworkProperty<float>(ApplyScale);
        AddProperty("scale", scale);
        visibilityRange = new TelneMex.NetworkProperty<Range<float>>(ApplyVisibilityRange);
        textFontSize = new NetworkProperty<float>(ApplyTextFontSize);
        AddProperty("textFontSize", textFontSize);
        titleFontSize = new NetworkProperty<float>(ApplyTitleFontSize);
        AddProperty("titleFontSize", titleFontSize);
        AddProperty("visibilityRange", visibilityRange);

        //Initilize Annotation
        base.Awake();

        // Get the Manager
        annotationsManager = ContentFramesManager.instance;

        // Check for new parent, when frame ist moved
        if (GetComponent<IxsaRaSurfaceDraggingInteractable>() != null)
        {
            // Every surface drag reports the object hit, so the frame can reparent to whatever it
            // now sits on.
            GetComponent<IxsaRaSurfaceDraggingInteractable>().intersectedGameObject.AddListener(CheckNewParent);
            // Zeroing these constraints keeps the frame from tilting around X and Z while it is
            // dragged along a surface.
            GetComponent<IxsaRaSurfaceDraggingInteractable>().constRX = Vector2.zero;
            GetComponent<IxsaRaSurfaceDraggingInteractable>().constRZ = Vector2.zero;
        }

        // Rebuild Layout with delay
        RebuildLayout(1f);
    }

    // Check for a new parent game object, when the frame moves
    private void CheckNewParent(GameObject go)
    {
        GameObject newParent = null;
        if (go != null)
        {
            // Walks up from the hit object and stops at the first ancestor with a named Fixture
            // that is not on the UI layer, so hitting another panel never makes it the parent.
            while (go != null && newParent == null)
            {
                if (go.transform.GetComponent<Fixture>() && !go.transform.GetComponent<Fixture>().name.IsNullOrEmpty() && go.layer != LayerMask.NameToLayer("UI"))
                {
                    newParent = go;
                }
                if (go.transform.parent != null)
                {
                    go = go.transform.parent.gameObject;
                }
                else
                {
                    go = null;
                }
            }
        }
        // An empty name is passed when no fixture was found, including a null hit, which detaches
        // the frame.
        SetParentGameObject(newParent ? newParent.GetComponent<Fixture>().name : "");
    }

    // Apply Title Font Size
    private void ApplyTitleFontSize(float fontSize)
    {
        titleText.fontSize = fontSize;

        RebuildLayout();
    }

    // Set Title Font Size and Network it
    public void SetTitleFontSize(float fontSize)
    {
        TakeOwnership();

        titleFontSize.SetIfChanged(fontSize);
    }

    // Get Title Font Size
    public float GetTitleFontSize()
    {
        return titleFontSize.Get();
    }

    // Apply Text Font Size
    private void ApplyTextFontSize(float fontSize)
    {
        // The font size goes to the first TMP_Text under bodyText; if there is none only the
        // layout is rebuilt.
        TMP_Text TextComponent = bodyText.GetComponentInChildren<TMP_Text>();
        if (TextComponent != null)
        {
            TextComponent.fontSize = fontSize;
        }

        RebuildLayout();
    }

    // Set Text Font Size and Network it
    public void SetTextFontSize(float fontSize)
    {
        TakeOwnership();

        textFontSize.SetIfChanged(fontSize);
    }

    // Get Text Font Size
    public float GetTextFontSize()
    {
        return textFontSize.Get();
    }

    // Apply Visibility Range
    private void ApplyVisibilityRange(Range<float> range)
    {
        AnnotationVisibilityController groundComponent = GetComponent<AnnotationVisibilityController>();
        if (groundComponent)
        {
            groundComponent.UpdateVisibilityRange(range);
        }
    }

    // Set Visibility Range and Network it
    public void SetVisibilityRange(Range<float> range)
    {
        TakeOwnership();

        visibilityRange.SetIfChanged(range);
    }

    // Get Visibility Range
    public Range<float> GetVisibilityRange()
    {
        return visibilityRange.Get();
    }

    // Apply Scale between 0 and 1
    private void ApplyScale(float value)
    {
        // Shifts the frame sideways by 20 times the change in world scale before rescaling, so it
        // does not jump in place. For example going from 0.01 to 0.05 translates by -0.8 along
        // local X.
        transform.Translate(new Vector3(-(value - transform.lossyScale.y) * 20, 0, 0));
        // The pivot-based rescale moves the world position, so it is saved here and put back
        // afterwards.
        Vector3 storedPosition = transform.position;
        transform.GetComponent<RectTransform>().localScale = new Vector3(value, value, value);
        transform.position = storedPosition;
        scaleFactorChange.Invoke(value);
    }

    // Set Scale between 0 and 1 and Network it
    public void SetScale(float value)
    {
        TakeOwnership();

        scale.SetIfChanged(value);
    }

    // Get Scale between 0 and 1
    public float GetScale()
    {
        return scale.Get();
    }

    // Apply Size Factor in px units
    protected void ApplySizeFactor(float value)
    {
        // Only the horizontal size of the slot is set, so the size factor is a width and the
        // height stays with the layout.
        slot.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, value);

        // For detecting changes inside CircularLayout.cs Script
        sizaFactorChange.Invoke(value);
    }

    // Set Size Factor in px units and Network it
    public void SetSizeFactor(float value)
    {
        TakeOwnership();

        sizeFactor.SetIfChanged(value);
    }

    // Get Size Factor in px units
    public float GetSizeFactor()
    {
        return sizeFactor.Get();
    }

    // Apply Annotation ID
    protected override void ApplyAnnotationID(int id)
    {
        base.ApplyAnnotationID(id);
        if (GetComponent<DragHandle>())
        {
            GetComponent<DragHandle>().networkName = "UIContentFrameAnnotation" + id;
            GetComponent<DragHandle>().enabled = true;
        }
        name = "UIContentFrameAnnotation" + id;

        // Register when Annotation is recived from another source e.g. ActiveANs.json
        if (!IsOwnedByMe())
        {
            // Frames created by this peer are registered elsewhere; this picks up frames loaded
            // from another source so the manager knows them too.
            ContentFramesManager.instance.RegisterNewAnnotation(gameObject);
        }
    }

    // Rebuild layout of Annotation
    public void RebuildLayout(float? time = null)
    {
        // Layout is rebuilt one frame later, or after the given seconds, so TMP text and child
        // sizes have settled first.
        StartCoroutine(RebuildLayoutWithWait(time));
    }

    // Coroutine for rebuild layout with wait
    IEnumerator RebuildLayoutWithWait(float? time = null)
    {
        if (time != null)
        {
            yield return new WaitForSeconds((float)time);
        }
        else
        {
            yield return new WaitForEndOfFrame();
        }
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
    }
}
