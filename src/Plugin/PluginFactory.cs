/*
 * Turns the configured plugins list into handler instances. The collection is captured once in the
 * static constructor, and each Load call creates new instances in configuration order, so every
 * BreakpointFileManager gets its own set through its PluginManager.
 */
using System;
using System.Collections.Generic;
using BreakpointTransmission.Service.Configuration.Plugin;
using BreakpointTransmission.Service.Configuration;

namespace BreakpointTransmission.Service.Plugin {
    public static class PluginFactory {

        static PluginConfigurationElementCollection m_PluginCollection;
        static PluginFactory() {
            if (ConfigurationHelper.BreakpointConfiguration != null && ConfigurationHelper.BreakpointConfiguration.Plugins != null) {
                m_PluginCollection = ConfigurationHelper.BreakpointConfiguration.Plugins;
            }
        }

        public static List<IBreakpointAcceptFileHandler> Load() {
            List<IBreakpointAcceptFileHandler> result = new List<IBreakpointAcceptFileHandler>();

            // With no breakpoint section or no plugins element the list is empty, and uploads run
            // without plugins.
            if (m_PluginCollection == null) {
                return result;
            }

            foreach (PluginConfigurationElement plugin in m_PluginCollection) {
                Type type = Type.GetType(plugin.Type);
                // Types that don't implement IBreakpointAcceptFileHandler are skipped silently.
                IBreakpointAcceptFileHandler instance = Activator.CreateInstance(type) as IBreakpointAcceptFileHandler;
                if (instance != null) {
                    result.Add(instance);
                }
            }

            return result;
        }
    }
}
