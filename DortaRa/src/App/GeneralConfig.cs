/*
 * The built-in General gesture group, at level 10, the lowest level among the targets shown.
 * Create gives it a fresh id, empty lists and the name General.
 */
using System;
using Recognition;
using DortaRa.RxEx;
using DortaRa.WGCore;

namespace App
{
    internal sealed class GeneralConfig : GestureGroup
    {
        public override int Level() => 10;
        public override bool IsBuiltInTarget() => true;

        private GeneralConfig(){}
        public GeneralConfig([System.Reflection.Obfuscation(Exclude = true)] Guid id, [System.Reflection.Obfuscation(Exclude = true)] string name, [System.Reflection.Obfuscation(Exclude = true)] RxList<GestureIntent> intents, [System.Reflection.Obfuscation(Exclude = true)] RxList<TriggerDef> triggers) : base(id,name,intents,triggers){ }

        /// <summary>
        /// The private constructor runs the base default, which sets Name to an empty string before
        /// this initializer replaces it.
        /// </summary>
        public static GeneralConfig Create() => new (){ Name = { Value = "General"}};
    }
}
