/*
 * Message types of the WebSocket log protocol: a Method/Message envelope, the method names it
 * accepts, and the role payload carried as JSON text inside Message.
 */
namespace MonitorServiceAspnet.Model
{
    public class LogMsgModel
    {
        public string? Method { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Compared to Method with ==, so matching is exact and case-sensitive.
    /// </summary>
    public class LogMethod
    {
        /// <summary>
        /// 注册 
        /// </summary>
        public const string Role = "role";
        /// <summary>
        /// 是否有订阅者
        /// </summary>
        public const string HasSub = "has_sub";
        /// <summary>
        /// 发送日志
        /// </summary>
        public const string SendLog = "send_log";
    }

    /// <summary>
    /// 角色信息 {“IsSender”:true,"Port":12345 }
    /// </summary>
    public class LogRoleMsg
    {
        public bool IsSender { get; set; }
        /// <summary>
        /// The key WsLogService gets for HasSub and SendLog; it stays 0 when the JSON omits it.
        /// </summary>
        public int Port { get; set; }
    }
}
