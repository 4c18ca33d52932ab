/*
 * Represents one clipping plane that sends its pose, enabled state and border-area settings to a
 * set of GLoDObjects, each keyed by this component's instance ID. Init places and scales the
 * plane, resolves the parent fixture and the target objects through Fixture.Reference callbacks,
 * registers with each target and then applies visualization. After that, LateUpdate resends the
 * pose whenever the transform has moved, and OnEnable/OnDisable pass the enabled state on to the
 * targets. If the parent fixture has a GLoDObjectVisualizationManager, it drives this GameObject's
 * active state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;

namespace IxsaRa.ClippingPlane
{
    public class ClippingPlane : MonoBehaviour
    {
        bool enabledFlag = true;

        Color color = new Color(1.0f, 1.0f, 1.0f, 0.1f);
        public GameObject planeVis;
        bool planeVisualizationFlag;

        /// <summary>
        /// Zero dimensions are passed to the targets as given, and the plane mesh is then scaled to
        /// 500 x 500 instead.
        /// </summary>
        Vector2 dimensions = Vector2.zero;
        List<IxsaRa.GLoD.GLoDObject> glodObjects = new List<IxsaRa.GLoD.GLoDObject>();

        float borderAreaRange = 1.0f;
        float borderAreaFalloffFactor = 1.0f;
        bool borderAreaVisualizationFlag;


        private void OnEnable() {
            SetEnabledFlag(true);
        }

        private void OnDisable() {
            SetEnabledFlag(false);
        }


        private void LateUpdate() {
            if(!enabledFlag) {
                return;
            }
            // Resetting hasChanged means the pose is only resent in a frame after a new change.
            if (this.transform.hasChanged) {
                UpdateClippingPlanePosition();

                this.transform.hasChanged = false;
            }
        }

        public void Init(string name, string parent, bool planeVisualizationFlag, Color color, Vector3 pos, Vector3 rot, Vector2 dimensions, List<string> objectList,
            bool borderAreaVisualizationFlag, float borderAreaRange, float borderAreaFalloffFactor) {
            this.gameObject.name = name;
            this.dimensions = dimensions;

            
            this.color = color;
            // These values are set once here and again after reparenting, because SetParent with
            // worldPositionStays keeps the world pose, so the local pose must be reapplied
            // relative to the fixture.
            this.transform.localPosition = pos;
            this.transform.localRotation = Quaternion.Euler(rot);

            if (dimensions.Equals(Vector2.zero)) { 
                this.gameObject.transform.localScale = new Vector3(500, 500, 1);
            }
            else {
                this.gameObject.transform.localScale = new Vector3(dimensions.x, dimensions.y, 1);
            }


            Fixture.Reference(parent, (IFixture fixture) => {
                this.transform.SetParent(fixture.transform, true);
                this.transform.localPosition = pos;
                this.transform.localRotation = Quaternion.Euler(rot);

                IxsaRa.Core.GLoDObjectVisualizationManager glodVisManager = fixture.GetComponent<IxsaRa.Core.GLoDObjectVisualizationManager>();
                if(glodVisManager != null) {
                    // Copies the fixture's current visibility, and the listener keeps it in step.
                    // Deactivating triggers OnDisable, so hiding the fixture also switches
                    // clipping off on the targets.
                    gameObject.SetActive(glodVisManager.GetIsVisibleFlag());

                    glodVisManager.visibilityChangedEvent.AddListener(gameObject.SetActive);
                }
                // Reparenting changed the world matrix, so the targets need the new pose.
                UpdateClippingPlanePosition();
            });

            foreach(string _item in objectList) {
                Fixture.Reference<IxsaRa.GLoD.GLoDObject>(_item, (IxsaRa.GLoD.GLoDObject glod) => {
                    // Guards against a name listed twice registering the plane twice on the same
                    // object.
                    if(!glodObjects.Contains(glod)) {
                        glodObjects.Add(glod);

                        glod.RegisterClippingPlane(this.GetInstanceID(), enabledFlag, this.transform.worldToLocalMatrix, this.transform.position, this.transform.forward, dimensions);
                    }
                });
            }


            // The border values are stored after the reference callbacks are queued.
            // EnableBorderAreaVisualization below sends them to the objects in glodObjects at that
            // point.
            this.borderAreaVisualizationFlag = borderAreaVisualizationFlag;
            this.borderAreaRange = borderAreaRange;
            this.borderAreaFalloffFactor = borderAreaFalloffFactor;


            EnableClippingPlaneVisalization(planeVisualizationFlag);
            EnableBorderAreaVisualization(borderAreaVisualizationFlag);
        }


        /// <summary>
        /// When OnEnable runs before Init, glodObjects is still empty, so only the plane
        /// visualization is affected.
        /// </summary>
        public void SetEnabledFlag(bool flag) {
            this.enabledFlag = flag;

            foreach(IxsaRa.GLoD.GLoDObject obj in glodObjects) {
                obj.EnableClippingPlane(this.GetInstanceID(), enabledFlag);
            }

            EnableClippingPlaneVisalization(planeVisualizationFlag);
            EnableBorderAreaVisualization(borderAreaVisualizationFlag);
        }

        public void EnableClippingPlaneVisalization(bool flag) {
            planeVisualizationFlag = flag;
            if (planeVis != null) {
                planeVis.SetActive(planeVisualizationFlag);

                if(planeVisualizationFlag) {
                    // The colour is set only when the visualization is turned on.
                    planeVis.GetComponentInChildren<MeshRenderer>().material.color = color;
                }
            }
        }

        void UpdateClippingPlanePosition() {
            foreach (IxsaRa.GLoD.GLoDObject obj in glodObjects) {
                obj.UpdateClippingPlanePosition(this.GetInstanceID(), this.transform.worldToLocalMatrix, this.transform.position, this.transform.forward);
            }
        }

        /// <summary>
        /// The flag is passed through with the stored colour, range and falloff, and is not stored
        /// itself. SetEnabledFlag passes the stored borderAreaVisualizationFlag.
        /// </summary>
        void EnableBorderAreaVisualization(bool flag) {
            foreach(IxsaRa.GLoD.GLoDObject obj in glodObjects) {
                obj.UpdateClippingPlaneVisualization(this.GetInstanceID(), color, borderAreaRange, borderAreaFalloffFactor, flag);
            }
        }
    }
}
