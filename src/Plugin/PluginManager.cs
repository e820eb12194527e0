/*
 * Composite handler that forwards Init, PreProcess and Process to every loaded plugin in load
 * order. BreakpointFileManager calls Init once at construction, PreProcess once before writing,
 * and Process after each written chunk.
 */
using System.Collections.Generic;
using BreakpointTransmission.Service.Configuration.Plugin;
using System.Web;
using BreakpointTransmission.Service.Entry;

namespace BreakpointTransmission.Service.Plugin {
    public class PluginManager:IBreakpointAcceptFileHandler {
        private List<IBreakpointAcceptFileHandler> m_Plugins = null;

        internal PluginManager() {
            m_Plugins = PluginFactory.Load();
        }

        public void Init(HttpContext context, RequestParameterEntry parameter) {
            foreach (var plugin in m_Plugins) {
                plugin.Init(context, parameter);
            }
        }

        public void PreProcess(BreakpointEntry entry) {
            foreach(var plugin in m_Plugins) {
                plugin.PreProcess(entry);
            }
        }

        public void Process(byte[] buffer, long startPosition, int offset, int readSize) {

            // An exception from one plugin ends the loop, so later plugins miss that call, and the
            // exception reaches the manager's caller.
            foreach (var plugin in m_Plugins) {
                plugin.Process(buffer, startPosition, offset, readSize);
            }
        }
    }
}
