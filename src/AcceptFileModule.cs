/*
 * HTTP module that takes over every request at BeginRequest: it runs a fresh
 * BreakpointAcceptFileHandler on the context, then calls CompleteRequest so the rest of the
 * ASP.NET pipeline is skipped.
 */
using System;
using System.Web;

namespace BreakpointTransmission.Service {

    public class AcceptFileModule : IHttpModule{

        public void Dispose() {
            
        }

        public void Init(HttpApplication context) {
            context.BeginRequest += context_BeginRequest;
        }

        void context_BeginRequest(object sender, EventArgs e) {
            HttpApplication app = (HttpApplication)sender;
            HttpContext context = app.Context;

            IHttpHandler handler = new BreakpointAcceptFileHandler();
            handler.ProcessRequest(context);
            app.CompleteRequest();
        }
    }
}
