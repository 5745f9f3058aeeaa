using System;
using System.IO;
using System.Linq;
using App;
using Newtonsoft.Json;
using NLog;
using DortaRa.RxEx.JsonNet;
using DortaRa.StdEx;

namespace Recognition
{
    /// <summary>
    /// The user's files. The data root holds the version file, the selection and the language;
    /// each version has its own folder under the root, named by the version, with the settings and
    /// gestures. RecordVersion sets every path and must come first.
    /// </summary>
    internal static class SettingsStorage
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public const string SETTING_FILE = "prefs.json";
        public const string GESTURE_FILE = "gestures.json";
        const string VERSION_FILE = "Version";
        const string SELECTION_FILE = "selection.json";
        const string LANGUAGE_FILE = "language";

        public static string DataRootDir { get; private set; }
        public static string DataDir { get; private set; }
        public static SmallStack<int> CurrentVersion { get; private set; }

        /// <summary>
        /// True when this version's folder did not exist yet when RecordVersion ran.
        /// </summary>
        public static bool IsFirstRun { get; private set; }

        public static string VersionFilePath => Path.Combine(DataRootDir, VERSION_FILE);
        public static string ConfigPath => Path.Combine(DataDir, SETTING_FILE);
        public static string GesturesPath => Path.Combine(DataDir, GESTURE_FILE);
        static string SelectionPath => Path.Combine(DataRootDir, SELECTION_FILE);
        static string LanguagePath => Path.Combine(DataRootDir, LANGUAGE_FILE);

        public static void RecordVersion(string dataRootDir, SmallStack<int> version)
        {
            DataRootDir = dataRootDir;
            CurrentVersion = version;
            DataDir = Path.Combine(dataRootDir, version.ToString());
            IsFirstRun = !Directory.Exists(DataDir);
        }

        /// <summary>
        /// The version written by WriteVersionFile, e.g. "2.1.0".
        /// </summary>
        public static SmallStack<int> ReadVersion(string path)
        {
            return new SmallStack<int>(File.ReadAllText(path).Trim().Split('.').Select(int.Parse));
        }

        public static void WriteVersionFile(string path)
        {
            File.WriteAllText(path, CurrentVersion.ToString());
        }

        /// <summary>
        /// Throws when the version file is missing or unreadable, or names a later version than
        /// this one.
        /// </summary>
        public static void CheckCompatibility(string versionFilePath)
        {
            var version = ReadVersion(versionFilePath);
            if (version.Gt(CurrentVersion))
                throw new InvalidDataException(version.ToString());
        }

        static SerializationTypeIdRegistry _registry;

        /// <summary>
        /// Commands, steps and targets are written under their serialization ids where their
        /// declared type does not say what they are, and RxProps as their bare values.
        /// </summary>
        static JsonSerializer CreateSerializer()
        {
            _registry ??= new SerializationTypeIdRegistry(typeof(SettingsStorage).Assembly);
            return JsonSerializer.Create(new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = new TypeIdSerializationBinder(_registry),
                Converters = { new RxPropConverter() },
                Formatting = Formatting.Indented,
            });
        }

        static void Write(string path, object value, Type type)
        {
            using (var writer = File.CreateText(path))
            {
                CreateSerializer().Serialize(writer, value, type);
            }
        }

        static void Populate(string path, object target)
        {
            using (var reader = File.OpenText(path))
            {
                CreateSerializer().Populate(reader, target);
            }
        }

        public static GestureSet ReadGestures(string path)
        {
            using (var reader = new JsonTextReader(File.OpenText(path)))
            {
                return CreateSerializer().Deserialize<GestureSet>(reader) ?? throw new InvalidDataException(path);
            }
        }

        /// <summary>
        /// A null set saves the gestures in use; a null path saves to GesturesPath.
        /// </summary>
        public static void SaveGestures(GestureSet settings, string path)
        {
            settings ??= AppHost.Instance?.platform.CurrentItem.Value;
            if (settings == null)
                return;
            Write(path ?? GesturesPath, settings, typeof(GestureSet));
        }

        /// <summary>
        /// Reads the file into the existing settings object, so each setting keeps its RxProp and
        /// its subscribers hear the new value. A null path reads ConfigPath.
        /// </summary>
        public static void LoadSettings(AppSettings settings, string path)
        {
            Populate(path ?? ConfigPath, settings ?? AppSettings.Instance());
        }

        public static void SaveSettings(AppSettings settings, string path)
        {
            Write(path ?? ConfigPath, settings ?? AppSettings.Instance(), typeof(AppSettings));
        }

        /// <summary>
        /// Reads user, serial and data; a missing file leaves them as they are.
        /// </summary>
        public static void LoadSelection(SelectionTracker selection, string path)
        {
            path ??= SelectionPath;
            if (!File.Exists(path))
                return;
            try
            {
                Populate(path, selection ?? SelectionTracker.Instance());
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        public static void SaveSelection(SelectionTracker selection, string path)
        {
            Write(path ?? SelectionPath, selection ?? SelectionTracker.Instance(), typeof(SelectionTracker));
        }

        /// <summary>
        /// The language saved by SaveLanguage, or null when none was saved.
        /// </summary>
        public static string ReadLanguage()
        {
            return File.Exists(LanguagePath) ? File.ReadAllText(LanguagePath).Trim() : null;
        }

        public static void SaveLanguage(string language)
        {
            File.WriteAllText(LanguagePath, language);
        }
    }
}
