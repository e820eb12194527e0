/*
 * One configured plugin: a required name that keys the plugin collection, plus the type name
 * inherited from TypeConfigurationElement.
 */
using System;
using System.Configuration;

namespace BreakpointTransmission.Service.Configuration.Plugin {
    [Serializable]
    public class PluginConfigurationElement:TypeConfigurationElement {
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name {
            get { return (string)base["name"]; }
            set { base["name"] = value; }
        }
    }
}
