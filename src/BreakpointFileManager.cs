/*
 * Receives one upload request and writes its body into a preallocated working file, keeping
 * progress in an XML breakpoint record so a later request can resume. The constructor routes the
 * final, working (.main) and record (.breakpoint) paths, loads or resets the record and
 * initializes plugins. Process then streams the body in, calling plugins before and after writes,
 * and saves the record even when writing fails. Once the position reaches the block end, the
 * working file is moved to the final path in the background. Static helpers give HEAD requests the
 * same paths and record without a manager.
 */
using System;
using System.Text;
using System.Web;
using BreakpointTransmission.Service.Plugin;
using BreakpointTransmission.Service.Entry;
using BreakpointTransmission.Service.Logging;
using System.IO;
using System.IO.Compression;
using System.Web.Configuration;
using RouterInterface;
using System.Runtime.Remoting.Messaging;

namespace BreakpointTransmission.Service {
    /// <summary>
    /// 上传文件管理
    /// 提供断点续传支持
    /// </summary>
    public sealed class BreakpointFileManager {
        /// <summary>
        /// 上传文件保存路径
        /// </summary>
        private string m_FilePath;
        private HttpContext m_Context;
        private string m_MainFilePath;
        private string m_AttachFilePath;
        private BreakpointEntry m_BreakpointEntry;

        private HttpWorkerRequest m_Request;

        private RequestParameterEntry m_RequestParameter;

        private long m_RequestContentLength = 0;

        /// <summary>
        /// Set when the stored working file no longer matches the request, so Process discards it
        /// and starts again at 0.
        /// </summary>
        private bool m_IsDeleteMainFile = false;

