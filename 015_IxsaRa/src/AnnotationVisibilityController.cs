using TelneMex;
using UnityEngine;
using IxsaRa.Core;

/// <summary>
/// Shows or hides an annotation's canvas and line from the shared policy, the parent object's
/// visibility and the local user's navigation scale.
/// </summary>
public class AnnotationVisibilityController : MonoBehaviour
{
    [SerializeField]
    private Range<float> visibilityRange = new Range<float>(0.0f, 0.0f);
    private AnnotationsManager.VisibilityState visibilityPolicy;
    private bool parentVisibilityFlag = true;

    // Cached components
    private Canvas canvas;
    private LineRenderer lineRenderer;
    private IxsaRa.Navigation.NavigationPlatform navigationPlatform;
    private GLoDObjectVisualizationManager visualizationManager;


    private void Awake()
    {
        // Subscribed in Awake so a parent set before Start is still tracked.
        GetComponent<UIAnnotation>()?.parentChanged.AddListener(OnParentChangedEvent);
    }

    private void Start()
    {
        /// Cache `Canvas` and `LineRenderer` components
        canvas = GetComponent<Canvas>();
        lineRenderer = GetComponent<LineRenderer>();

        // Get the navigation platform 
        navigationPlatform = UserManager.instance.GetLocalUser().GetNavigationPlatform();
        navigationPlatform.navScaleChangedEvent.AddListener(OnNavScaleChanged);

        // Without that manager the policy keeps its default, Off, so the annotation stays hidden.
        if (LabelAnnotationsManager.instance != null)
        {
            SetVisibilityPolicy(LabelAnnotationsManager.instance.GetVisibilityState());
            LabelAnnotationsManager.instance.visibilityChange.AddListener(SetVisibilityPolicy);
        }
    }

    private void OnNavScaleChanged(float scale)
    {
        UpdateVisibilityState();
    }

    private void OnDestroy()
    {
        if (navigationPlatform != null)
        {
            navigationPlatform.navScaleChangedEvent.RemoveListener(OnNavScaleChanged);
        }

        if (LabelAnnotationsManager.instance != null)
        {
            LabelAnnotationsManager.instance.visibilityChange.RemoveListener(SetVisibilityPolicy);
        }
    }

    /// <summary>
    /// Detaches from the old parent's visibility events before attaching to the new one, so a stale
    /// parent can no longer hide the annotation.
    /// </summary>
    private void OnParentChangedEvent(GameObject go)
    {
        /// Clean old parent
        if (visualizationManager != null)
        {
            visualizationManager.visibilityChangedEvent.RemoveListener(OnParentObjectVisibilityChangedEvent);
            ///< As we're no longer attached to the object, reset the visibility = true
            OnParentObjectVisibilityChangedEvent(true);
        }

        if (go == null)
        {
            return;
        }

        /// Extract the components of the new parent
        visualizationManager = go.GetComponent<GLoDObjectVisualizationManager>();

        if (visualizationManager != null)
        {
            // The current flag is applied first since the event only reports later changes.
            OnParentObjectVisibilityChangedEvent(visualizationManager.GetIsVisibleFlag());
            visualizationManager.visibilityChangedEvent.AddListener(OnParentObjectVisibilityChangedEvent);
        }
    }

    private void OnParentObjectVisibilityChangedEvent(bool visible)
    {
        parentVisibilityFlag = visible;
        UpdateVisibilityState();
    }



    public void UpdateVisibilityRange(Range<float> newRange)
    {
        visibilityRange = newRange;

        UpdateVisibilityState();
    }

    public void SetVisibilityPolicy(AnnotationsManager.VisibilityState visibilityPolicy)
    {
        this.visibilityPolicy = visibilityPolicy;
        UpdateVisibilityState();
    }

    /// <summary>
    /// Updates visibility according to Policy and navigation state
    /// </summary>
    private void UpdateVisibilityState()
    {

        // Either component may be missing; only those present are toggled.
        void Show(bool flag)
        {
            if (lineRenderer != null)
            {
                lineRenderer.enabled = flag;
            }

            if (canvas != null)
            {
                canvas.enabled = flag;
            }

        }

        if (visibilityPolicy == AnnotationsManager.VisibilityState.Off)
        {
            // Is "Off"
            Show(false);
        }
        else if (visibilityPolicy == AnnotationsManager.VisibilityState.On)
        {
            // Is "On"
            Show(parentVisibilityFlag);
        }
        else if (visibilityPolicy == AnnotationsManager.VisibilityState.SizeDependent)
        {
            // Is "SizeDependent"
            if (parentVisibilityFlag)
            {
                // Only the x axis is read, so a uniform platform scale is assumed.
                float currentScale = navigationPlatform.transform.lossyScale.x;
                // Offset worldscale on client version
                currentScale -= 0.01F;
                // Example: scale 1.0 is tested as 0.99, so a range of 0.5 to 0.99 still shows it.
                // With the default 0 to 0 range it is shown only if the shifted scale equals 0 and
                // Contains includes its ends.
                Show(visibilityRange.Contains(currentScale));
            }
            else
            {
                Show(false);
            }
        }

        /// If the UIAnnotation has an UIContentFrame component -> Rebuild layout
        if(GetComponent<UIContentFrame>() != null)
        {
            GetComponent<UIContentFrame>().RebuildLayout();
        }
    }


}
