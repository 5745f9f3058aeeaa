using StringTable = Resources.StringTable;

namespace Recognition
{
    /// <summary>
    /// The program's web addresses. The version check address is the hidden Text243, followed by
    /// the language code; the homepage, releases and feedback pages have no address here and are
    /// empty.
    /// </summary>
    internal static class ProjectLinks
    {
        public const string GITHUB = "";

        public static string ReleasesUrl => "";

        public static string FeedbackUrl => "";

        public static string VersionUrl(string code) => StringTable.Text243() + code;
    }
}
