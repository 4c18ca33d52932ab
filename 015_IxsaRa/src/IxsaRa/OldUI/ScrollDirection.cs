namespace IxsaRa.OldUI
{
    /// <summary>
    /// Slide directions of MobilesMenuOverlay.StartMenuOverlayAnimation(int dir, ...): up (-1) slides the
    /// panel in and leaves it active, down (1) slides it out and leaves it inactive.
    /// </summary>
    public static class ScrollDirection
    {
        public const int up = -1;
        public const int down = 1;
    }
}
