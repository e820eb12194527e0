/*
 * Logging provider contract; it is disposable so a provider can release its output.
 */
using System;

namespace BreakpointTransmission.Service.Logging {
    public interface ILog:IDisposable {
        void Log(string mes);

        void Log(string format, params object[] args);
    }
}
