/*
 * A gesture step that matches another ModifierTrigger only when their keys are equal, and displays
 * some keys as arrow characters.
 */
using DortaRa.StdEx;
using Recognition;

namespace App {
    [SerializationTypeId("KeyDown")]
    class ModifierTrigger : GestureStroke {
        public const string SCROLL_UP_CHAR    = "▲";
        public const string SCROLL_DOWN_CHAR  = "▼";
        public const string SCROLL_LEFT_CHAR  = "◀\uFE0E";
        public const string SCROLL_RIGHT_CHAR = "►";

        [System.NonSerialized] public bool EatsLaterKeys = false;
        [System.NonSerialized] public bool IsExclusive = false;

        public TypedId Key { get; set; }

        /// <summary>
        /// The copy keeps only Key, so EatsLaterKeys and IsExclusive start false again.
        /// </summary>
        public override GestureStroke Next() => new ModifierTrigger(Key);
        
        public ModifierTrigger(TypedId key) { Key = key; }

        public override double Distance(GestureStroke step) {
            var other = step as ModifierTrigger;
            if (other == null || other.Key != this.Key) return double.PositiveInfinity;
            return 0;
        }

        /// <summary>
        /// A non-ModifierTrigger becomes null here, which Distance turns into infinity, so Equals
        /// is false.
        /// </summary>
        public override bool Equals(object obj) => Distance(obj as ModifierTrigger) == 0;
        /// <summary>
        /// Positive Number on an IsFourth key gives the left arrow; zero or positive Number on an
        /// IsThird key gives the up arrow.
        /// </summary>
        public override string ToString() => Key.IsFourth() ? (Key.Number>0? SCROLL_LEFT_CHAR: SCROLL_RIGHT_CHAR) : Key.IsThird() ? (Key.Number>=0? SCROLL_UP_CHAR: SCROLL_DOWN_CHAR) : Key.ToString();
    }
}
