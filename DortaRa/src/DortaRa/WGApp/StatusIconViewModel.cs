/*
 * Status icon view model that mirrors the host's enabled state into Enabled and into a localized
 * toggle label for each value IsEnabled emits. It also exposes the debug flag and a pause/resume
 * hotkey text that notifies on change.
 */
using System;
using System.ComponentModel;
using App;
using Recognition;
using DortaRa.I18N;

namespace DortaRa.WGApp
{
    class StatusIconViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private readonly bool _debug;
        public bool IsDebugMode => _debug;
        public bool IsNonDebugMode => !IsDebugMode;

        private string? _hotKey;
        public string? PauseResumeHotkey
        {
            set
            {
                _hotKey = value;
                PropertyChanged?.Invoke(this, new(nameof(PauseResumeHotkey)));
            }
            get => _hotKey;
        }

        public bool Enabled { set; get; } = false;

        public string? ToggleWGestures { set; get; } = null;

        /// <summary>
        /// Rebuilt on every read, and it never raises PropertyChanged.
        /// </summary>
        public string? Info => $"{AppEnvironment.GetAppName()}\t\tInputAheadCount={AppEnvironment.GetAppVersion()}";

        public StatusIconViewModel(AppHost host, bool debug)
        {
            _debug = debug;
            host.IsEnabled.Subscribe(e =>
            {
                Enabled = e;
                // The label names the opposite action: while enabled, it uses the
                // disable.wgestures entry.
                ToggleWGestures = LangDict.Shared.Get(e? "disable.wgestures": "enable.wgestures");
                // Notifications are raised here, after both values are set, because neither the
                // Enabled setter nor the ToggleWGestures setter raises one.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToggleWGestures)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
            });
        }
    }
}
