/*
 * Holds three Inspector-assigned materials: opaque, transparent and highlight.
 */
using UnityEngine;

public class MaterialStruct : MonoBehaviour
{
    public Material opaque;
    public Material transparent;
    public Material highlight;
}
