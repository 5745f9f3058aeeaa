/*
 * Pairs a gesture path with a reactive enabled flag. Equals and FIND compare only the path, so two
 * triggers that differ only in Enabled are equal. HIT_TEST and STARTS_WITH are matchers for FindBy
 * that take the raw input first.
 */
using System;
using System.Runtime.CompilerServices;
using Recognition;
using Resources;
using DortaRa.RxEx;
using DortaRa.StdEx;

namespace DortaRa.WGCore
{
    [SerializationTypeId("TriggerDef.1")]
    class TriggerDef
    {
        private readonly GesturePath def;
        public GesturePath Def => def;

        public RxProp<bool> Enabled { get; } = new(true);

        public TriggerDef(GesturePath def, bool? enabled = true)
        {
            this.def = def;
            // A null argument counts as enabled.
            Enabled.Value = enabled ?? true;
        }

        /// <summary>
        /// Following the ShouldSerialize pattern, Enabled is emitted only when false, the
        /// non-default value.
        /// </summary>
        public bool ShouldSerializeEnabled() => !Enabled.Value;

        public override string ToString() => $"[{(Enabled.Value ? StringTable.Text182() : StringTable.Text181())}]{def}";

        public TriggerDef Clone() => new TriggerDef(def, Enabled.Value);

        public override bool Equals(object? obj)
        {
            return obj is TriggerDef td && def.Equals(td.def);
        }

        /// <summary>
        /// An exact hit means a distance of zero, whether or not the trigger is enabled.
        /// </summary>
        public static Func<GesturePath, TriggerDef, bool>      HIT_TEST   = (raw, def) => def.Def.DistanceTo(raw)       == 0;
        /// <summary>
        /// Asks whether the trigger's path starts with the raw input.
        /// </summary>
        public static Func<GesturePath, TriggerDef, bool>      STARTS_WITH= (raw, def) => def.Def.StartsWith(raw);
        public static Func<TriggerDef, TriggerDef, bool> FIND       = (other, def) => def.def.Equals(other.def);
    }
}
