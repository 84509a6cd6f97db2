/*
 * Pairs a reflected plugin method with whether it should run asynchronously, deciding this once at
 * construction.
 */
using System;
using System.Reflection;
using Xilium.CefGlue;

namespace GaldaVex.Plugin {

    internal class PluginMethodInfo {
        public MethodInfo Method { get; private set; }
        public bool Async { get; private set; }

        public PluginMethodInfo(MethodInfo method) {
            Method = method;

            // A null method is kept and treated as synchronous.
            if (method == null) {
                this.Async = false;
                return;
            }

            // An explicit AsyncAttribute overrides the return-type rule in either direction.
            AsyncAttribute attr = System.Attribute.GetCustomAttribute(method, typeof(AsyncAttribute)) as AsyncAttribute;
            if (attr != null) {
                this.Async = attr.Async;
            } else {
                this.Async = (method.ReturnType == typeof(CefV8Value)); // 未标记注解且返回值为CefV8Value的默认为异步方法
            }
        }
    }
}
