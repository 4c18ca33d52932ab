/*
 * Preview marker for a task editor: on Start it adds its object to the preview list of
 * TaskEditor_old.instance and shows the unselected color, and on destroy removes it again. Its
 * synced group value has an empty apply callback, so changes show nothing locally; Select only
 * swaps the mesh color.
 */
using UnityEngine;
using UnityEngine.Events;
using TelneMex;


namespace vBELTARIA
{
    public class TaskTargetEditObj : NetworkObject
    {
        public NetworkProperty<int> group;

        [SerializeField] private Color normalColor;
        [SerializeField] private Color selectedColor;

        protected override void Awake()
        {
            group = new NetworkProperty<int>(ApplyGroup);

            AddProperty("group", group);

            base.Awake();
        }

        protected override void Start()
        {
            TaskEditor_old.instance.AddPreviewTarget(gameObject);
            Select(false);
            base.Start();
        }

        protected override void OnDestroy()
        {
            TaskEditor_old.instance.RemovePreviewTarget(gameObject);
            base.OnDestroy();
        }

        #region TargetOrder

        public void SetOrder(int newOrder)
        {
            group.Set(newOrder);
        }



        private void ApplyGroup(int group)
        {
        }

        #endregion

        public void Select(bool selected)
        {
            // Reading Renderer.material gives this renderer its own material instance, so only
            // this marker changes color.
            GetComponent<MeshRenderer>().material.color = selected ? selectedColor : normalColor;
        }
    }

}
