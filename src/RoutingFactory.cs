/*
 * Supplies the router that decides where uploaded files are saved; each call returns a new
 * BreakpointFilePathRouting, so callers never share an instance.
 */
using BreakpointTransmission.Service.Routing;
using RouterInterface;

namespace BreakpointTransmission.Service {
    /// <summary>
    /// 上传文件路由器工厂
    /// </summary>
    public static class RoutingFactory {
        /// <summary>
        /// 获取上传文件路由器，默认为BreakpointFilePathRouting
        /// </summary>
        public static IHttpUploadFilePathRouting GetHttpUploadFilePathRouting() {
            return new BreakpointFilePathRouting();
        }
    }
}
