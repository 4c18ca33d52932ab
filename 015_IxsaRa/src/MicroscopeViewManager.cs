/*
 * Scrolls a masked image so that it follows the milling tip's offset from the camera tip. On the
 * first Update, the image for the current plane (XZ by default) is loaded from "Images/" plus the
 * imagesUrl entry at the plane's enum index. Then, each frame, the offset is mapped to a scroll
 * position in which 0.005 units span one image and 0.5 is the centre.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.UI;

public class MicroscopeViewManager : MonoBehaviour
{
    private UIMaskedImage uIMaskedImage;
    public List<String> imagesUrl = new List<String>();

    ViewedPlane currentViewedAxis;

    Vector3 currentPosition;

    private GameObject millingTip;
    private GameObject cameraTip;

    public enum ViewedPlane {
        XZ,
        YZ
    }
    private bool initialized = false;
    private String currenImagePath;

    void Awake()
    {
        uIMaskedImage = this.gameObject.GetComponentInChildren<UIMaskedImage>();

        TelneMex.Fixture.Reference("CameraTip", fixture => {
            cameraTip = fixture.gameObject;
        });

         TelneMex.Fixture.Reference("MillingTip", fixture => {
             millingTip = fixture.gameObject;
         });
    }   

    void Update()
    {
        if(!initialized) {
            ChangeViewedImage(currentViewedAxis);
            initialized = true;
        }
        if(initialized) {
            UpdateViewportPosition();
        }

    }

    public void ChangeViewedImage(ViewedPlane viewedAxis) {
        currentViewedAxis = viewedAxis;
        // imagesUrl needs an entry at the plane's index: at least one for XZ and two for YZ.
        currenImagePath = "Images/" + imagesUrl[(int)viewedAxis];
        SetImage();
    }

    private void UpdateViewportPosition() {


        // Does nothing until both tip fixtures have been referenced.
        if(cameraTip != null && millingTip != null) {

            currentPosition = millingTip.transform.position - cameraTip.transform.position;

            if(currentViewedAxis == ViewedPlane.XZ) {
                // For example, an x offset of 0.001 gives 0.001/0.005 + 0.5 = 0.7.
                uIMaskedImage.SetScrollPosition(new Vector2(currentPosition.x / 0.005f + 0.5f, currentPosition.z / 0.005f + 0.5f));
            }
            else if(currentViewedAxis == ViewedPlane.YZ) {
                // Y is shifted by 0.005 first, so a y offset of 0.005 maps to the centre 0.5.
                uIMaskedImage.SetScrollPosition(new Vector2(((currentPosition.y - 0.005f) / 0.005f) + 0.5f, currentPosition.z / 0.005f + 0.5f));
            }

            
        }

    }

    private void SetImage() {
        if(currentViewedAxis == ViewedPlane.XZ) {
            uIMaskedImage.SetImage(currenImagePath);
        }
        else {
            uIMaskedImage.SetImage(currenImagePath);
        }
    }
}