        /// <summary>
        /// 插件
        /// </summary>
        private IBreakpointAcceptFileHandler m_PluginManager = new PluginManager();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="context"></param>
        public BreakpointFileManager(HttpContext context) {
            m_Context = context ?? throw new ArgumentNullException("context");
            Init();
            m_PluginManager.Init(context, m_RequestParameter);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void Init() {
            //获取一个HttpWorkerRequest对象，用于底层处理基于流的请求数据
            m_Request = (HttpWorkerRequest)((IServiceProvider)m_Context).GetService(typeof(HttpWorkerRequest));
            m_RequestParameter = new RequestParameterEntry(m_Context);
            //验证文件名称是否存在
            if (string.IsNullOrWhiteSpace(m_RequestParameter.FileName)) {
                // Without a file name no path can be routed; the handler turns this 403 into the
                // response status.
                throw new HttpException(403, "缺少必须的参数" + Const.Request_Parameter_FileName);
            }

            string mainFilePath;

            //获取文件保存路径
            GetFilePath(m_Context, out m_FilePath, out mainFilePath, out m_AttachFilePath);


            //获取断点信息
            m_BreakpointEntry = GetCurrentBreakpointEntry(m_AttachFilePath);
            //如果不存在断点信息，或者文件信息不存在
            //新建断点信息
            if (m_BreakpointEntry == null 
                || m_BreakpointEntry.File == null 
                || m_BreakpointEntry.Block==null) {
                // A missing or partial record is replaced by a fresh one whose empty block has
                // EndPosition 0, so any nonzero requested size forces the reset that follows.
                m_BreakpointEntry = new BreakpointEntry() {
                    File = new FileEntry() {
                        FileName = m_FilePath,
                        MainFileName = mainFilePath,
                        FileSize = m_RequestParameter.FileSize
                    },
                    Block = new BlockEntry()
                };
            }

            //验证请求的内容长度是否和服务器端记录一致，如果不一致则重置索引从0开始
            m_RequestContentLength = m_RequestParameter.FileSize;
            // The block is reset when the working file is gone or the requested size differs from
            // the recorded end. A record ending at 5000 with a request for 6000 restarts at 0 and
            // marks the old working file for deletion; a missing working file with a matching size
            // only resets the index.
            if ((!System.IO.File.Exists(m_BreakpointEntry.File.MainFileName))
                || m_RequestContentLength != m_BreakpointEntry.Block.EndPosition) {

                if (m_RequestContentLength != m_BreakpointEntry.Block.EndPosition) {
                    m_IsDeleteMainFile = true;
                }
                //重置索引
                BlockEntry blockEntry = new BlockEntry() {
                    CurrentPosition = 0,
                    Id = m_RequestParameter.Identity,
                    StartPosition = 0,
                    EndPosition = m_RequestContentLength
                };
                m_BreakpointEntry.Block = blockEntry;
            }

            //导出目标文件路径
            m_MainFilePath = m_BreakpointEntry.File.MainFileName;
        }

        /// <summary>
        /// 处理文件上传
        /// </summary>
        public void Process() {
            // Without a worker request the body can't be read, so nothing is written and the
            // record stays as loaded.
            if (m_Request == null) {
                return;
            }

            //如果不是文件上传，则退出
            if (!Utility.IsUploadData(m_Request.GetKnownRequestHeader(HttpWorkerRequest.HeaderContentType))) {
                // Only multipart/form-data content goes on; the body is then written byte for byte
                // without being parsed.
                return;
            }

            //验证是否有实体主体文件
            if (!m_Request.HasEntityBody() && m_Request.GetPreloadedEntityBody() == null) {
                return;
            }

            //强行上传，保存路径文件必须不存在
            if (m_RequestParameter.UploadType == 2 && System.IO.File.Exists(m_FilePath)) {
                // UploadType 2, also the default when the header is missing, refuses to overwrite
                // an existing final file.
                throw new HttpException(403, "file exists.");
            }

            //删除上传，删除已经存在的文件
            if (m_RequestParameter.UploadType == 1) {
                m_IsDeleteMainFile = true;
            }

            //如果需要重置索引，重置文件
            if (m_IsDeleteMainFile && System.IO.File.Exists(m_MainFilePath)) {
                System.IO.File.Delete(m_MainFilePath);
                m_BreakpointEntry.Block.CurrentPosition = 0;
            }

            //创建文件
            if (!System.IO.File.Exists(m_MainFilePath)) {
                try {
                    // If the folder is missing, the first create fails with
                    // DirectoryNotFoundException; the folder is made and the create retried.
                    System.IO.File.Create(m_MainFilePath).Close();
                } catch (DirectoryNotFoundException) {
                    string directoryPath = Path.GetDirectoryName(m_MainFilePath);
                    System.IO.Directory.CreateDirectory(directoryPath);
                    System.IO.File.Create(m_MainFilePath).Close();
                }

                //设置文件长度
                using (FileStream mainFileStream = new FileStream(m_MainFilePath,
                    FileMode.Create, FileAccess.Write, FileShare.Write, 51200)) {
                    // The working file is preallocated to the full declared size so each chunk can
                    // be written at its own offset.
                    mainFileStream.SetLength(m_RequestParameter.FileSize);
                }
            }

            BlockEntry block = m_BreakpointEntry.Block;

            //预处理
            m_PluginManager.PreProcess(GetBlockInfo());

            // Part of the body may already be buffered by the server. It is written first, and the
            // same array is then reused as the read buffer, sized to the preloaded length, or 8192
            // bytes when nothing was preloaded.
            byte[] data = m_Request.GetPreloadedEntityBody();
            int receiveSize = 0;
            int bufferSize = 8192;
            //接收文件内容
            if (block.CurrentPosition < block.EndPosition) {

                try {
                    //写文件流
                    using (BreakpointFileWriteStream mainFileStream = new BreakpointFileWriteStream(m_MainFilePath, block, bufferSize)) {

                        #region 预加载

                        if (data != null) {
                            // The stream's Write moves block.CurrentPosition forward itself, so
                            // CurrentPosition minus the chunk length is the chunk's start: writing
                            // 500 bytes from 1000 hands plugins position 1000.
                            mainFileStream.Write(data, 0, data.Length);

                            //后处理
                            m_PluginManager.Process(data, block.CurrentPosition - data.Length, 0, data.Length);
                            //更新索引
                            block.CurrentPosition = mainFileStream.Position;
                        } else {
                            data = new byte[bufferSize];
                        }
                        #endregion

                        #region 未预加载的数据

                        // Reading stops when the client disconnects, when the whole body was
                        // preloaded, or when a read returns 0 bytes.
                        while (m_Request.IsClientConnected()
                            && !m_Request.IsEntireEntityBodyIsPreloaded()) {
                            receiveSize = m_Request.ReadEntityBody(data, data.Length);

                            if (receiveSize == 0) {
                                break;
                            }

                            // A chunk that would pass EndPosition makes the stream throw
                            // EndOfStreamException before any of it is written.
                            mainFileStream.Write(data, 0, receiveSize);

                            //后处理
                            m_PluginManager.Process(data, block.CurrentPosition - receiveSize, 0, receiveSize);

                            //更新索引
                            block.CurrentPosition = mainFileStream.Position;
                        } 
                        #endregion
                    }
                } finally {
                    //更新断点文件
                    string attachContent = Utility.SerializeXml<BreakpointEntry>(m_BreakpointEntry);
                    // Runs even if writing throws, so the record keeps the position actually
                    // reached and the next request resumes there; the record file is overwritten
                    // as UTF-8.
                    using (StreamWriter sw = new StreamWriter(m_AttachFilePath, false, Encoding.UTF8)) {
                        sw.Write(attachContent);
                    }
                }
            }


            // A completed block, whether finished now or on an earlier request, triggers the move
            // to the final path.
            if (m_BreakpointEntry.Block.CurrentPosition == m_BreakpointEntry.Block.EndPosition) {
                //当上传完成时修改文件为完成文件
                DeleteTempFile();
            }
        }

        public IAsyncResult BeginProcess(AsyncCallback userCallback,object state) {
            Action action = new Action(Process);
            return action.BeginInvoke(userCallback, state);
        }

        public void EndProcess(IAsyncResult asyncResult) {
            if (asyncResult == null) {
                throw new ArgumentNullException("asyncResult");
            }
            if (asyncResult.AsyncWaitHandle != null) {
                try {
                    // Blocks until Process finishes, then EndInvoke rethrows any exception it
                    // raised; the wait handle is closed either way.
                    asyncResult.AsyncWaitHandle.WaitOne();
                    ((Action)((AsyncResult)asyncResult).AsyncDelegate).EndInvoke(asyncResult);
                } finally {
                    asyncResult.AsyncWaitHandle.Close();
                }
            }
        }

        /// <summary>
        /// 获取上传进度
        /// </summary>
        /// <returns></returns>
        public BreakpointEntry GetBlockInfo(){
            // Returns an XML round-trip copy, so callers such as the handler's header code can't
            // change the manager's live record.
            return Utility.DeepClone<BreakpointEntry>(m_BreakpointEntry);
        }

        /// <summary>
        /// Lets a HEAD request read the saved record for the same routed path without setting up a
        /// manager or plugins; null when there is no readable record.
        /// </summary>
        public static BreakpointEntry GetBlockInfo(HttpContext context) {
            if (context == null) {
                throw new ArgumentNullException("context");
            }

            string filePath;
            string mainFilePath;
            string attachFilePath;
            GetFilePath(context, out filePath, out mainFilePath, out attachFilePath);

            return GetCurrentBreakpointEntry(attachFilePath);
        }

        /// <summary>
        /// 获取断点文件
        /// </summary>
        /// <param name="attachFilePath"></param>
        /// <returns></returns>
        private static BreakpointEntry GetCurrentBreakpointEntry(string attachFilePath) {
            // A blank path is rejected; a missing file, or one that fails to read or deserialize,
            // gives null, which the constructor treats as a new upload.
            if (string.IsNullOrWhiteSpace(attachFilePath)) {
                throw new ArgumentNullException("attachFilePath");
            }

            BreakpointEntry currentBreakpointFile = null;

            if (System.IO.File.Exists(attachFilePath)) {
                try {
                    string fileContent = string.Empty;
                    using(StreamReader sr =new StreamReader(attachFilePath)){
                        fileContent = sr.ReadToEnd();
                    }
                    currentBreakpointFile = Utility.DeserializeXml<BreakpointEntry>(fileContent);
                } catch (Exception) {
                    currentBreakpointFile = null;
                }
            }

            return currentBreakpointFile;
        }

        /// <summary>
        /// Derives all three paths from the routed final path in the same folder: for dir/a.txt the
        /// working file is dir/a.txt.main and the record dir/a.txt.breakpoint.
        /// </summary>
        public static void GetFilePath(HttpContext context,out string filePath,out string mainFilePath,out string attachFilePath) {
            if (context == null) {
                throw new ArgumentNullException("context");
            }

            IHttpUploadFilePathRouting routing = RoutingFactory.GetHttpUploadFilePathRouting();
            filePath = routing.GetUploadFilePath(context);

            string fileDirectoryPath=Path.GetDirectoryName(filePath);
            string fileName = Path.GetFileName(filePath);
            mainFilePath = Path.Combine(fileDirectoryPath, string.Format("{0}.{1}",fileName, "main"));
            attachFilePath = Path.Combine(fileDirectoryPath, string.Format("{0}.{1}",fileName, "breakpoint"));
        }

        /// <summary>
        /// 删除临时文件
        /// </summary>
        private void DeleteTempFile() {
            string mainFilePath = m_MainFilePath;
            string breakpointFile = m_AttachFilePath;
            string filePath = m_FilePath;

            //这个线程用于移动文件到指定文件夹，与下载单独分离
            new Action<string, string, string>((m, a,f) => {
                try {
                    // Runs on a background delegate so the response doesn't wait. If both the
                    // final and the working file exist, the old final file is deleted first; with
                    // no working file nothing is done, and errors are only logged.
                    if (System.IO.File.Exists(filePath)&&System.IO.File.Exists(mainFilePath)) {
                        System.IO.File.Delete(filePath);
                    }else if(!System.IO.File.Exists(mainFilePath)) {
                        return;
                    }

                    // The working file becomes the final file, and the record is deleted so a
                    // later HEAD sees no upload in progress.
                    System.IO.File.Move(m, f);
                    System.IO.File.Delete(m);
                    System.IO.File.Delete(a);
                } catch (Exception ex) {
                    Logger.Log(ex.ToString());
                }
            }).BeginInvoke(mainFilePath,breakpointFile,filePath,null,null);
        }
    }


}
