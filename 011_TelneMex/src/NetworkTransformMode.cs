namespace TelneMex
{
    /// <summary>
    /// LocalOnly makes NetworkTransformObject skip network updates in Update.
    /// </summary>
    public enum NetworkTransformMode
    {
        Interpolated,
        LocalOnly,
        ServerONLY
    }
}
