/*
 * A gesture group at level 100 that also holds a set of child target ids. GestureSet prunes the
 * ids in that set whenever its app or special list changes.
 */
using System;
using Recognition;
using DortaRa.RxEx;
using DortaRa.WGCore;

namespace App
{
    internal sealed class TargetGroup : GestureGroup
    {
        public override int Level() => 100;

        public RxSet<Guid> Children { get; } = new();

        private TargetGroup(){}
        public TargetGroup([System.Reflection.Obfuscation(Exclude = true)] Guid id, [System.Reflection.Obfuscation(Exclude = true)] string name, [System.Reflection.Obfuscation(Exclude = true)] RxList<GestureIntent> intents, [System.Reflection.Obfuscation(Exclude = true)] RxList<TriggerDef> triggers) : base(id, name, intents, triggers) { }
        public static TargetGroup Create() => new();
    }
}
