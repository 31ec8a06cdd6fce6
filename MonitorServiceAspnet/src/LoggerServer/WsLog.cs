/*
 * Wraps one accepted WebSocket log connection and interprets the text messages the middleware
 * hands to it. Analyse echoes heartbeats and reads a "role" message to set IsSender and Port,
 * registering the connection with the shared WsLogService as sender or subscriber. It answers
 * "has_sub" queries for its port and forwards "send_log" messages to the service keyed by that
 * port. All outgoing text goes through Send(string), which admits one send at a time through a
 * semaphore. Port and IsSender keep their defaults until a role message arrives, so has_sub and
 * send_log sent before registration use port 0.
 */
using MonitorServiceAspnet.Model;
using Newtonsoft.Json;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using System.Net.WebSockets;
using System.Text;

namespace MonitorServiceAspnet.LoggerServer
{
    public class WsLog
    {
        private readonly WebSocket _ws;
        private readonly WsLogService _wsLogService;
        private readonly CancellationToken _ct;
        /// <summary>
        /// 同一个WebSocket一次只能有一个发送
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// 连接ID
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// 是否是发送者
        /// </summary>
        public bool IsSender { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; }

        public WsLog(string id, WebSocket ws, WsLogService wsLogService, CancellationToken ct)
        {
            Id = id;
            _ws = ws;
            _wsLogService = wsLogService;
            _ct = ct;
        }

        /// <summary>
        /// Performs the close handshake before disposing; being async void, the caller does not
        /// wait for it and any failure is only logged.
        /// </summary>
        public async void Close()
        {
            try
            {
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", _ct);
                _ws.Dispose();
            }
            catch (Exception ex)
            {
                NLogHelper.Info($"关闭ws {Id}出错: {ex}");
            }
        }

        public void Analyse(string msg)
        {
            try
            {
                // The check ignores case and echoes the caller's own text unchanged, e.g.
                // "HeartBeat" comes back as "HeartBeat".
                if (msg.ToLower() == "heartbeat")
                {
                    Send(msg);
                    return;
                }
                var logMsg = JsonConvert.DeserializeObject<LogMsgModel>(msg);
                if (logMsg != null)
                {
                    if (logMsg.Method == LogMethod.Role)
                    {
                        // The role payload is itself JSON text inside Message, so it is
                        // deserialized a second time; a null or malformed payload throws and lands
                        // in the catch below.
                        var model = JsonConvert.DeserializeObject<LogRoleMsg>(logMsg.Message!);
                        IsSender = model.IsSender;
                        Port = model.Port;
                        if (IsSender)
                        {
                            _wsLogService.RegisterSender(this);
                        }
                        else
                        {
                            _wsLogService.RegisterSub(this);
                        }

                        NLogHelper.Info($"收到注册，id:{Id}, port:{Port}, sender:{IsSender}");
                    }
                    else if (logMsg.Method == LogMethod.HasSub)
                    {
                        // The reply reuses the has_sub method name and carries the boolean as
                        // text, e.g. "True" or "False".
                        LogMsgModel sendMsg = new LogMsgModel { Method = LogMethod.HasSub, Message = _wsLogService.HasSub(Port).ToString() };
                        SendAsync(sendMsg);
                    }
                    else if (logMsg.Method == LogMethod.SendLog)
                    {
                        // The Port set by an earlier role message is what the service uses to
                        // route this log.
                        _wsLogService.SendLog(Port, logMsg);
                    }
                }
            }
            catch (Exception ex)
            {
                NLogHelper.Info($"解析日志消息 {msg}出错: {ex}");
            }

        }

        public void Send(LogMsgModel logMsgModel)
        {
            try
            {
                var data = JsonConvert.SerializeObject(logMsgModel);
                Send(data);
            }
            catch (Exception ex)
            {
                NLogHelper.Info($"{Id} {Port}发送消息出错: {ex}");
            }

        }

        /// <summary>
        /// As async void, the caller returns as soon as the first await yields, so sends wait on
        /// the semaphore and errors never reach the caller.
        /// </summary>
        public async void Send(string msg)
        {
            await _sendLock.WaitAsync();
            try
            {
                var buffer = Encoding.UTF8.GetBytes(msg);
                var segment = new ArraySegment<byte>(buffer);
                await _ws.SendAsync(segment, WebSocketMessageType.Text, true, _ct);
            }
            catch (Exception ex)
            {
                NLogHelper.Info($"{Id} {Port}发送消息出错: {ex}");
            }
            finally
            {
                // Released in finally so a failed send cannot leave later sends waiting forever.
                _sendLock.Release();
            }

        }

        /// <summary>
        /// Behaves the same as Send(LogMsgModel): serialization runs synchronously and the
        /// transmission itself is not awaited.
        /// </summary>
        public void SendAsync(LogMsgModel logMsgModel)
        {
            try
            {
                var msg = JsonConvert.SerializeObject(logMsgModel);
                Send(msg);
            }
            catch (Exception ex)
            {
                NLogHelper.Info($"{Id} {Port}发送消息出错: {ex}");
            }
        }

    }
}
