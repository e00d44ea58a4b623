/*
 * Registers one system-wide key combination with Windows through user32 RegisterHotKey and raises
 * HotKeyPressed when it is pressed. The constructor registers first and then hooks
 * ComponentDispatcher.ThreadFilterMessage. That filter claims WM_HOTKEY messages whose wParam
 * equals this instance's id. Ids come from a static counter shared by all instances. Dispose, or
 * the finalizer if Dispose never runs, unregisters the id.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;

namespace Meridian.Helpers
{
    public class HotKey : IDisposable
    {
        #region Properties (2)

        public Keys Key { get; private set; }

        public ModifierKeys KeyModifier { get; private set; }

        #endregion

        private static int currentId;
        private static IntPtr windowHandle;
        public HotKey(ModifierKeys modifier, Keys key, IntPtr windowHandle)
        {
            KeyModifier = modifier;
            Key = key;
            // windowHandle is static, so this assignment applies to every instance, and Register
            // and Unregister use whichever handle was set last.
            HotKey.windowHandle = windowHandle;
            Register();
            ComponentDispatcher.ThreadFilterMessage += ComponentDispatcherThreadFilterMessage;
        }

        void ComponentDispatcherThreadFilterMessage(ref MSG msg, ref bool handled)
        {
            // A message already claimed by another filter, such as another HotKey, is left alone.
            if (handled)
                return;

            if (msg.message != Constants.WM_HOTKEY) return;
            if (msg.wParam != new IntPtr(id)) return;
            OnHotKeyPressed();
            handled = true;
        }

        public void Dispose()
        {
            Unregister();
            ComponentDispatcher.ThreadFilterMessage -= ComponentDispatcherThreadFilterMessage;
            // The hotkey is already unregistered here, so the finalizer does not need to run.
            GC.SuppressFinalize(this);
        }

        private int id;
        public bool Register()
        {
            // Each call takes a fresh id, so calling Register again replaces the id that
            // Unregister and the message filter use.
            id = System.Threading.Interlocked.Increment(ref currentId);
            bool registered;
            try
            {
                // RegisterHotKey returns false when Windows refuses, for example when the
                // combination is already taken; any exception also yields false.
                registered = RegisterHotKey(windowHandle, id, (int)KeyModifier, (int)Key);
            }
            catch (Exception ex)
            {
                registered = false;
            }
            return registered;
        }

        public void Unregister()
        {
            try
            {
                UnregisterHotKey(windowHandle, id);
            }
            catch (Exception ex)
            {
                // ignored
            }
        }

        ~HotKey()
        {
            Unregister();
        }

        public event Action<HotKey> HotKeyPressed;

        [DllImport("user32.dll")]
        static extern bool RegisterHotKey(IntPtr hWnd, int id, int mod, int key);
        [DllImport("user32.dll")]
        static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private void OnHotKeyPressed()
        {
            if (HotKeyPressed != null)
                HotKeyPressed(this);
        }
    }
}
