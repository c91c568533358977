namespace CyviRio.Common
{
    /// <summary>
    /// 日志ViewModel接口
    /// 提供调试日志滚动锁定功能
    /// </summary>
    public interface ILogViewModel
    {
        /// <summary>
        /// 日志滚动锁定（点击TextBox时锁定，阻止自动滚动到底部）
        /// </summary>
        bool IsDebugScrollPaused { get; set; }
    }
}
