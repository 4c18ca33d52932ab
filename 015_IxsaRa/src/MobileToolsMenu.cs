/*
 * In a scene session, loads a menu overlay prefab, attaches it under MenuManager and wires its
 * navigation blocking, scaling and invite events to the navigation components. Each frame it feeds
 * the first three active touches into three TouchContactBuffer objects. When three touches are
 * active in all three buffers, it slides the overlay up or down according to their mostly vertical
 * average movement. Outside a scene session no overlay is made and Update does nothing.
 */
using UnityEngine;
using Vuplex.WebView;
using IxsaRa.Navigation;
using IxsaRa.OldUI;
using IxsaRa.Core;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.SceneManagement;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

public class MobileToolsMenu : MonoBehaviour
{
    MobilesMenuOverlay mobilesMenuOverlay;
    private NavigationTouchAndAR navigationMobiles;

    private TouchContactBuffer touchContact0Buffer;
    private TouchContactBuffer touchContact1Buffer;
    private TouchContactBuffer touchContact2Buffer;

    void Start()
    {
        if (ApplicationManager.instance.GetSessionState() == ApplicationManager.SessionState.SCENE)
        {
            navigationMobiles = GetComponent<NavigationTouchAndAR>();

            // Loaded from a Resources folder and parented to MenuManager with its local transform
            // values kept.
            GameObject tmpMenusOverlay = Instantiate(Resources.Load("MobilesMenuOverlay", typeof(GameObject))) as GameObject;
            tmpMenusOverlay.transform.SetParent(MenuManager.instance.transform, false);
            mobilesMenuOverlay = tmpMenusOverlay.GetComponent<MobilesMenuOverlay>();
            if (mobilesMenuOverlay != null)
            {
                mobilesMenuOverlay.blockNavigationEvent.AddListener((flag) => {
                    navigationMobiles.SetNavigationBlockedFlag(flag);
                });
                mobilesMenuOverlay.scaleInputEvent.AddListener(navigationMobiles.OnScaleInputEvent);

                // The invite binding is optional; without a GameObject of that name or that
                // component, the one-time invite event stays unconnected.
                NavigationInviteInputBindingsMobiles navigationInviteInputBindingsMobiles = GameObject.Find("NavigationInvitationManager")?.GetComponent<NavigationInviteInputBindingsMobiles>();
                if(navigationInviteInputBindingsMobiles != null)
                    mobilesMenuOverlay.onetimeNavigationInviteEvent.AddListener(navigationInviteInputBindingsMobiles.OnetimeNavigationInvite);
            }

            // Enhanced touch support has to be on for Touch.activeTouches to report touches.
            EnhancedTouchSupport.Enable();
            touchContact0Buffer = new TouchContactBuffer(1);
            touchContact1Buffer = new TouchContactBuffer(1);
            touchContact2Buffer = new TouchContactBuffer(1);
        }
    }

    private void OnDestroy()
    {
        // The overlay lives under MenuManager, not under this object, so it has to be destroyed
        // explicitly.
        if (mobilesMenuOverlay != null)
            Destroy(mobilesMenuOverlay.gameObject);
    }

    // Update is called once per frame
    void Update()
    {
        if(mobilesMenuOverlay != null)
        {
            UpdateTouchStateBuffer();
            CalcTouchInteractionState();
        }
    }


    #region touches

    private void UpdateTouchStateBuffer()
    {
        float time = Time.time;

        // Each buffer tracks one touch index; when fewer touches are present, that buffer gets a
        // frame with no touch, so all three advance every frame.
        if (Touch.activeTouches.Count > 0)
            AddTouchFrame(time, touchContact0Buffer, Touch.activeTouches[0]);
        else
            AddTouchFrame(time, touchContact0Buffer);

        if (Touch.activeTouches.Count > 1)
            AddTouchFrame(time, touchContact1Buffer, Touch.activeTouches[1]);
        else
            AddTouchFrame(time, touchContact1Buffer);

        if (Touch.activeTouches.Count > 2)
            AddTouchFrame(time, touchContact2Buffer, Touch.activeTouches[2]);
        else
            AddTouchFrame(time, touchContact2Buffer);
    }

    internal static void AddTouchFrame(float time, TouchContactBuffer history, Touch? touch = null)
    {
        history.AddTouchContactFrame(time, touch, false);
    }


    private void CalcTouchInteractionState()
    {
        // Needs at least three touches and all three buffers Active; touches beyond the third are
        // ignored.
        if(  Touch.activeTouches.Count > 2 &&
            touchContact0Buffer.state == TouchContactBuffer.State.Active &&
            touchContact1Buffer.state == TouchContactBuffer.State.Active &&
            touchContact2Buffer.state == TouchContactBuffer.State.Active
            )
        {
            Vector2 avgDelta = touchContact0Buffer.GetAverageDelta();
            Vector2 avgDelta1 = touchContact1Buffer.GetAverageDelta();
            Vector2 avgDelta2 = touchContact2Buffer.GetAverageDelta();

            Vector2 avgDeltaAll = (avgDelta + avgDelta1 + avgDelta2)/3f;

            // The averaged movement must be mostly vertical: deltas (0,-5), (1,-4) and (2,-6)
            // average to (1,-5), which passes, and its y must then lie below -3 or above 3.
            if(avgDeltaAll.magnitude > 0 && Mathf.Abs(avgDeltaAll.y) > Mathf.Abs(avgDeltaAll.x))
            {
                // Negative y past -3 starts the up animation on an inactive overlay, and positive
                // y past 3 starts the down animation on an active one, each with 0.75 passed to
                // the animation.
                if(mobilesMenuOverlay.IsInactive() && avgDeltaAll.y < -3)
                    mobilesMenuOverlay.StartMenuOverlayAnimation(ScrollDirection.up, 0.75f);
                else if (mobilesMenuOverlay.IsActive() && avgDeltaAll.y > 3)
                    mobilesMenuOverlay.StartMenuOverlayAnimation(ScrollDirection.down, 0.75f);
            }
        }   
    }

    #endregion
}
