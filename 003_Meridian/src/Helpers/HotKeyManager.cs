/*
 * Owns the hotkeys of one window and turns media keys into player commands. The constructor
 * registers seven keys with no modifier against the given handle. Each key becomes a HotKey whose
 * HotKeyPressed event is routed to the private HotKeyPressed handler, which calls App.ViewModel or
 * toggles the main window. Callers can add a key with their own action, look a key up by key and
 * modifier, or remove one. Dispose unsubscribes and disposes every HotKey and empties the list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Meridian.Enums;

namespace Meridian.Helpers
{
    using System;
    using System.Windows.Forms;

    public class HotKeyManager : IDisposable
    {
        #region Fields (2)
        private readonly IntPtr handle;
        /// <summary>
        /// Created lazily by the first registration; the constructor's calls create it before any
        /// other method runs.
        /// </summary>
        private List<HotKey> hotKeys;

        #endregion

        public HotKeyManager(IntPtr handle)
        {
            this.handle = handle;
            RegisterHotkey(ModifierKeys.None, Keys.MediaPlayPause);
            RegisterHotkey(ModifierKeys.None, Keys.MediaNextTrack);
            RegisterHotkey(ModifierKeys.None, Keys.MediaPreviousTrack);
            RegisterHotkey(ModifierKeys.None, Keys.MediaStop);
            RegisterHotkey(ModifierKeys.None, Keys.Play);
            RegisterHotkey(ModifierKeys.None, Keys.Pause);
            RegisterHotkey(ModifierKeys.None, Keys.SelectMedia);
        }

        public void RegisterHotkey(ModifierKeys modifier, Keys key)
        {
            // Keys.None is never registered; the call returns without effect.
            if (key == Keys.None)
                return;
            if (hotKeys == null) hotKeys = new List<HotKey>();
            var hotKey = new HotKey(modifier, key, handle);
            hotKey.HotKeyPressed += HotKeyPressed;
            hotKeys.Add(hotKey);
        }

        /// <summary>
        /// Registers a combination whose presses go to the given action instead of the media
        /// handler.
        /// </summary>
        public void RegisterHotkey(ModifierKeys modifier, Keys key, Action<HotKey> action)
        {
            if (key == Keys.None)
                return;
            if (hotKeys == null) hotKeys = new List<HotKey>();
            var hotKey = new HotKey(modifier, key, handle);
            hotKey.HotKeyPressed += action;
            hotKeys.Add(hotKey);
        }

        public void UnregisterHotkey(ModifierKeys modifier, Keys key)
        {
            if (key == Keys.None)
                return;
            // Removes only the first match; the break right after Remove ends the foreach before
            // the changed list is enumerated again.
            foreach (var hotKey in hotKeys)
            {
                if (hotKey.Key == key && hotKey.KeyModifier == modifier)
                {
                    hotKey.HotKeyPressed -= HotKeyPressed;
                    hotKey.Dispose();
                    hotKeys.Remove(hotKey);
                    break;
                }
            }
        }

        public bool IsRegistered(ModifierKeys modifier, Keys key)
        {
            if (key == Keys.None)
                return false;
            foreach (var hotKey in hotKeys)
            {
                if (hotKey.Key == key && hotKey.KeyModifier == modifier)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Switches on Key alone and ignores the modifier.
        /// </summary>
        void HotKeyPressed(HotKey obj)
        {
            switch (obj.Key)
            {
                case Keys.MediaPlayPause:
                    App.ViewModel.PlayPause();
                    break;
                case Keys.MediaNextTrack:
                    App.ViewModel.PlayNextAudio();
                    break;
                case Keys.MediaPreviousTrack:
                    App.ViewModel.PlayPrevAudio();
                    break;
                case Keys.MediaStop:
                    App.ViewModel.Stop();
                    break;
                case Keys.Play:
                    // Play and Pause act only when they change the state, so pressing Play while
                    // already playing does nothing.
                    if (!App.ViewModel.IsPlaying) App.ViewModel.PlayPause();
                    break;
                case Keys.Pause:
                    if (App.ViewModel.IsPlaying) App.ViewModel.PlayPause();
                    break;
                case Keys.SelectMedia:
                    // SelectMedia cycles the main window: a minimized window is restored to
                    // normal, an active one is minimized, and an inactive one is shown and brought
                    // to the front.
                    if (System.Windows.Application.Current.MainWindow.WindowState == System.Windows.WindowState.Minimized)
                        System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Normal;
                    else if (System.Windows.Application.Current.MainWindow.IsActive)
                        System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized;
                    else
                    {
                        System.Windows.Application.Current.MainWindow.Show();
                        System.Windows.Application.Current.MainWindow.Activate();
                    }
                    break;
            }
        }

        public void Dispose()
        {
            // Each HotKey unregisters itself in Dispose before the list is cleared.
            foreach (var hotKey in hotKeys)
            {
                hotKey.HotKeyPressed -= HotKeyPressed;
                hotKey.Dispose();
            }
            hotKeys.Clear();
        }
    }
}
