namespace IxsaRa.InputSystem
{
	/// <summary>
	/// Named channels of the HMD controller adapter (InputAdapterHMDController): buttons 0-4 are
	/// trigger, primary, grip, secondary and menu; values 0-3 are trigger, grip and the joystick axes.
	/// </summary>
	public static class InputSystemManager
	{
		public enum ButtonTypes { PRIMARYTRIGGERBUTTON = 0, PRIMARYSECONDARY_TRIGGER = 2, MENUBUTTON = 4 }
		public enum AxisTypes { TRIGGER = 0, JOYSTICK_AXIS_X = 2, JOYSTICK_AXIS_Y = 3 }
	}
}
