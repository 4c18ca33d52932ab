namespace IxsaRa.InputSystem
{
    /// <summary>Button channels of an input adapter (InputAdapterBaseClass.GetButton*), by number.</summary>
    public static class InputAdapter
    {
        public static class ButtonId
        {
            public const int BUTTON_INPUT_0 = (int)InputAdapterBaseClass.ButtonNames.Button0;
            public const int BUTTON_INPUT_1 = (int)InputAdapterBaseClass.ButtonNames.Button1;
            public const int BUTTON_INPUT_2 = (int)InputAdapterBaseClass.ButtonNames.Button2;
            public const int BUTTON_INPUT_3 = (int)InputAdapterBaseClass.ButtonNames.Button3;
        }
    }

    /// <summary>Head-mounted display controller: the trigger is button channel 0.</summary>
    public enum HMDIO { Trigger = 0 }

    /// <summary>Head-mounted display controller buttons as the HMD controller adapter numbers them.</summary>
    public enum HMDButtons { Trigger = 0, Primary = 1, Grip = 2, Secondary = 3, Menu = 4 }

    /// <summary>Raw face buttons of an HMD controller (X/A and Y/B) as adapter channels.</summary>
    public enum HMDControllerButton { RAW_BUTTON_X = 1, RAW_BUTTON_Y = 3 }

    /// <summary>Flystick (DTrack) buttons as adapter channels: the trigger ("whole") and the thumb buttons.</summary>
    public enum FlystickButton { RAW_BUTTON_WHOLE = 0, RAW_BUTTON_P1 = 1, RAW_BUTTON_TRACKPAD_UP = 2, RAW_BUTTON_TRACKPAD_DOWN = 3 }

    /// <summary>Flystick buttons by their labels.</summary>
    public enum FlystickButtons { A = 0, B = 1, F = 2, S = 3 }
}
