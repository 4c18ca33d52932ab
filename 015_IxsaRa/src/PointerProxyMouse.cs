/*
 * Each frame places this object on the main camera ray through the mouse position, facing along
 * the ray with up kept in the vertical plane; a ray along +Z gives up (0,1,0).
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class PointerProxyMouse : MonoBehaviour
{

    // Update is called once per frame
    void Update()
    {
        if (Mouse.current == null)
            return;
        Ray ray = Camera.main.ScreenPointToRay(Mouse.current.position.ReadValue());

        transform.position = ray.origin;
        Vector3 up = Vector3.Cross(Vector3.Cross(ray.direction, new Vector3(0f, 1f, 0f)), ray.direction);
        transform.rotation = Quaternion.LookRotation(ray.direction, up);
    }
}
