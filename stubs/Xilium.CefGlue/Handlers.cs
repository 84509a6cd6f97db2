// Stand-in for Xilium.CefGlue (CEF), written for GaldaVex: not the real library. The client, its
// handlers (all called on the UI thread, the render process handler on the renderer thread) and
// what they are handed: menus, key events, popup features, downloads, dialog callbacks.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace Xilium.CefGlue
{
    public abstract class CefClient
    {
        protected internal virtual CefContextMenuHandler GetContextMenuHandler() => null;

        protected internal virtual CefDialogHandler GetDialogHandler() => null;

        protected internal virtual CefDisplayHandler GetDisplayHandler() => null;

        protected internal virtual CefDownloadHandler GetDownloadHandler() => null;

        protected internal virtual CefJSDialogHandler GetJSDialogHandler() => null;

        protected internal virtual CefKeyboardHandler GetKeyboardHandler() => null;

        protected internal virtual CefLifeSpanHandler GetLifeSpanHandler() => null;

        protected internal virtual CefLoadHandler GetLoadHandler() => null;

        protected internal virtual CefRenderHandler GetRenderHandler() => null;

        protected internal virtual CefRequestHandler GetRequestHandler() => null;

        protected internal virtual CefFocusHandler GetFocusHandler() => null;

        protected internal virtual CefGeolocationHandler GetGeolocationHandler() => null;

        protected internal virtual bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message) => false;
    }

    public abstract class CefDialogHandler
    {
    }

    public abstract class CefRenderHandler
    {
    }

    public abstract class CefFocusHandler
    {
    }

    public abstract class CefGeolocationHandler
    {
    }

    public abstract class CefRenderProcessHandler
    {
        protected internal virtual void OnRenderThreadCreated(CefListValue extraInfo)
        {
        }

        protected internal virtual void OnWebKitInitialized()
        {
        }

        protected internal virtual void OnBrowserCreated(CefBrowser browser)
        {
        }

        protected internal virtual void OnBrowserDestroyed(CefBrowser browser)
        {
        }

        // Not called here: no page follows links.
        protected internal virtual bool OnBeforeNavigation(CefBrowser browser, CefFrame frame, CefRequest request, CefNavigationType navigationType, bool isRedirect) => false;

        protected internal virtual void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
        }

        protected internal virtual void OnContextReleased(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
        }

        // Not called here: no script runs.
        protected internal virtual void OnUncaughtException(CefBrowser browser, CefFrame frame, CefV8Context context, CefV8Exception exception, CefV8StackTrace stackTrace)
        {
        }

        protected internal virtual bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message) => false;
    }

    public abstract class CefDisplayHandler
    {
        protected internal virtual void OnAddressChange(CefBrowser browser, CefFrame frame, string url)
        {
        }

        protected internal virtual void OnStatusMessage(CefBrowser browser, string value)
        {
        }

        protected internal virtual void OnTitleChange(CefBrowser browser, string title)
        {
        }

        protected internal virtual bool OnTooltip(CefBrowser browser, string text) => false;
    }

    public abstract class CefLoadHandler
    {
        protected internal virtual void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward)
        {
        }

        protected internal virtual void OnLoadError(CefBrowser browser, CefFrame frame, CefErrorCode errorCode, string errorText, string failedUrl)
        {
        }
    }

    public abstract class CefRequestHandler
    {
        // True cancels the request.
        protected internal virtual bool OnBeforeResourceLoad(CefBrowser browser, CefFrame frame, CefRequest request) => false;

        // Not called here: the renderer does not end.
        protected internal virtual void OnRenderProcessTerminated(CefBrowser browser, CefTerminationStatus status)
        {
        }
    }

    public enum CefTerminationStatus { AbnormalTermination, ProcessWasKilled, ProcessCrashed }

    public abstract class CefLifeSpanHandler
    {
        // True cancels the popup.
        protected internal virtual bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl, string targetFrameName, CefPopupFeatures popupFeatures, CefWindowInfo windowInfo, ref CefClient client, CefBrowserSettings settings, ref bool noJavascriptAccess) => false;

        protected internal virtual void OnAfterCreated(CefBrowser browser)
        {
        }

        // False lets the close go on.
        protected internal virtual bool DoClose(CefBrowser browser) => false;

        protected internal virtual void OnBeforeClose(CefBrowser browser)
        {
        }
    }

    // The place and size window.open asked for (left, top, width, height); null where not.
    public sealed class CefPopupFeatures
    {
        internal CefPopupFeatures(string features)
        {
            X = Feature(features, "left");
            Y = Feature(features, "top");
            Width = Feature(features, "width");
            Height = Feature(features, "height");
        }

        private static int? Feature(string features, string name)
        {
            var match = Regex.Match(features, @"\b" + name + @"\s*=\s*(-?\d+)", RegexOptions.IgnoreCase);
            return match.Success ? int.Parse(match.Groups[1].Value) : (int?)null;
        }

        public int? X { get; }
        public int? Y { get; }
        public int? Width { get; }
        public int? Height { get; }
    }

    public abstract class CefContextMenuHandler
    {
        protected internal virtual void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model)
        {
        }

        protected internal virtual bool OnContextMenuCommand(CefBrowser browser, CefFrame frame, CefContextMenuParams state, int commandId, CefEventFlags eventFlags) => false;

        protected internal virtual void OnContextMenuDismissed(CefBrowser browser, CefFrame frame)
        {
        }
    }

    [Flags]
    public enum CefContextMenuTypeFlags { None = 0, Page = 1, Frame = 2, Link = 4, Media = 8, Selection = 16, Editable = 32 }

    [Flags]
    public enum CefEventFlags { None = 0, ShiftDown = 2, ControlDown = 4, AltDown = 8 }

    public sealed class CefContextMenuParams
    {
        internal CefContextMenuParams(string selectionText)
        {
            SelectionText = selectionText ?? "";
            // Only Page is set, plus Selection when text is selected. This stub never sets Frame,
            // Link, Media or Editable, which CEF sets from what lies under the pointer.
            ContextMenuType = SelectionText.Length > 0 ? CefContextMenuTypeFlags.Page | CefContextMenuTypeFlags.Selection : CefContextMenuTypeFlags.Page;
        }

        public CefContextMenuTypeFlags ContextMenuType { get; }
        public string SelectionText { get; }
    }

    // A context menu's items; a separator's command id is -1.
    public sealed class CefMenuModel
    {
        private readonly List<Tuple<int, string>> _items = new List<Tuple<int, string>>();
        private readonly List<int> _disabled = new List<int>();

        internal CefMenuModel()
        {
        }

        public int Count => _items.Count;

        public bool Clear()
        {
            _items.Clear();
            _disabled.Clear();
            return true;
        }

        public bool AddItem(int commandId, string label)
        {
            _items.Add(Tuple.Create(commandId, label));
            return true;
        }

        public bool AddSeparator() => AddItem(-1, "");

        /// <summary>
        /// This always returns true and keeps the id even when no item has it yet, so an item added
        /// later under that id starts out disabled. CEF changes only an item already in the menu
        /// and returns false when no item has the id.
        /// </summary>
        public bool SetEnabled(int commandId, bool enabled)
        {
            _disabled.Remove(commandId);
            if (!enabled)
                _disabled.Add(commandId);
            return true;
        }

        /// <summary>
        /// An index out of range throws here, whereas CEF gives -1 for the command id and an empty
        /// string for the label.
        /// </summary>
        public int GetCommandIdAt(int index) => _items[index].Item1;

        public string GetLabelAt(int index) => _items[index].Item2;

        public bool IsEnabled(int commandId) => commandId != -1 && _items.Exists(i => i.Item1 == commandId) && !_disabled.Contains(commandId);
    }

    public abstract class CefKeyboardHandler
    {
        // True takes the key; otherwise OnKeyEvent follows.
        protected internal virtual bool OnPreKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, IntPtr os_event, out bool isKeyboardShortcut)
        {
            isKeyboardShortcut = false;
            return false;
        }

        protected internal virtual bool OnKeyEvent(CefBrowser browser, CefKeyEvent keyEvent, IntPtr osEvent) => false;
    }

    public enum CefKeyEventType { RawKeyDown, KeyDown, KeyUp, Char }

    public sealed class CefKeyEvent
    {
        public CefKeyEventType EventType { get; set; }
        public CefEventFlags Modifiers { get; set; }
        public int WindowsKeyCode { get; set; }
    }

    public abstract class CefDownloadHandler
    {
        protected internal virtual void OnBeforeDownload(CefBrowser browser, CefDownloadItem downloadItem, string suggestedName, CefBeforeDownloadCallback callback)
        {
        }

        protected internal virtual void OnDownloadUpdated(CefBrowser browser, CefDownloadItem downloadItem, CefDownloadItemCallback callback)
        {
        }
    }

    // A download announced to the handler; the stand-in fetches none of it.
    public sealed class CefDownloadItem
    {
        internal CefDownloadItem(string url)
        {
            Url = url;
        }

        /// <summary>
        /// This is fixed at true in this stub. In CefGlue it reports whether the native object
        /// behind the item is still usable.
        /// </summary>
        public bool IsValid => true;
        public bool IsCanceled { get; internal set; }
        public string Url { get; }
    }

    public sealed class CefBeforeDownloadCallback
    {
        internal CefBeforeDownloadCallback()
        {
        }

        /// <summary>
        /// An empty body: nothing is saved and no save dialog shows. CEF starts writing the
        /// download to downloadPath, or asks the user where to save it when showDialog is true.
        /// </summary>
        public void Continue(string downloadPath, bool showDialog)
        {
        }
    }

    public sealed class CefDownloadItemCallback
    {
        private readonly CefDownloadItem _item;

        internal CefDownloadItemCallback(CefDownloadItem item)
        {
            _item = item;
        }

        public void Cancel()
        {
            // Only the flag is set here, whereas CEF stops the transfer itself.
            _item.IsCanceled = true;
        }
    }

    public abstract class CefJSDialogHandler
    {
        // True: the answer comes through the callback. False: dismissed (no dialog of CEF's own here).
        protected internal virtual bool OnJSDialog(CefBrowser browser, string originUrl, string acceptLang, CefJSDialogType dialogType, string message_text, string default_prompt_text, CefJSDialogCallback callback, out bool suppress_message)
        {
            suppress_message = false;
            return false;
        }

        // Not called here: no page has an unload handler.
        protected internal virtual bool OnBeforeUnloadDialog(CefBrowser browser, string messageText, bool isReload, CefJSDialogCallback callback) => false;

        protected internal virtual void OnResetDialogState(CefBrowser browser)
        {
        }

        protected internal virtual void OnDialogClosed(CefBrowser browser)
        {
        }
    }

    public enum CefJSDialogType { Alert, Confirm, Prompt }

    public sealed class CefJSDialogCallback
    {
        internal readonly ManualResetEvent Done = new ManualResetEvent(false);
        internal bool Success;
        internal string UserInput;

        internal CefJSDialogCallback()
        {
        }

        public void Continue(bool success, string userInput)
        {
            Success = success;
            UserInput = userInput;
            Done.Set();
        }
    }
}
