using System.Web;
using BreakpointTransmission.Service.Entry;

namespace BreakpointTransmission.Service.Plugin {
    /// <summary>
    /// 上传文件插件管理器
    /// </summary>
    public interface IBreakpointAcceptFileHandler {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="context"></param>
        void Init(HttpContext context, RequestParameterEntry parameter);

        /// <summary>
        /// 预处理，在每次写文件之前被执行
        /// </summary>
        void PreProcess(BreakpointEntry entry);

        /// <summary>
        /// 后处理，在每次写文件之后被执行
        /// </summary>
        /// <param name="buffer">已被处理的数据</param>
        /// <param name="offset">已被处理的数据偏移量</param>
        /// <param name="readSize">已被处理的数据大小</param>
        void Process(byte[] buffer, long startPosition, int offset, int readSize);
    }
}
