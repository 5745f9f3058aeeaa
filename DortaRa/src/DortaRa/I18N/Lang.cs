namespace DortaRa.I18N
{
    /// <summary>
    /// Markers for strings in code that are not translated: each returns its argument unchanged.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// A literal text.
        /// </summary>
        public static string l(string s) => s;

        /// <summary>
        /// A literal, such as a file name.
        /// </summary>
        public static string lf(string s) => s;
    }
}
