using System.Web;

namespace RouterInterface {
    /// <summary>
    /// 断点上传文件路由器
    /// </summary>
    public interface IHttpUploadFilePathRouting {
        /// <summary>
        /// 获取上传文件的最终保存路径
        /// </summary>
        /// <param name="context"></param>
        string GetUploadFilePath(HttpContext context);
    }
}
