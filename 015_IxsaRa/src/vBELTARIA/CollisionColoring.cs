/*
 * Tints the arm's renderers to show nozzle collisions. Awake records each renderer's starting
 * material color. The collision manager's nozzle event then sets the critical or uncritical color
 * on every renderer, and any other type puts each recorded color back.
 */
using TelneMex;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace vBELTARIA
{
    public class CollisionColoring : MonoBehaviour
    {
        [SerializeField]
        List<MeshRenderer> meshRenderers = new List<MeshRenderer>();

        List<Color> defaultColors = new List<Color>();

        [SerializeField]
        private CollisionControl collisionManager;

        [SerializeField]
        private Color collisionColorCritical;
        [SerializeField]
        private Color collisionColorUncritical;

        private void Awake()
        {
            foreach (var renderer in meshRenderers)
            {
                // Colors are saved in renderer order so they can be matched by index when
                // restored.
                defaultColors.Add(renderer.material.color);
            }
        }

        void Start()
        {
            // With no manager assigned, the colors are never changed.
            if(collisionManager != null)
            {
                collisionManager.nozzleCollisonEvent.AddListener(CollisionChanged);
            }
        }

        void CollisionChanged(CollisionControl.collisionType type)
        {
            if(type == CollisionControl.collisionType.Critical)
            {
                foreach (var renderer in meshRenderers)
                {
                    renderer.material.color = collisionColorCritical;
                }
            }
            else if (type == CollisionControl.collisionType.Uncritical)
            {
                foreach (var renderer in meshRenderers)
                {
                    renderer.material.color = collisionColorUncritical;
                }
            }
            else
            {
                // The index pairs each renderer with its saved color, so the renderer list must
                // keep the order it had in Awake.
                int i = 0;
                foreach (var renderer in meshRenderers)
                {
                    renderer.material.color = defaultColors[i];
                    i++;
                }
            }
        }


    }
}
