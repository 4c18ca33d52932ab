namespace IxsaRa.InputSystem
{
    /// <summary>Input adapter channels by action, as InputAdapterBaseClass.GetValue/GetValueLF number them.</summary>
    public static class InputEnums
    {
        public static class InputAdapterActionID
        {
            /// <summary>The trigger: value channel 0.</summary>
            public const int Trigger = (int)InputAdapterBaseClass.InputChannel.TRIGGER1;
        }
    }
}
