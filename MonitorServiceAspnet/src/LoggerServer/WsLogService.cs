/*
 * Keeps track of WebSocket log clients by id and routes log messages from the one sender of a port
 * to that port's subscribers. Register creates a WsLog for each new id, and ReceiveMsg passes
 * incoming text to that client's Analyse. RegisterSender and RegisterSub file a client under its
 * Port, and Unregister removes it again. SendLog sends a message to a copy of the port's
 * subscriber list. When the last subscriber of a port leaves, that port's sender gets a has_sub
 * message with "false".
 */
using MonitorServiceAspnet.Model;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace MonitorServiceAspnet.LoggerServer
{
    public class WsLogService
    {
        /// <summary>
        /// Clients by id. ReceiveMsg passes text only to ids stored here.
        /// </summary>
        private ConcurrentDictionary<string, WsLog> _wsMap = new();
        /// <summary>
        /// One sender per port. A later RegisterSender for the same port replaces the earlier one.
        /// </summary>
        private ConcurrentDictionary<int, WsLog> _senderMap = new();
        /// <summary>
        /// Subscriber lists per port. A List is not thread-safe, so every add, remove and copy here
        /// happens under lock(_subMap).
        /// </summary>
        private ConcurrentDictionary<int, List<WsLog>> _subMap = new();

        /// <summary>
        /// WsLog客户端注册
        /// </summary>
        /// <param name="id">客户端id</param>
        /// <param name="webSocket">收发通道</param>
        /// <param name="ct"></param>
        public void Register(string id, WebSocket webSocket, CancellationToken ct)
        {
            // A repeated id is ignored. The existing client and its socket are kept, and the new
            // socket gets no WsLog.
            if (!_wsMap.ContainsKey(id))
            {
                WsLog wslog = new WsLog(id, webSocket, this, ct);
                _wsMap.TryAdd(id, wslog);
                NLogHelper.Info($"收到注册 id {id}");
            }
        }

        /// <summary>
        /// 取消注册
        /// </summary>
        /// <param name="id">客户端id</param>
        public void Unregister(string id)
        {
            if (_wsMap.ContainsKey(id))
            {
                WsLog wslog = null;
                _wsMap.Remove(id, out wslog);
                NLogHelper.Info($"取消订阅 id {id}  port {wslog.Port}");
                // Removing a sender only drops its own port entry (a newer sender of the port
                // stays); subscribers of that port are not told.
                lock (_subMap)
                {
                    if (wslog.IsSender)
                    {
                        _senderMap.TryRemove(new KeyValuePair<int, WsLog>(wslog.Port, wslog));
                    }
                    else if (_subMap.ContainsKey(wslog.Port) && _subMap[wslog.Port].Contains(wslog))
                    {
                        _subMap[wslog.Port].Remove(wslog);
                        // When the list becomes empty it stays in the map, so HasSub then returns
                        // false through Count rather than a missing key.
                        if (_subMap[wslog.Port].Count == 0)
                        {
                            StopSend(wslog.Port);
                        }
                    }
                }

                // The client is closed only after it has been taken out of every map.
                wslog?.Close();
            }
        }

        /// <summary>
        /// 停止发送
        /// </summary>
        /// <param name="port"></param>
        private void StopSend(int port)
        {
            if (_senderMap.ContainsKey(port))
            {
                // The sender is told that its port has no subscribers left.
                LogMsgModel logMsg = new() { Method = "has_sub", Message = "false" };
                _senderMap[port].Send(logMsg);
            }
        }

        /// <summary>
        /// 是否有订阅者
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool HasSub(int port)
        {
            // Returns true only when the port has a list with at least one entry. For example, a
            // port whose only subscriber has unregistered gives false.
            return _subMap.ContainsKey(port) && _subMap[port].Count > 0;
        }

        /// <summary>
        /// 收到 WsLog 消息
        /// </summary>
        /// <param name="id"></param>
        /// <param name="msg"></param>
        public void ReceiveMsg(string id, string msg)
        {
            if (_wsMap.ContainsKey(id))
            {
                _wsMap[id].Analyse(msg);
            }
        }

        /// <summary>
        /// 注册发送者
        /// </summary>
        /// <param name="wslog"></param>
        public void RegisterSender(WsLog wslog)
        {
            // The update delegate ignores the old value, so the newest WsLog for a port always
            // wins.
            _senderMap.AddOrUpdate(wslog.Port, wslog, (k, v) =>
            {
                return wslog;
            });
        }

        /// <summary>
        /// 注册订阅者
        /// </summary>
        /// <param name="wslog"></param>
        public void RegisterSub(WsLog wslog)
        {
            lock (_subMap)
            {
                // The check and the add share one lock, so two subscribers of a new port cannot
                // each create a list and lose one of them.
                if (!_subMap.ContainsKey(wslog.Port))
                {
                    _subMap.TryAdd(wslog.Port, new List<WsLog>());
                }
                _subMap[wslog.Port].Add(wslog);
            }
        }

        /// <summary>
        /// 发送日志消息
        /// </summary>
        /// <param name="port"></param>
        /// <param name="logMsg"></param>
        public void SendLog(int port, LogMsgModel logMsg)
        {
            if (_subMap.ContainsKey(port))
            {
                List<WsLog> subs;
                lock (_subMap)
                {
                    // The copy is taken under the lock, so the sends run outside it and a
                    // concurrent Unregister cannot change the list while it is being enumerated.
                    subs = _subMap[port].ToList();
                }
                foreach (var wslog in subs)
                {
                    wslog.SendAsync(logMsg);
                }
            }
        }
    }
}
