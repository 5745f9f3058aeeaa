/*
 * Base for pointer-button recognizers: subclasses raise Pressed, Moved and Released, whose
 * handlers a gesture recognizer attaches, and keep the active flag and anchor key that it reads
 * through GetIsActive and GetAnchor.
 */
using System;
using System.Collections.Generic;
using App;

namespace Recognition
{
    internal abstract class RecognizerBase
    {
        public System.EventHandler<GestureEventArgs> Pressed;
        public System.EventHandler<MouseMove> Moved;
        public System.EventHandler<StrokeEndEventArgs> Released;

        private bool isActive;
        private TypedId? anchor;

        public abstract void ApplyAnchor(TypedId? anchor);
        public abstract void Reset();

        public abstract void OnActiveChanged();

        public int GetStartDragTimeoutMs() => startDragTimeoutMs;
        public void SetStartDragTimeoutMs(int value) => startDragTimeoutMs = value;

        /// <summary>
        /// Returns the list itself, so changes made by callers affect this recognizer.
        /// </summary>
        public List<TypedId> GetTriggerKeys() => triggerKeys;

        public bool GetIsActive() => isActive;
        /// <summary>
        /// Only subclasses change the active flag and the anchor.
        /// </summary>
        protected void SetIsActive(bool value) => isActive = value;

        public TypedId? GetAnchor() => anchor;
        protected void SetAnchor(TypedId? value) => anchor = value;

        public int GetPointSpacing() => pointSpacing;
        public void SetPointSpacing(int value) => pointSpacing = value;

        private bool isEnabled = true;
        public bool GetIsEnabled() => isEnabled;
        /// <summary>
        /// OnActiveChanged runs only on a real change; setting the current value does nothing.
        /// </summary>
        public void SetIsEnabled(bool value)
        {
            if (value == isEnabled) return;
            isEnabled = value;
            OnActiveChanged();
        }
        /// <summary>
        /// One argument object per event is created with the recognizer and kept for subclasses to
        /// fill.
        /// </summary>
        protected GestureEventArgs PressedArgs = new GestureEventArgs();
        protected StrokeEndEventArgs ReleasedArgs = new StrokeEndEventArgs();
        protected MouseMove MovedArgs = new MouseMove();
        /// <summary>
        /// Defaults: a 250 ms start drag timeout and 20 units between recorded points.
        /// </summary>
        private int startDragTimeoutMs = 250;
        /// <summary>
        /// The 5 is only the initial capacity, not a limit.
        /// </summary>
        private readonly List<TypedId> triggerKeys = new List<TypedId>(5);
        private int pointSpacing = 20;
    }
}
