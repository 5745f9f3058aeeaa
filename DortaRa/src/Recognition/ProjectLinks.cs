using StringTable = Resources.StringTable;

namespace Recognition
{
    /// <summary>
    /// The program's web addresses, on the stand-in site (stubs/Site). The version check address is
    /// the hidden Text243, followed by the language code.
    /// </summary>
    internal static class ProjectLinks
    {
        // The same port as PORT in stubs/Site/site.py.
        public const string Site = "http://localhost:8243/";

        public const string GITHUB = Site + "home/";

        public static string ReleasesUrl => Site + "releases/";

        public static string FeedbackUrl => Site + "feedback/";

        public static string VersionUrl(string code) => StringTable.Text243() + code;
    }
}
