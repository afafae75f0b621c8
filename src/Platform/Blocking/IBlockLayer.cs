namespace ReConfig.Platform.Blocking
{
    /// <summary>One independent way of denying the game the mouse.</summary>
    internal interface IBlockLayer
    {
        /// <summary>
        /// Engage reports whether the layer took hold. Release undoes it.
        /// </summary>
        string Name { get; }
        bool Engage();
        void Maintain();
        void Release();
    }
}
