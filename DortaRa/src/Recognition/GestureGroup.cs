/*
 * Base for every gesture target: a fixed id, a reactive name, and the intent and trigger lists.
 * The lists are stored as given, not copied, so changes by whoever passed them in are visible
 * here. Subclasses rank themselves through Level and may mark themselves built in.
 */
using System;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGCore;

namespace Recognition
{
    internal abstract class GestureGroup
    {
        [System.Reflection.Obfuscation(Exclude = true)]
        private readonly Guid _id;
        public Guid Id => _id;

        [System.Reflection.Obfuscation(Exclude = true)]
        public RxProp<string> Name { get; } = new("");

        [System.Reflection.Obfuscation(Exclude = true)]
        private readonly RxList<GestureIntent> _intents;
        public RxList<GestureIntent> Intents => _intents;

        [System.Reflection.Obfuscation(Exclude = true)]
        private readonly RxList<TriggerDef> _triggers;
        public RxList<TriggerDef> Triggers => _triggers;

        public abstract int Level();
        public virtual bool IsBuiltInTarget() => false;

        /// <summary>
        /// Gives a fresh random id, an empty name and new empty lists.
        /// </summary>
        protected GestureGroup() : this(Guid.NewGuid(), "", new(), new()){}
        protected GestureGroup([System.Reflection.Obfuscation(Exclude = true)] Guid id, [System.Reflection.Obfuscation(Exclude = true)] string name, [System.Reflection.Obfuscation(Exclude = true)] RxList<GestureIntent> intents, [System.Reflection.Obfuscation(Exclude = true)] RxList<TriggerDef> triggers)
        {
            _id = id;
            Name.Value = name;
            _intents = intents;
            _triggers = triggers;
        }

        /// <summary>
        /// The RxProp itself is interpolated, so its own ToString decides the text.
        /// </summary>
        public override string ToString() => $"{GetType().GetFriendlyName()}({Name})";
    }
}
