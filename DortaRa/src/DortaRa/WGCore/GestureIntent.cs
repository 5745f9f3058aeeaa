/*
 * Binds a gesture path to an optional command, with a name and two flags held in reactive
 * properties, and exposes the command's localized description as an observable that follows
 * command changes. Both constructors build that observable from this instance's Command property.
 * Clone copies the current values into new properties, and the static HIT_TEST matches an intent
 * whose path has distance zero to a recorded path.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Recognition;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using DortaRa.CGMath;
using DortaRa.RxEx;

#nullable enable


namespace DortaRa.WGCore
{
    internal class GestureIntent
    {
        private readonly RxProp<string> name;
        private readonly RxProp<bool> executeOnRecognize;
        private readonly RxProp<bool> dontShowName;
        private readonly GesturePath gesture;
        private readonly RxProp<ICommand?> command;
        [NonSerialized]
        public readonly IObservable<string?> CommandDescription;

        public RxProp<string> Name { get => name; }
        public RxProp<bool> ExecuteOnRecognize { get => executeOnRecognize; }
        public RxProp<bool> DontShowName { get => dontShowName; }

        /// <summary>
        /// Newtonsoft.Json calls ShouldSerialize methods by naming convention, so these two flags
        /// are written only when they are true.
        /// </summary>
        public bool ShouldSerializeExecuteOnRecognize() => ExecuteOnRecognize.Value;
        public bool ShouldSerializeDontShowName() => DontShowName.Value;
        
        public GesturePath Gesture => gesture;
        public RxProp<ICommand?> Command => command;

        /// <summary>
        /// Seeds the fallback text, then subscribes and disposes at once, so only a value the
        /// observable emits during Subscribe replaces it; any later emission is not seen.
        /// </summary>
        public string CurrentCommandDescription()
        {
            string? value = Resources.StringTable.Text127();
            CommandDescription.Subscribe((string? s) =>
            {
                value = s;
            }).Dispose();
            return value!;
        }

        static Func<string, string> L = (string s) => DortaRa.I18N.LangDict.Shared.Get(s);

        /// <summary>
        /// Each new Command value maps to that command's description stream, or to the fallback
        /// text when it is null, and Switch drops the previous command's stream.
        /// </summary>
        private IObservable<string?> desc => Command.Select(c => c?.Description(L) ?? Observable.Return<string?>(Resources.StringTable.Text127())).Switch();

        /// <summary>
        /// Used by Create for a blank intent whose name comes from the resource table.
        /// </summary>
        private GestureIntent()
        {
            name = new RxProp<string>(Resources.StringTable.Text152());
            executeOnRecognize = new RxProp<bool>();
            dontShowName= new RxProp<bool>();
            gesture = new GesturePath();
            command = new RxProp<ICommand?>();
            CommandDescription = desc;
        }

        public GestureIntent(string name, bool executeOnRecognize, GesturePath gesture, ICommand? command, bool dontShowName)
        {
            this.name = new RxProp<string>(name);
            this.executeOnRecognize = new RxProp<bool>(executeOnRecognize);
            this.dontShowName = new RxProp<bool>(dontShowName);
            this.gesture = gesture;
            this.command = new RxProp<ICommand?>(command);
            CommandDescription = desc;
        }
        public static GestureIntent Create()
        {
            return new GestureIntent();
        }

        public GestureIntent Clone()
        {
            return new GestureIntent(Name.Value, ExecuteOnRecognize.Value, Gesture.Clone(), Command.Value?.Clone(), DontShowName.Value);
        }

        public override string ToString()
        {
            return name.Value;
        }

        /// <summary>
        /// A zero distance needs equal, non-empty stroke counts, because DistanceTo returns
        /// infinity otherwise.
        /// </summary>
        public static readonly Func<GesturePath, GestureIntent, bool> HIT_TEST =
            (state, gi) =>
            {
                return gi.Gesture.DistanceTo(state) == 0;
            };
    }
}
