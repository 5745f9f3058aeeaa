/*
 * Abstract base for special targets, which are gesture groups at level 10000, the highest level
 * shown. Subclasses either get a fresh id and empty lists or supply their own.
 */
using System;
using Recognition;
using DortaRa.RxEx;
using DortaRa.WGCore;

namespace App
{
    internal abstract class SpecialTarget : GestureGroup
    {
        public override int Level() => 10000;

        protected SpecialTarget() { }
        protected SpecialTarget([System.Reflection.Obfuscation(Exclude = true)] Guid id, [System.Reflection.Obfuscation(Exclude = true)] string name, [System.Reflection.Obfuscation(Exclude = true)] RxList<GestureIntent> intents, [System.Reflection.Obfuscation(Exclude = true)] RxList<TriggerDef> triggers) : base(id, name, intents, triggers){ }
    }
}
