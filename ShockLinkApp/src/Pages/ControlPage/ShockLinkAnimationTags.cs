namespace ShockLinkApp.Pages.ControlPage
{
    /// <summary>
    /// Tags the page gives to ShockLinkImageButton.AnimationTag.
    /// </summary>
    public static class ShockLinkAnimationTags
    {
        public const string PulsatingRhythmButtonAnimation = "PulsatingRhythmButtonAnimation";
    }
}
