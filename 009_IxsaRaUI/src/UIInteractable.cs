namespace IxsaRa.UI
{
    /// <summary>
    /// A control that plays its sounds through the UIAudioSourceManager of its menu.
    /// </summary>
    public interface UIInteractable
    {
        void RegisterAudioSourceManager(UIAudioSourceManager uiAudioSourceManager);
    }
}
