/*
 * Default routing for uploads: the final path is the Uploads folder under the application base
 * directory, then the identity header as a folder, then the file name header. A request whose
 * identity or name would lead out of those folders is refused with 403.
 */
using System;
using System.Web;
using System.IO;
using BreakpointTransmission.Service.Entry;
using RouterInterface;

namespace BreakpointTransmission.Service.Routing {
    /// <summary>
    /// 断点上传文件路由器默认实现
    /// </summary>
    public class BreakpointFilePathRouting : IHttpUploadFilePathRouting {

        public string GetUploadFilePath(HttpContext context) {
            RequestParameterEntry parameter = new RequestParameterEntry(context);

            string fileName = parameter.FileName;
            string identity = parameter.Identity;
            //最终文件路径在断点服务器的Uploads文件夹的每个标记文件夹内
            //断点服务器请确保Uploads文件夹的服务器写入权限
            string uploadsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uploads");
            string identityPath = Path.Combine(uploadsPath, identity);
            string filePath = Path.Combine(identityPath, fileName);

            // Both levels are checked, so a name like ..\x, or a rooted identity that Path.Combine
            // would place outside Uploads, is rejected.
            if (!IsWithin(uploadsPath, identityPath) || !IsWithin(identityPath, filePath)) {
                throw new HttpException(403, "invalid file path.");
            }

            return filePath;
        }

        private static bool IsWithin(string basePath, string path) {
            string root = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator appended to the root stops a sibling such as Uploads2 from passing as
            // inside Uploads; the comparison ignores case.
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
