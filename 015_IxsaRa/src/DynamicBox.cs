/*
 * Moves and scales this box so that it follows a reference object that it finds by name among the
 * loaded behavior objects. Awake and AssignRefObj both call AssignStartParameter, which records
 * the starting position and scale of both objects once the reference is known. Update then turns
 * the reference's offset from its start into a shift in position and a change in scale for the
 * box.
 */
using UnityEngine;
using UnityEngine.Events;

public class DynamicBox : MonoBehaviour
{
    [SerializeField] private string refObjName;
    [SerializeField] private GameObject refObj;
    [SerializeField] private Vector3 scaleDir;

    private Vector3 refObjPosLF;
    private Vector3 refObjStartPos;
    private Vector3 startPos;
    private Vector3 startScale;

	private void Awake()
	{
        // This only has an effect when refObj was set in the inspector. A reference found by name
        // is handled later in AssignRefObj.
        AssignStartParameter();
	}
	void Start()
    {
        // Subscribing to later loads and also scanning the objects already loaded means the
        // reference is found whether it arrives before or after this Start.
        BehaviorManager.instance.importer.behaviorObjectLoaded.AddListener(AssignRefObj);
        foreach (var obj in BehaviorManager.instance.GetBehaviorObjects())
        {
            AssignRefObj(obj);
        }
    }
    void AssignRefObj(GameObject obj)
    {
        // Searching stops once a reference exists, so the first object with a matching name is
        // kept.
        if (string.IsNullOrEmpty(refObjName) || refObj != null)
        {
            return;
        }

        foreach (Transform comp in obj.GetComponentsInChildren<Transform>())
        {
            if(comp.gameObject.name == refObjName)
            {
                refObj = comp.gameObject;
                AssignStartParameter();
                return;
            }
        }
    }

    void AssignStartParameter()
    {
        if (refObj == null)
        {
            return;
        }

        // The box is reparented next to the reference so that the two local positions are in the
        // same space.
        transform.parent = refObj.transform.parent;

        startPos = transform.localPosition;
        startScale = transform.localScale;
        refObjPosLF = refObj.transform.localPosition;
        refObjStartPos = refObj.transform.localPosition; ;
    }

	void Update()
    {
        // refObjPosLF is only written in AssignStartParameter, so this check skips work only while
        // the reference is still at its starting local position.
        if (refObj == null || refObjPosLF == refObj.transform.localPosition)
        {
            return;
        }

        //Set Position
        Vector3 posDiff = refObj.transform.localPosition - refObjStartPos;
        // The box moves half of the reference's offset. For example, with scaleDir (0,1,0), a
        // reference moved by (0,2,0) shifts the box by (0,1,0) and adds 2 to its y scale.
        transform.localPosition = startPos + posDiff / 2;

        //Set Scale
        transform.localScale = startScale + Vector3.Scale(posDiff, scaleDir);
    }
}
