using UnityEngine;
using vBELTARIA;
using UnityEngine.EventSystems;
using static vBELTARIA.TaskManager;


// Script to handle dragging and opneing the task menu 
public class ButtonPointerHandler : MonoBehaviour, IPointerDownHandler
    {
        // script reference to the menuHanlder script
        public MenuHandler menuHandlerScript;

        /// <summary>
        /// Opens on pointer down rather than on click. Null and false are passed unchanged to
        /// MenuHandler.OpenTaskMenu.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
        // open task menu
        menuHandlerScript.OpenTaskMenu(null,false);

    }

    // Start is called before the first frame update
    void Start()
        {
        }

        // Update is called once per frame
        void Update()
        {
        }
    }
