using DortaRa.StdEx;
using Recognition;

namespace App {
    [SerializationTypeId("Scroll")]
    class NoModifiers : GestureStroke {
        public const string HSCROLL_CHAR = "⬌";
        public const string VSCROLL_CHAR = "⬍";

        public bool IsHorizontal { get; set; }

        public override GestureStroke Next() => new NoModifiers(IsHorizontal);
        
        public NoModifiers(bool isHorizontal) {
            IsHorizontal = isHorizontal;
        }

        /// <summary>
        /// Matches a scroll key on the same axis in either direction. Another NoModifiers is not
        /// matched here, only through Equals.
        /// </summary>
        public override double Distance(GestureStroke step) {
            var other = step as ModifierTrigger;
            if (other == null || !(other.Key.IsFourth() && this.IsHorizontal || other.Key.IsThird() && !this.IsHorizontal)) return double.PositiveInfinity;
            return 0;
        }

        public override bool Equals(object obj) => this == obj || obj is NoModifiers other && other.IsHorizontal == this.IsHorizontal;
        public override string ToString() => IsHorizontal ? HSCROLL_CHAR : VSCROLL_CHAR;
    }
}
