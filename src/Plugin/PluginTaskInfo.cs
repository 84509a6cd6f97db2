/*
 * Carries one plugin call: the callback id, action name and argument string, fixed at
 * construction, plus a V8 context that can be replaced later.
 */
using Xilium.CefGlue;

namespace GaldaVex.Plugin {

    public class PluginTaskInfo {
        public string CallbackID { get; private set; }
        public string Action { get; private set; }
        public CefV8Context Context { get; set; }
        public string Args { get; private set; }
        public PluginTaskInfo(string callbackID, string action,CefV8Context context, string args) {
            this.CallbackID = callbackID;
            this.Action = action;
            this.Context = context;
            this.Args = args;
        }
    }
}
