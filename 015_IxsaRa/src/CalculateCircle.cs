using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TelneMex;
using IxsaRa.UI;

public class CalculateCircle : MonoBehaviour
{

    [SerializeField] private ControlPointsPositionListView controlPointsListView;
    public UIButton saveButton;
    public UIText messageText;
    public SaveToolData toolData;
    // Start is called before the first frame update
    void Start()
    {
        GetComponent<Button>().onClick.AddListener(() => Calculate());
    }
    /// <summary>
    /// Calculates the middle point and radius of the circle.
    /// </summary>
    private void Calculate()
    {
        if(controlPointsListView == null)
        {
            return;
        }
        List<Vector3> entries = controlPointsListView.GetEntries();
        // At least 3 points are needed. Only the first three are used, and extra points are
        // ignored.
        if(entries.Count < 3) 
        {
            return;
        }
        //create 2D Vectors
        Vector2 newVector1 = new Vector2(entries[0].x,entries[0].z);
        Vector2 newVector2 = new Vector2(entries[1].x,entries[1].z);
        Vector2 newVector3 = new Vector2(entries[2].x,entries[2].z);
        // check if vector alligments are correct
        if(newVector1 == newVector2 || newVector1 == newVector3 || newVector2 == newVector3)
        {
            return;
        }
        // Three points on one line have no circle through them (the fit would divide by zero).
        if(Mathf.Approximately((newVector2.x - newVector1.x) * (newVector3.y - newVector1.y) - (newVector2.y - newVector1.y) * (newVector3.x - newVector1.x), 0f))
        {
            return;
        }
        //formular for 3 vector middle point and radius calculation.
        Vector3 circleInfo = CircleCalc(newVector1,newVector2,newVector3);
        if(float.IsNaN(circleInfo.x) || float.IsInfinity(circleInfo.x) || float.IsNaN(circleInfo.y) || float.IsInfinity(circleInfo.y)
            || float.IsNaN(circleInfo.z) || float.IsInfinity(circleInfo.z))
        {
            return;
        }
        Debug.Log("Center: "+circleInfo.x+"/"+circleInfo.y+", Radius: "+circleInfo.z);
        Vector3 newCenter = new Vector3(circleInfo.x,entries[0].y,circleInfo.y); // 3D Vector
        float newRadius = circleInfo.z;
        // if ui visibility
        if(toolData)
        {
            toolData.SetNewValues(newCenter, newRadius);
        }
        if(saveButton)
        {
            saveButton.TakeOwnership();
            saveButton.SetInteractable(true);
        }
        
    }
    /// <summary>
    /// Calculates the circle radius and middle point
    /// </summary>
    /// <param name="p0">Vector 1</param>
    /// <param name="p1">Vector 2</param>
    /// <param name="p2">Vector 3</param>
    /// <returns></returns>
    private Vector3 CircleCalc(Vector2 p0, Vector2 p1, Vector2 p2)
    {
        Vector3 newCircle = new Vector3();

        //  Three point method; https://math.stackexchange.com/questions/213658/get-the-equation-of-a-circle-when-given-3-points
        
        float circleX = (Mathf.Pow(p0.x,2)-Mathf.Pow(p1.x,2)+Mathf.Pow(p0.y,2)-Mathf.Pow(p1.y,2))*(p1.y-p2.y)
             - (Mathf.Pow(p1.x,2)-Mathf.Pow(p2.x,2)+Mathf.Pow(p1.y,2)-Mathf.Pow(p2.y,2))*(p0.y-p1.y);
        // The denominator is twice the signed area term of the triangle. It is zero when the
        // points are collinear.
        circleX = circleX / (2*((p2.x-p1.x)*(p0.y-p1.y)-(p1.x-p0.x)*(p1.y-p2.y)));
        float circleZ = (Mathf.Pow(p0.y,2)-Mathf.Pow(p1.y,2)+Mathf.Pow(p0.x,2)-Mathf.Pow(p1.x,2))*(p1.x-p2.x)
             -(Mathf.Pow(p1.y,2)-Mathf.Pow(p2.y,2)+Mathf.Pow(p1.x,2)-Mathf.Pow(p2.x,2))*(p0.x-p1.x);
        circleZ = circleZ /(2*((p2.y-p1.y)*(p0.x-p1.x)-(p1.y-p0.y)*(p1.x-p2.x)));
        Vector2 circlePoint = new Vector2(circleX,circleZ);
        newCircle.x = circlePoint.x;
        newCircle.y = circlePoint.y;
        // The radius is the distance to p0. For example, (1,0), (0,1) and (-1,0) give centre (0,0)
        // and radius 1.
        newCircle.z = Vector2.Distance(circlePoint,p0);

        return newCircle;
    }

}
