/*
 * Marks a plugin method to state explicitly whether it runs asynchronously; PluginMethodInfo
 * prefers it to its return-type default.
 */
using System;

namespace GaldaVex.Plugin {
    /// <summary>
    /// Plugin方法属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    internal sealed class AsyncAttribute : Attribute {
        
        public bool Async { get; private set; }

        public AsyncAttribute(bool async) {
            this.Async = async;
        }
    }
}
