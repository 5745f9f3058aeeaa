// Stand-in for the NPinyin library: pinyin initials of the common Chinese characters (GB2312 level 1), other characters kept.
using System.Text;

namespace NPinyin
{
    public static class Pinyin
    {
        // GB2312 level 1 (0xB0A1-0xD7F9) is ordered by pinyin; each entry is the first code of the
        // letter beside it. No syllable starts with I, U or V.
        private static readonly int[] Starts =
        {
            0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8,
            0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1,
        };
        private const string Letters = "ABCDEFGHJKLMNOPQRSTWXYZ";
        private const int LastCode = 0xD7F9;

        private static readonly Encoding Gb = CodePagesEncodingProvider.Instance.GetEncoding(936);

        /// <summary>
        /// Replaces each Chinese character with the upper-case first letter of its pinyin; characters
        /// outside GB2312 level 1 (Latin text, digits, rare characters) are kept as they are.
        /// </summary>
        public static string GetInitials(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var sb = new StringBuilder(text.Length);
            var bytes = new byte[4];
            foreach (char c in text)
            {
                if (c < 0x80 || char.IsSurrogate(c) || Gb.GetBytes(new[] { c }, 0, 1, bytes, 0) != 2)
                {
                    sb.Append(c);
                    continue;
                }

                int code = (bytes[0] << 8) | bytes[1];
                int i = Array.BinarySearch(Starts, code);
                if (i < 0)
                {
                    i = ~i - 1;
                }
                sb.Append(i >= 0 && code <= LastCode ? Letters[i] : c);
            }
            return sb.ToString();
        }
    }
}
