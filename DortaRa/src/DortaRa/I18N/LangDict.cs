using DortaRa.RxEx;

namespace DortaRa.I18N
{
    /// <summary>
    /// Translations of one language, looked up by key. Shared is the one the program shows; Reset
    /// switches it to another language.
    /// </summary>
    public class LangDict
    {
        /// <summary>
        /// Marks an enum or class whose member names are used as translation keys.
        /// </summary>
        [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Class)]
        public sealed class KeysAttribute : Attribute
        {
        }

        public static LangDict Shared { get; } = new LangDict("", new Dictionary<string, string>());

        private Dictionary<string, string> _dict;

        public RxProp<string> Code { get; }

        public LangDict(string code, Dictionary<string, string> dict)
        {
            _dict = dict;
            Code = new RxProp<string>(code);
        }

        /// <summary>
        /// The translation of key, or key itself when there is none; formatted with args when any
        /// are given.
        /// </summary>
        public string Get(string key, params object[] args)
        {
            var text = _dict.TryGetValue(key, out var translated) ? translated : key;
            return args.Length == 0 ? text : string.Format(text, args);
        }

        /// <summary>
        /// The translations are replaced before Code changes, so Code's subscribers read the new
        /// language.
        /// </summary>
        public void Reset(string code, Dictionary<string, string> dict)
        {
            _dict = dict;
            Code.Value = code;
        }
    }
}
