using UnityEngine;
using UnityEngine.Events;

// GLOD hirachy changes will break physics and gadget parameters
// set parent action after loading to fix this issue!
public class ObjMoveHelper : MonoBehaviour
{
    [SerializeField]
    private string objFixtureName;

    [SerializeField]
    private Vector3 localPos;

    [SerializeField]
    private Quaternion localRotation;

    [SerializeField]
    private Vector3 localScale;

    void Start()
    {
        if (string.IsNullOrWhiteSpace(objFixtureName))
            return;

        // The move runs as a callback once the named fixture is available; an empty or blank name
        // disables the helper.
        TelneMex.Fixture.Reference(objFixtureName, MoveObjInHirachy);
    }

    private void MoveObjInHirachy(TelneMex.IFixture obj)
    {
        // false keeps world position from carrying over, so the stored local values below are
        // applied exactly.
        obj.transform.SetParent(this.transform, false);
        obj.transform.localPosition = localPos;
        obj.transform.localRotation = localRotation;
        obj.transform.localScale = localScale;
    }
}
