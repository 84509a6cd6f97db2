/*
 * Shows JavaScript alert, confirm and before-unload dialogs as modal Windows Forms message boxes.
 * Confirm and before-unload results go back through the CEF callback, while alerts and prompts are
 * suppressed.
 */
using System.Windows.Forms;
using Xilium.CefGlue;

namespace GaldaVex.Browser.Local {
	class JSDialogHandler:CefJSDialogHandler{

		protected override bool OnJSDialog(CefBrowser browser, string originUrl, string acceptLang, CefJSDialogType dialogType, string message_text, string default_prompt_text, CefJSDialogCallback callback, out bool suppress_message){
            switch (dialogType)
			{
                case CefJSDialogType.Alert:
					MessageBox.Show(message_text, "系统提示");
					suppress_message = true;
                    // With suppress_message set, returning false tells CEF to drop the dialog,
                    // since the message box has already been shown.
                    return false;

				case CefJSDialogType.Confirm:
					DialogResult r = MessageBox.Show(message_text, "系统提示", MessageBoxButtons.YesNo);
					if (r == DialogResult.Yes){
						callback.Continue(true, string.Empty);
						suppress_message = false;
						// Returning true tells CEF that the callback carries the result, which is
						// why both branches call Continue first.
						return true;
					}else{
						callback.Continue( false,string.Empty);
						suppress_message = false;
						return true;
					}

				case CefJSDialogType.Prompt:
					// Prompts whose default text starts with "gap:" are suppressed silently; any
					// other prompt shows a notice and is then suppressed too.
					if (!default_prompt_text.StartsWith("gap:"))
					{
						MessageBox.Show("系统不支持prompt形式的提示框", "系统提示");
					}
					break;
			}
            suppress_message = true;
            return false;
		}

		protected override bool OnBeforeUnloadDialog(CefBrowser browser, string messageText, bool isReload, CefJSDialogCallback callback){
			var r=MessageBox.Show(messageText, "系统提示",MessageBoxButtons.OKCancel)==DialogResult.OK;
			callback.Continue(r, "");
			return true;
		}

		protected override void OnResetDialogState(CefBrowser browser){
		}

		protected override void OnDialogClosed(CefBrowser browser){
		}
	}
}
