/*
 * Adds F5 handling to the browser: a plain F5 reloads the page, and Ctrl+F5 reloads it while
 * bypassing the cache.
 */
using Xilium.CefGlue;
using Xilium.CefGlue.Interop;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace GaldaVex.Browser.Remote
{
    internal class KeyboardHandler:CefKeyboardHandler
    {
        public KeyboardHandler()
        {}

        protected override bool OnKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, System.IntPtr osEvent)
        {
            // Only the RawKeyDown event counts, so one press triggers one reload; loading in
            // progress is stopped first.
            if (keyEvent.WindowsKeyCode == (int)Keys.F5 && keyEvent.EventType == CefKeyEventType.RawKeyDown)
            {
                browser.StopLoad();
                if (keyEvent.Modifiers.HasFlag(CefEventFlags.ControlDown))
                {
                    browser.ReloadIgnoreCache();
                }
                else
                {
                    browser.Reload();
                }
                // Returning true marks the key as handled; all other keys return false and go
                // through normal processing.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing before dispatch and never marks a key as a shortcut.
        /// </summary>
        protected override bool OnPreKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, System.IntPtr os_event, out bool isKeyboardShortcut)
        {
            isKeyboardShortcut = false;
            return false;
        }
    }
}
