using DortaRa.RxEx;
using Newtonsoft.Json;

namespace Recognition
{
    /// <summary>
    /// The licence state: the user name, serial and data entered on the About page, kept by
    /// SettingsStorage.SaveSelection and LoadSelection, and whether they are valid. IsValid is not
    /// saved or loaded and starts false.
    /// </summary>
    internal sealed class SelectionTracker
    {
        static readonly SelectionTracker _instance = new SelectionTracker();
        public static SelectionTracker Instance() => _instance;

        public RxProp<string> User { get; } = new("");
        public RxProp<string> Serial { get; } = new("");
        public RxProp<object> Data { get; } = new();

        [JsonIgnore]
        public RxProp<bool> IsValid { get; } = new(false);
    }
}
