/*
 * Bundles the callbacks the settings page can raise as plain delegate fields; any that the page's
 * owner leaves unassigned stays null, so whoever raises one has to check first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace TelroTra {
    /// <summary>The actions the settings page calls back into.</summary>
    public class SettingsHooks {
        public Action LayersChanged;
        public Action OpacityChanged;
        public Action ChangeKeys;
        public Action CheckForUpdates;
        public Action WhatsNew;
        public Action Relink;
        public Action Guide;
        public Action VoiceChanged;
        public Action VoicePage;
        public Action<bool> GuideLineChanged;
        public Action<string, bool> WindowChanged;
    }
}
