namespace ReConfig.UI.Fonts
{
    /// <summary>
    /// One laid-out character. Whitespace advances the pen but draws nothing.
    /// </summary>
    public struct Glyph
    {
        public float X0, Y0, X1, Y1;     // screen-space quad
        /// <summary>
        /// The pixel rectangle in the font atlas that the quad samples.
        /// </summary>
        public int AtlasX, AtlasY, AtlasW, AtlasH;
        public float AdvanceX;
        public bool Visible;             // false for whitespace
    }
}
