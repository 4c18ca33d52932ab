namespace IxsaRa.UI
{
    /// <summary>
    /// Key of a button style in UIStyle (colour blocks for background and text, and a sprite).
    /// </summary>
    public enum ElementStyle
    {
        PRIMARY,
        SECONDARY,
        ITEM,
        SELECTED,
        TabButton,
        Legacy,
        Deffault,
        Checkbox,
        ToggleGroup,
        ToggleOnOff
    }
}
