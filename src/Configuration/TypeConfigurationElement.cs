/*
 * Configuration element with a required type attribute, a type name that Logger and PluginFactory
 * resolve with Type.GetType.
 */
using System;
using System.Configuration;

namespace BreakpointTransmission.Service.Configuration {
    [Serializable]
    public class TypeConfigurationElement:ConfigurationElement {
        [ConfigurationProperty("type", IsRequired = true)]
        public string Type {
            get { return (string)base["type"]; }
            set { base["type"] = value; }
        }
    }
}
