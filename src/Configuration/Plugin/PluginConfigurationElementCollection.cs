/*
 * Collection behind the plugins element; it creates a PluginConfigurationElement for each entry
 * and keys each one by its Name.
 */
using System;
using System.Configuration;

namespace BreakpointTransmission.Service.Configuration.Plugin {
    [Serializable]
    public class PluginConfigurationElementCollection:ConfigurationElementCollection {

        protected override ConfigurationElement CreateNewElement() {
            return new PluginConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element) {
            return ((PluginConfigurationElement)element).Name;
        }
    }
}
