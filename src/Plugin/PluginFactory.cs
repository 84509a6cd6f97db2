/*
 * Creates plugins by short name and caches each in a shared static dictionary, so later calls with
 * that name return the same instance.
 */
using System;
using System.Collections.Generic;

namespace GaldaVex.Plugin {
    public static class PluginFactory {

        private static readonly string NamespacePrefix = "GaldaVex.Plugin.";

        private static Dictionary<string, PluginBase> Plugins = new Dictionary<string, PluginBase>();

    	public static PluginBase Create(string name){

    		if(string.IsNullOrEmpty(name)){
    			return null;
    		}

            if (!Plugins.ContainsKey(name))
            {
                // For example, "Foo" resolves "GaldaVex.Plugin.Foo"; names that fail to resolve
                // are not cached and are looked up again.
                var type = Type.GetType(NamespacePrefix + name);
                if (type == null)
                {
                    return null;
                }

                // A type that is not a PluginBase yields null here, and that null is cached for
                // the name.
                Plugins[name] = Activator.CreateInstance(type) as PluginBase;
            }
            return Plugins[name];
        }
    }
}
