/*
 * Abstract base for application targets, which are gesture groups at level 1000. Instances come
 * only from the static factory, so factory must be assigned before Create is called.
 */
using System;
using Recognition;
using DortaRa.RxEx;
using DortaRa.WGCore;

namespace App
{
    internal abstract class AppTarget : GestureGroup
    {
        /// <summary>
        /// Create forwards to this delegate, so calling Create while it is still unset throws a
        /// NullReferenceException.
        /// </summary>
        public static Func<string, string?, AppTarget> factory = null!;
        public static AppTarget Create(string filePath, string? name = null) => factory(filePath, name);

        public abstract void Attach(AppTarget other);
        public override int Level() => 1000;

        protected AppTarget(){ }
        protected AppTarget([System.Reflection.Obfuscation(Exclude = true)] Guid id, [System.Reflection.Obfuscation(Exclude = true)] string name, [System.Reflection.Obfuscation(Exclude = true)] RxList<GestureIntent> intents, [System.Reflection.Obfuscation(Exclude = true)] RxList<TriggerDef> triggers) : base(id, name, intents, triggers){}
    }
}
