using TelneMex;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Controls the network- and scriptbase of UI annotations. Inheritor of UIAnnotation.
/// </summary>
public class UILabelAnnotation : UIAnnotation {

	/// <summary>
	/// Fires when the scale changes.
	/// </summary>
	public UnityEvent<float> scaleChange = new UnityEvent<float>();

	/// <summary>
	/// Fires when the billboard state changes.
	/// </summary>
	public UnityEvent<bool> billboardChange = new UnityEvent<bool>();

	/// <summary>
	/// Fires when the design changes.
	/// </summary>
	public UnityEvent<int> designChange = new UnityEvent<int>();

    /// <summary>
    /// Fires when the rayStartingPosition changes (only important for visibility in eye-view).
    /// </summary>
    public UnityEvent<Vector3> rayStartingPositionChanged = new UnityEvent<Vector3>();

	/// <summary>
	/// Network Property for the design ID.
	/// </summary>
	private NetworkProperty<int> design;

	/// <summary>
	/// Network Property for the scale value.
	/// </summary>
	private NetworkProperty<float> scale;

	/// <summary>
	/// Network Property for the billboarding state.
	/// </summary>
	private NetworkProperty<bool> billboard;

    /// <summary>
    /// Network Property for the visibility range.
    /// </summary>
    public NetworkProperty<Range<float>> visibilityRange;

    /// <summary>
    /// Network Property for the ray starting position.
    /// </summary>
    private NetworkProperty<Vector3> rayStartingPosition;

    /// <summary>
    /// Initializes the NetworkProperties.
    /// </summary>
    protected override void Awake() {
		// Each property is built with its apply callback, so remote updates and local sets both
		// route through ApplyX; properties are registered by name before base.Awake so the base
		// sees them all.
		design = new NetworkProperty<int>(ApplyDesign);
		scale = new NetworkProperty<float>(ApplyScale);
		billboard = new NetworkProperty<bool>(ApplyBillboard);
        rayStartingPosition = new NetworkProperty<Vector3>(ApplyRayStartingPosition);
		visibilityRange = new NetworkProperty<Range<float>>(ApplyVisibilityRange);
		AddProperty("design", design);
		AddProperty("scale", scale);
		AddProperty("billboard", billboard);
        AddProperty("rayStartingPosition", rayStartingPosition);
        AddProperty("visibilityRange", visibilityRange);
		base.Awake();
		// Assigned after base.Awake, so anything base.Awake does cannot yet use the label manager.
		annotationsManager = LabelAnnotationsManager.instance;
	}

    private void ApplyVisibilityRange(Range<float> range)
    {
        AnnotationVisibilityController controller = GetComponent<AnnotationVisibilityController>();
        if (controller)
        {
            controller.UpdateVisibilityRange(range);
        }
    }

    /// <summary>
    /// Every setter takes ownership first, so the last local editor becomes the owner that writes
    /// the shared value.
    /// </summary>
    public void SetVisibilityRange(Range<float> range) {
        TakeOwnership();
        visibilityRange.SetIfChanged(range);
    }

    public Range<float> GetVisibilityRange() {
        return visibilityRange.Get();
    }

    private void ApplyRayStartingPosition(Vector3 position)
    {
        rayStartingPositionChanged.Invoke(position);
    }

    public void SetRayStartingPosition(Vector3 position)
    {
        TakeOwnership();
        rayStartingPosition.SetIfChanged(position);
    }

    /// <summary>
    /// Unlike SetRayStartingPosition this uses Set rather than SetIfChanged, so it writes even when
    /// the value is unchanged.
    /// </summary>
    public void ForceSetRayStartingPosition(Vector3 position)
    {
        TakeOwnership();
        rayStartingPosition.Set(position);
    }

    public Vector3 GetRayStartingPosition()
    {
        return rayStartingPosition.Get();
    }

    private void ApplyBillboard(bool flag)
    {
        billboardChange.Invoke(flag);
    }

    public void SetBillboard(bool flag)
    {
        TakeOwnership();
        billboard.SetIfChanged(flag);
    }

    public bool GetBillboard()
    {
        return billboard.Get();
    }

    protected virtual void ApplyScale(float value)
    {
        // Scaling a RectTransform can shift its world position, so the position is saved and
        // restored to keep the label in place.
        Vector3 oldPos = transform.position;
        transform.GetComponent<RectTransform>().localScale = new Vector3(value, value, value);
        transform.position = oldPos;

        LineRenderer line = GetComponent<LineRenderer>();
        if (line)
        {
            // Line width grows linearly with scale: scale 0.01 gives 0.0001 / 0.003, about 0.033.
            line.startWidth = (value / 100) / 0.003f;
            line.endWidth = (value / 100) / 0.003f;
        }

        scaleChange.Invoke(value);
    }

    public void SetScale(float value)
    {
        TakeOwnership();
        scale.SetIfChanged(value);
    }

    public float GetScale()
    {
        return scale.Get();
    }

    private void ApplyDesign(int designId)
    {
        designChange.Invoke(designId);
    }

    public void SetDesign(Color color, bool saveDesign = true)
    {
        TakeOwnership();

        //Save designCode in netProp design and invokes ApplyDesign(int designId)
        int designId = GetComponent<AnnotationDesign>().GetDesignIDByColor(color);
        design.SetIfChanged(designId);

        if (saveDesign)
        {
            // Only a LabelAnnotationsManager records the latest design; with any other manager the
            // colour is not remembered for new labels.
            LabelAnnotationsManager manager = annotationsManager as LabelAnnotationsManager;
            if(manager != null)
            {
                manager.SetLatestDesign(color);
            }  
        }
    }

    public Color GetDesign()
    {
        return GetComponent<AnnotationDesign>().GetDesignColorByID(design.Get());
    }

    protected override void ApplyAnnotationID(int id)
    {
        base.ApplyAnnotationID(id);   

        if (GetComponent<IxsaRa.Core.DragHandle>())
        {
            // The drag handle network name is derived from the id, so both ends agree on it once
            // the id arrives; the handle is enabled only then.
            GetComponent<IxsaRa.Core.DragHandle>().networkName = "UILabelAnnotation" + id.ToString();
            GetComponent<IxsaRa.Core.DragHandle>().enabled = true;
        }

        //Name the Annotation
        name = "UILabelAnnotation" + id.ToString();

        //foreign annotations are not registered if they are created in ApplyAnnotationID
        //so in the editboards are missing connections when a user joins later on
        if (!IsOwnedByMe())
        {
            // Labels owned by another participant are registered here so their edit boards get
            // connections for users who join later.
            LabelAnnotationsManager.instance.RegisterNewAnnotation(gameObject);
        }
    }
}
