namespace ReConfig.Config
{
    /// <summary>When a saved value takes effect.</summary>
    public enum ApplyHint
    {
        /// <summary>
        /// Each value maps to one sentence in ControlMapper.Describe.
        /// </summary>
        Immediate = 0,
        WhenRead = 1,
        SaysRestart = 2,
        /// <summary>
        /// AfterRestart is set when the source isn't loaded. Describe's default branch covers it.
        /// </summary>
        AfterRestart = 3,
    }

    /// <summary>The picker shown for a setting.</summary>
    public enum ControlKind
    {
        Checkbox = 0,
        Slider = 1,
        Combo = 2,
        Flags = 3,
        Number = 4,
        /// <summary>
        /// Text is the fallback for anything not recognised.
        /// </summary>
        Text = 5,
        Key = 6,
        Color = 7,
        Vector = 8,
    }
}
