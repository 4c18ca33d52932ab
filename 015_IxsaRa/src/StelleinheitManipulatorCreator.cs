/*
 * Waits each frame until AnimationLinker.instance exists and returns a network object linked to
 * this GameObject. It then adds to that object a recursive Grabbable, a RotationManipulator and a
 * StelleinheitManipulator. The new components are wired to this object's line renderer, slider,
 * text and drive controller. Once setup succeeds, animationManager stays set, so Update does
 * nothing more.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.Core;

public class StelleinheitManipulatorCreator : MonoBehaviour
{
    public LineRenderer lineRenderer;
    public VarioDriveController varioDriveController;
    public TMP_Text drivingVelocityText;
    public Slider stelleinheitSlider;
    private AnimationLinker animationManager;

    // Start is called before the first frame update
    void Start()
    {
        // The line renderer narrows from 0.03 at its end to 0.01 at its start.
        lineRenderer.startWidth = 0.01f;
        lineRenderer.endWidth = 0.03f;
    }

    // Update is called once per frame
    void Update()
    {
        if (animationManager == null)
        {
            animationManager = AnimationLinker.instance;
            if (animationManager)
            {
                GameObject networkRepresentation = animationManager.GetLinkedNexusObject(gameObject);
                if(!networkRepresentation)
                {
                    // Clearing the field makes the lookup repeat next frame until a linked object
                    // is found.
                    animationManager = null;
                    return;
                }


                // Grabbable's Awake runs during AddComponent, and the recursive flag set right
                // after takes effect in its later Start.
                Grabbable grabbable_network = networkRepresentation.AddComponent<Grabbable>();
                grabbable_network.recursive = true;

                // Add RoationManipulator
                RotationManipulator rotManipulator = networkRepresentation.AddComponent<RotationManipulator>();

                rotManipulator.lineRenderer = lineRenderer;
                rotManipulator.registrationMode = TelneMex.NetworkRegistrationMode.Auto;
                // Network names are this object's name plus a suffix, so two creators on objects
                // with the same name produce the same network names.
                rotManipulator.networkName = gameObject.name + "RotationManipulator";
                rotManipulator.persistenceLevel = TelneMex.PersistenceLevel.Global;
                rotManipulator.planeDirection = RotationManipulator.Direction.Forward;

                // Add StelleinheitManipulator
                StelleinheitManipulator steiUpdater = networkRepresentation.AddComponent<StelleinheitManipulator>();
                // These fields are set before the component's Start runs. That Start needs the
                // RotationManipulator added just above and the slider and controller references
                // assigned here.
                steiUpdater.registrationMode = TelneMex.NetworkRegistrationMode.Auto;
                steiUpdater.networkName = gameObject.name + "StelleinheitManipulator";
                steiUpdater.persistenceLevel = TelneMex.PersistenceLevel.Global;
                steiUpdater.drivingVelocityText = drivingVelocityText;
                steiUpdater.stelleinheitSlider = stelleinheitSlider;
                steiUpdater.varioDriveController = varioDriveController;
            }
        }
    }
}
