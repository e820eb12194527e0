/*
 * Static front for logging whose provider is chosen once, when the class is first used: the type
 * named in logProvider if it is set and implements ILog, otherwise a TextLogger.
 */
using System;
using BreakpointTransmission.Service.Configuration;

namespace BreakpointTransmission.Service.Logging {
    public static class Logger {
        static ILog m_LogProvider;
        static Logger() {
            BreakpointConfigurationSection configuration = ConfigurationHelper.BreakpointConfiguration;
            TypeConfigurationElement providerConfiguration = configuration != null ? configuration.LoggingProviderConfiguration : null;
            ILog provider = null;

            //加载自定义日志插件
            if (providerConfiguration != null && !string.IsNullOrEmpty(providerConfiguration.Type)) {
                Type type = Type.GetType(providerConfiguration.Type);
                // A type that doesn't implement ILog yields null through the as cast, so it also
                // falls back to TextLogger.
                provider =  Activator.CreateInstance(type) as ILog;
            }

            if (provider == null) {
                //默认为文本日志
                provider = new TextLogger();
            }

            m_LogProvider = provider;
        }

        public static void Log(string mes) {
            m_LogProvider.Log(mes);
        }

        public static void Log(string format, params object[] args) {
            m_LogProvider.Log(format, args);
        }
    }
}
