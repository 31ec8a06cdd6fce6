namespace ZALVIRIO.SCADC.MonitorCommon.Models
{
    /// <summary>
    /// General result wrapper; IsSuccess is kept apart from Code, so callers have to set both.
    /// </summary>
    public class ApiResult
    {
        /// <summary>
        /// 状态码
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 返回值
        /// </summary>
        public object Data { get; set; }
        /// <summary>
        /// 状态信息
        /// </summary>
        public string Msg { get; set; }
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess { get; set; }

    }
}
