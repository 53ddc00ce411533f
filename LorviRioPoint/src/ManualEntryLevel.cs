namespace LorviRio.Point
{
    /// <summary>
    /// When ProcessTransaction asks whether the card is keyed in instead of presented at the
    /// terminal.
    /// </summary>
    public enum ManualEntryLevel
    {
        /// <summary>Only after the customer cancelled at the terminal (59001).</summary>
        PromptAfterCancel = 0,
        /// <summary>Before every card-taking transaction without a card token.</summary>
        AlwaysPrompt = 1,
    }
}
