/*
 * Colors two lists of tubes from a flow speed passed to SetFlowSpeed. Above minSpeed, one list is
 * blue and the other red, chosen by the speed's sign and swapped by `flipped`; below it, both go
 * back to the neutral color. Each tube is colored through its linked RalbeTorNexusObject when
 * AnimationLinker has one, and otherwise through its own Renderer. Start loads the materials,
 * appends the two cylinders from an optional KippeinheitVisualization, and gives linked nexus
 * objects the neutral material. Colors come from materials loaded in Start, so SetFlowSpeed must
 * come after Start.
 */
using Galdatec.RalbeTorNexus;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;

public class ValveVisualization : MonoBehaviour
{
    private float flowSpeed;

    [SerializeField]
    private float minSpeed = 0.001f;

    [SerializeField]
    private bool flipped = false;

    [SerializeField]
    private KippeinheitVisualization kippVisu;

    [SerializeField]
    private List<GameObject> positiveTubes;

    [SerializeField]
    private List<GameObject> negativeTubes;

    private Material pistonFluidNeutral;
    private Material pistonFluidBlue;
    private Material pistonFluidRed;
    private bool isMoving;

    [SerializeField]
    private bool verbose;

    // Start is called before the first frame update
    void Start()
    {
        pistonFluidNeutral = (Material)Resources.Load("Materials/PistonFluidNeutral", typeof(Material));
        pistonFluidBlue = (Material)Resources.Load("Materials/PistonFluidBlue", typeof(Material));
        pistonFluidRed = (Material)Resources.Load("Materials/PistonFluidRed", typeof(Material));

        if (kippVisu != null)
        {
            // Cylinder 0 joins the positive list and cylinder 1 the negative list.
            positiveTubes.Add(kippVisu.GetVisuCylinder(0));
            negativeTubes.Add(kippVisu.GetVisuCylinder(1));
        }
        SetNexusObjMaterial();
    }

    public void SetFlowSpeed(float speed)
    {
        flowSpeed = speed;

        UpdateFlow();

        if (verbose)
        {
            Debug.Log(gameObject.name + " SetFlowSpeed " + speed);
        }
    }

    private void UpdateFlow()
    {
        bool isChanged = false;
        // Dropping below minSpeed counts as a change only if the tubes were moving, so repeated
        // slow calls do nothing. Any speed above it counts every time, so a sign flip recolors. A
        // speed exactly equal to minSpeed matches neither branch and changes nothing.
        if (Mathf.Abs(flowSpeed) < minSpeed)
        {
            if (isMoving)
            {
                isChanged = true;
                isMoving = false;
            }
        }
        else if (Mathf.Abs(flowSpeed) > minSpeed)
        {
            isChanged = true;
            isMoving = true;
        }

        if (!isChanged)
        {
            return;
        }

        if (Mathf.Abs(flowSpeed) < minSpeed)
        {
            UpdatePositiveTubes(pistonFluidNeutral.color);
            UpdateNegativeTubes(pistonFluidNeutral.color);
        }
        else
        {
            // `>` binds before `^`, so this is flipped XOR (flowSpeed > 0). For example, speed 0.5
            // with flipped false makes positive blue and negative red; flipped true swaps them.
            UpdatePositiveTubes(flipped ^ flowSpeed > 0 ? pistonFluidBlue.color : pistonFluidRed.color);
            UpdateNegativeTubes(flipped ^ flowSpeed > 0 ? pistonFluidRed.color : pistonFluidBlue.color);
        }
    }

    private void UpdatePositiveTubes(Color c)
    {
        foreach (GameObject obj in positiveTubes)
        {
            GameObject nexusGO = AnimationLinker.instance.GetLinkedNexusObject(obj);

            if (nexusGO != null)
            {
                RalbeTorNexusObject nexusObj = nexusGO.GetComponent<RalbeTorNexusObject>();

                if (nexusObj != null)
                {
                    // A linked object that lacks a RalbeTorNexusObject gets no color at all, and
                    // the Renderer fallback below is not used.
                    nexusObj.MaterialSetColor("_Color", c);
                }
            }
            else
            {
                // Reading Renderer.material gives this object its own material instance, so other
                // objects sharing the material are not recolored.
                obj.GetComponent<Renderer>().material.color = c;
            }
        }
    }

    private void UpdateNegativeTubes(Color c)
    {
        foreach (GameObject obj in negativeTubes)
        {
            GameObject nexusGO = AnimationLinker.instance.GetLinkedNexusObject(obj);

            if (nexusGO != null)
            {
                RalbeTorNexusObject nexusObj = nexusGO.GetComponent<RalbeTorNexusObject>();

                if (nexusObj != null)
                {
                    nexusObj.MaterialSetColor("_Color", c);
                }
            }
            else
            {
                obj.GetComponent<Renderer>().material.color = c;
            }
        }
    }

    /// <summary>
    /// Only linked nexus objects get the neutral material here; unlinked tubes keep their own
    /// material until the first color change.
    /// </summary>
    private void SetNexusObjMaterial()
    {
        foreach (GameObject obj in positiveTubes)
        {
            GameObject nexusGO = AnimationLinker.instance.GetLinkedNexusObject(obj);

            if (nexusGO != null)
            {
                RalbeTorNexusObject nexusObj = nexusGO.GetComponent<RalbeTorNexusObject>();

                if (nexusObj != null)
                {
                    nexusObj.SetMaterial(pistonFluidNeutral);
                }
            }
        }

        foreach (GameObject obj in negativeTubes)
        {
            GameObject nexusGO = AnimationLinker.instance.GetLinkedNexusObject(obj);

            if (nexusGO != null)
            {
                RalbeTorNexusObject nexusObj = nexusGO.GetComponent<RalbeTorNexusObject>();

                if (nexusObj != null)
                {
                    nexusObj.SetMaterial(pistonFluidNeutral);
                }
            }
        }
    }
}
