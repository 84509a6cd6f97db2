/*
 * Keyboard handler that turns an F5 key-down into stop-and-reload and reports every other key
 * event as handled.
 */
using System;
using Xilium.CefGlue;

namespace GaldaVex.Browser.Local {
	class KeyboardHandler:CefKeyboardHandler{

		protected override bool OnKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, IntPtr osEvent){

			return true;
		}

		protected override bool OnPreKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, IntPtr os_event, out bool isKeyboardShortcut){
			isKeyboardShortcut=false;
			// Only the raw key-down of F5 matches, and returning true consumes it before the page
			// sees it.
			if(keyEvent.WindowsKeyCode==Convert.ToInt32(ConsoleKey.F5) && keyEvent.EventType == CefKeyEventType.RawKeyDown){

				browser.StopLoad();
				browser.Reload();
				return true;
			}
			return false;
		}
	}
}
