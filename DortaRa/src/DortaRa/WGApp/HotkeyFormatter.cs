using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DortaRa.I18N;
using PInvoke;

namespace DortaRa.WGApp
{
    /// <summary>
    /// System-wide hotkeys, each registered under a name, and the key combination of a key string
    /// or of keys recorded from the keyboard. The hotkeys arrive through a message-only window made
    /// on the thread of the first Register, whose message loop must run.
    /// </summary>
    public class HotkeyFormatter
    {
        /// <summary>
        /// The modifier flags of RegisterHotKey.
        /// </summary>
        [Flags]
        public enum KeyModifiers
        {
            None = 0,
            Alt = 1,
            Control = 2,
            Shift = 4,
            Win = 8
        }

        /// <summary>
        /// Modifiers held and the key pressed with them; Key is Keys.None when no other key was.
        /// </summary>
        public readonly record struct KeyCombo(KeyModifiers Modifiers, Keys Key)
        {
            /// <summary>
            /// Ctrl+Alt+P: the modifiers in that order and the key, their names translated.
            /// </summary>
            public override string ToString()
            {
                var parts = new List<string>(5);
                if ((Modifiers & KeyModifiers.Control) != 0) parts.Add(LangDict.Shared.Get(Keys.ControlKey.PrettyName()));
                if ((Modifiers & KeyModifiers.Alt) != 0) parts.Add(LangDict.Shared.Get(Keys.Menu.PrettyName()));
                if ((Modifiers & KeyModifiers.Shift) != 0) parts.Add(LangDict.Shared.Get(Keys.ShiftKey.PrettyName()));
                if ((Modifiers & KeyModifiers.Win) != 0) parts.Add(LangDict.Shared.Get(Keys.LWin.PrettyName()));
                if (Key != Keys.None) parts.Add(LangDict.Shared.Get(Key.PrettyName()));
                return string.Join("+", parts);
            }
        }

        public readonly record struct KeyComboEvent(string Id, KeyCombo Combo);

        const int WM_HOTKEY = 0x0312;
        const uint MOD_NOREPEAT = 0x4000;

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        Win32MsgWindow _window;
        int _lastId;
        readonly Dictionary<string, (int id, KeyCombo combo, Action<KeyComboEvent> handler)> _registered = new();

        /// <summary>
        /// Registers combo under id, replacing what id held before. A combo without a key is not
        /// registered. False when Windows refuses it, e.g. when another program holds it.
        /// </summary>
        public bool Register(string id, KeyCombo combo, Action<KeyComboEvent> handler)
        {
            Unregister(id);
            if (combo.Key == Keys.None)
            {
                return false;
            }

            _window ??= new Win32MsgWindow(OnMessage);
            var nativeId = ++_lastId;
            if (!RegisterHotKey(_window.Handle, nativeId, (uint)combo.Modifiers | MOD_NOREPEAT, (uint)(combo.Key & Keys.KeyCode)))
            {
                return false;
            }

            _registered[id] = (nativeId, combo, handler);
            return true;
        }

        public void Unregister(string id)
        {
            if (_registered.Remove(id, out var entry))
            {
                UnregisterHotKey(_window.Handle, entry.id);
            }
        }

        IntPtr OnMessage(Win32MsgWindow sender, User32.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            if ((int)msg == WM_HOTKEY)
            {
                foreach (var pair in _registered.Where(p => p.Value.id == (int)wParam).ToList())
                {
                    pair.Value.handler?.Invoke(new KeyComboEvent(pair.Key, pair.Value.combo));
                }

                return IntPtr.Zero;
            }

            return sender.DefWndProc(msg, wParam, lParam);
        }

        /// <summary>
        /// The combination of a parsed key string: the modifiers pressed, and the last other key
        /// pressed.
        /// </summary>
        public static KeyCombo FromKeys(List<InputSender.KeyInput> keys)
        {
            return Combine(keys.Select(k => (k.Key, k.IsDown)));
        }

        /// <summary>
        /// The combination of recorded keys (each a key and whether it went down), counted the same
        /// way as FromKeys.
        /// </summary>
        public static KeyCombo Format(List<(Keys key, bool isKeyDown)> keys)
        {
            return Combine(keys);
        }

        static KeyCombo Combine(IEnumerable<(Keys key, bool down)> keys)
        {
            var mods = KeyModifiers.None;
            var key = Keys.None;
            foreach (var (k, down) in keys)
            {
                if (!down)
                {
                    continue;
                }

                var mod = ModifierOf(k);
                if (mod != KeyModifiers.None)
                {
                    mods |= mod;
                }
                else if (k != Keys.Packet)
                {
                    key = k;
                }
            }

            return new KeyCombo(mods, key);
        }

        static KeyModifiers ModifierOf(Keys key)
        {
            switch (key & Keys.KeyCode)
            {
                case Keys.ControlKey: case Keys.LControlKey: case Keys.RControlKey: return KeyModifiers.Control;
                case Keys.Menu: case Keys.LMenu: case Keys.RMenu: return KeyModifiers.Alt;
                case Keys.ShiftKey: case Keys.LShiftKey: case Keys.RShiftKey: return KeyModifiers.Shift;
                case Keys.LWin: case Keys.RWin: return KeyModifiers.Win;
                default: return KeyModifiers.None;
            }
        }
    }
}
