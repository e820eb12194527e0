/*
 * Maps the configuration section named "breakpoint": a plugins list whose items are "plugin"
 * elements, and a logProvider element naming a logging type. ConfigurationHelper reads the section
 * once in its static constructor; the property is null when the section is absent, and Logger and
 * PluginFactory check for that.
 */
using System;
using System.Configuration;
using BreakpointTransmission.Service.Configuration.Plugin;

namespace BreakpointTransmission.Service.Configuration {
    [Serializable]
    public class BreakpointConfigurationSection:ConfigurationSection {
        [ConfigurationProperty("plugins")]
        [ConfigurationCollection(typeof(PluginConfigurationElement), AddItemName = "plugin")]
        public PluginConfigurationElementCollection Plugins {
            get { return (PluginConfigurationElementCollection)base["plugins"]; }
            set { base["plugins"] = value; }
        }

        [ConfigurationProperty("logProvider")]
        public TypeConfigurationElement LoggingProviderConfiguration {
            get { return (TypeConfigurationElement)base["logProvider"]; }
            set { base["logProvider"] = value; }
        }
    }

    public static class ConfigurationHelper {

        static ConfigurationHelper() {
            BreakpointConfigurationSection setting = (BreakpointConfigurationSection)ConfigurationManager.GetSection("breakpoint");
            BreakpointConfiguration = setting;
        }

        public static BreakpointConfigurationSection BreakpointConfiguration { get; private set; }
    }
}
