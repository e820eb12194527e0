/*
 * Entry point for resumable uploads: a HEAD request reports how far an upload has got, and a POST
 * request streams a chunk through BreakpointFileManager and reports the new state. Both answers
 * use the same three response headers (current position, existence flag, file size), so a client
 * can send HEAD first and then POST from the returned position. Errors become status codes instead
 * of propagating.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using BreakpointTransmission.Service.Logging;

namespace BreakpointTransmission.Service {
    /// <summary>
    /// 分段上传入处理
    /// </summary>
    public class BreakpointAcceptFileHandler : IHttpHandler {

        /// <summary>
        /// 处理上传请求
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context) {
            try{
                // Method names are compared upper-cased; any method other than HEAD or POST gets
                // no headers or body from this handler.
                if ("HEAD".Equals(context.Request.HttpMethod.ToUpper())) {
                    ProcessHeadRequest(context);
                } else if ("POST".Equals(context.Request.HttpMethod.ToUpper())) {
                    ProcessPostRequest(context);
                }
            }catch(HttpException ex) {
                // HttpException carries its own status, such as the 403 thrown for a missing file
                // name or for an existing file under forced upload.
                context.Response.StatusCode = ex.GetHttpCode();
            }catch(Exception ex) {
                Logger.Log(ex.ToString());
                context.Response.StatusCode = 500;
            }
        }

        public bool IsReusable {
            get { return false; }
        }

        /// <summary>
        /// 处理HTTP HEAD请求
        /// </summary>
        /// <param name="context"></param>
        private void ProcessHeadRequest(HttpContext context) {
            Entry.BreakpointEntry entry = BreakpointFileManager.GetBlockInfo(context);

            long startPosition = 0;
            long fileSize = 0;
            int fileExists = -1;

            string filePath;
            string mainFilePath;
            string attachFilePath;

            BreakpointFileManager.GetFilePath(context, out filePath, out mainFilePath, out attachFilePath);

            //正在上传中，并且未上传完成
            //断点续传
            if (entry != null && entry.Block != null && entry.File != null) {
                // A breakpoint record with both parts means an upload is under way: report its
                // saved position and recorded size, with flag 2 if the final file already exists,
                // otherwise 0.
                startPosition = entry.Block.CurrentPosition;
                fileSize = entry.File.FileSize;
                if (System.IO.File.Exists(filePath)) {
                    fileExists = 2;
                } else {
                    fileExists = 0;
                }
            } else {
                // Without a record only the final file can be checked: flag 1 with its actual
                // length if it exists, else -1 with position and size left at 0.
                if (System.IO.File.Exists(filePath)) {
                    fileExists = 1;
                    System.IO.FileInfo file = new System.IO.FileInfo(filePath);
                    fileSize = file.Length;
                } else {
                    fileExists = -1;
                }
            }

            //上传进度&文件存在状态
            context.Response.AddHeader(Const.Response_Parameter_CurrentPosition, startPosition.ToString());
            context.Response.AddHeader(Const.Response_Parameter_FileExsits, fileExists.ToString());
            context.Response.AddHeader(Const.Response_Parameter_FileSize, fileSize.ToString());
        }

        /// <summary>
        /// 处理HTTP POST请求
        /// </summary>
        /// <param name="context"></param>
        private void ProcessPostRequest(HttpContext context) {
            //使用文件管理器处理
            BreakpointFileManager manager = new BreakpointFileManager(context);
            manager.Process();

            var entry = manager.GetBlockInfo();

            //上传进度&文件存在状态
            context.Response.AddHeader(Const.Response_Parameter_CurrentPosition, entry.Block.CurrentPosition.ToString());
            // The flag is 1 once the written position reaches the block end, e.g. 1048576 of
            // 1048576, otherwise 0; the entry is a copy taken after Process.
            context.Response.AddHeader(Const.Response_Parameter_FileExsits, entry.Block.CurrentPosition == entry.Block.EndPosition ? "1" : "0");
            context.Response.AddHeader(Const.Response_Parameter_FileSize, entry.File.FileSize.ToString());

            context.Response.Write("OK");
        }
    }
}
