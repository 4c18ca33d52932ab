using UnityEngine.InputSystem;

/// <summary>
/// The input wrapper of the VRSP gamepad controls: the action maps "ArmActions", "IKTargetActions" and
/// "General" with the actions the arm input adapter reads. Every wrapper reads the one gamepad, so all
/// instances share the same actions (<see cref="gamepad"/>); enabling or disabling a wrapper enables or
/// disables its maps.
/// </summary>
public class VRSP_Controls
{
    static InputActionAsset sharedAsset;

    /// <summary>The actions as the gamepad drives them (shared by every wrapper).</summary>
    public static InputActionAsset gamepad
    {
        get
        {
            if (sharedAsset == null)
            {
                sharedAsset = UnityEngine.ScriptableObject.CreateInstance<InputActionAsset>();
                AddMap(sharedAsset, "ArmActions", "MoveJoint0", "MoveJoint1", "MoveJoint2", "MoveJoint3", "MoveJoint4", "MoveJoint5",
                    "JointAltHold", "TakeOver", "SwitchKinematicMode", "SwitchToForward", "SwitchToInverse", "StartMotor", "StopMotor",
                    "StartSuction", "StopSuction", "SuctionModeLeft", "SuctionModeRight");
                AddMap(sharedAsset, "IKTargetActions", "MoveForwardsBackwards", "MoveRightLeft", "MoveUpDown");
                AddMap(sharedAsset, "General", "EnableArmMovement");
            }
            return sharedAsset;
        }
    }

    static void AddMap(InputActionAsset asset, string mapName, params string[] actionNames)
    {
        InputActionMap map = asset.AddActionMap(mapName);
        foreach (string actionName in actionNames)
        {
            map.AddAction(actionName);
        }
    }

    public InputActionAsset asset => gamepad;
    public ArmActionsMap ArmActions { get; }
    public IKTargetActionsMap IKTargetActions { get; }
    public GeneralMap General { get; }

    public VRSP_Controls()
    {
        ArmActions = new ArmActionsMap(gamepad.FindActionMap("ArmActions"));
        IKTargetActions = new IKTargetActionsMap(gamepad.FindActionMap("IKTargetActions"));
        General = new GeneralMap(gamepad.FindActionMap("General"));
    }

    public void Enable()
    {
        ArmActions.map.Enable();
        IKTargetActions.map.Enable();
        General.map.Enable();
    }

    public void Disable()
    {
        ArmActions.map.Disable();
        IKTargetActions.map.Disable();
        General.map.Disable();
    }

    public class ArmActionsMap
    {
        internal readonly InputActionMap map;
        public ArmActionsMap(InputActionMap map) { this.map = map; }
        public InputAction MoveJoint0 => map.FindAction("MoveJoint0");
        public InputAction MoveJoint1 => map.FindAction("MoveJoint1");
        public InputAction MoveJoint2 => map.FindAction("MoveJoint2");
        public InputAction MoveJoint3 => map.FindAction("MoveJoint3");
        public InputAction MoveJoint4 => map.FindAction("MoveJoint4");
        public InputAction MoveJoint5 => map.FindAction("MoveJoint5");
        public InputAction JointAltHold => map.FindAction("JointAltHold");
        public InputAction TakeOver => map.FindAction("TakeOver");
        public InputAction SwitchKinematicMode => map.FindAction("SwitchKinematicMode");
        public InputAction SwitchToForward => map.FindAction("SwitchToForward");
        public InputAction SwitchToInverse => map.FindAction("SwitchToInverse");
        public InputAction StartMotor => map.FindAction("StartMotor");
        public InputAction StopMotor => map.FindAction("StopMotor");
        public InputAction StartSuction => map.FindAction("StartSuction");
        public InputAction StopSuction => map.FindAction("StopSuction");
        public InputAction SuctionModeLeft => map.FindAction("SuctionModeLeft");
        public InputAction SuctionModeRight => map.FindAction("SuctionModeRight");
    }

    public class IKTargetActionsMap
    {
        internal readonly InputActionMap map;
        public IKTargetActionsMap(InputActionMap map) { this.map = map; }
        public InputAction MoveForwardsBackwards => map.FindAction("MoveForwardsBackwards");
        public InputAction MoveRightLeft => map.FindAction("MoveRightLeft");
        public InputAction MoveUpDown => map.FindAction("MoveUpDown");
    }

    public class GeneralMap
    {
        internal readonly InputActionMap map;
        public GeneralMap(InputActionMap map) { this.map = map; }
        public InputAction EnableArmMovement => map.FindAction("EnableArmMovement");
    }
}
