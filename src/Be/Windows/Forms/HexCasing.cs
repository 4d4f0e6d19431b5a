namespace Be.Windows.Forms {
    /// <summary>
    /// Specifies the casing of the HexEditor
    /// </summary>
    public enum HexCasing {
        /// <summary>
        /// Upper casing bytes
        /// </summary>
        Upper = 0,
        /// <summary>
        /// Lower casing bytes
        /// </summary>
        Lower
    }
}
