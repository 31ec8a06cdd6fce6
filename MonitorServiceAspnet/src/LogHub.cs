/*
 * Tracks which SignalR connections have registered for each integer port and relays log messages
 * among them. A client calls Register(port) to join that port's list, and SendLog(port, msg)
 * forwards msg to the other connections in the same list. Disconnecting removes the connection
 * from every list. The static ClientMap is shared by all hub instances, and each per-port list is
 * locked on the list object itself.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using ZALVIRIO.SCADC.MonitorCommon.Helper;

namespace MonitorServiceAspnet
{
    public class LogHub : Hub
    {
        /// <summary>
        /// Keyed by port; each List&lt;string&gt; is read or changed only while its own lock is
        /// held.
        /// </summary>
        public static ConcurrentDictionary<int, List<string>> ClientMap = new ConcurrentDictionary<int, List<string>>();

        public override Task OnConnectedAsync()
        {
            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            // A port whose list becomes empty stays in the map, so later SendLog calls for it find
            // the key and simply have no targets.
            var connectionLists = ClientMap.Values;
            foreach (var connections in connectionLists)
            {
                lock (connections)
                {
                    connections.Remove(Context.ConnectionId);
                }
            }
            return base.OnDisconnectedAsync(exception);
        }

        public Task SendLog(int port, SignalRMsg msg)
        {
            return Task.Run(async () =>
            {
                if (ClientMap.ContainsKey(port))
                {
                    List<string> targets;
                    lock (ClientMap[port])
                    {
                        // The sender is excluded; for list [A,B,C] sent from B, targets is [A,C].
                        // Copying to a new list lets SendAsync run after the lock is released.
                        targets = ClientMap[port].Where(t => t != Context.ConnectionId).ToList();
                    }
                    if (targets?.Count > 0)
                    {
                        var proxy = Clients.Clients(targets);
                        await proxy.SendAsync("ReceiveData", msg);
                    }
                }
                else
                {
                    NLogHelper.Error($"端口{port}未注册，发送消息失败，消息：{JsonConvert.SerializeObject(msg)}");
                }
            });
        }

        public void Register(int port)
        {
            NLogHelper.Info($"接收{port}的注册请求");
            if (ClientMap.ContainsKey(port))
            {
                lock (ClientMap[port])
                {
                    if (!ClientMap[port].Contains(Context.ConnectionId))
                    {
                        ClientMap[port].Add(Context.ConnectionId);
                    }
                }
            }
            else if (!ClientMap.TryAdd(port, new List<string>() { Context.ConnectionId }))
            {
                // TryAdd fails when another connection added this port between the ContainsKey
                // check and here; the recursive call then takes the first branch and joins that
                // list.
                Register(port);//其他连接同时注册了该端口，加入其列表
            }
        }

        public class SignalRMsg
        {
            public string Level { get; set; }

            public DateTime TimeStamp { get; set; }

            public string TimeStampStr { get; set; }

            public string Message { get; set; }
        }
    }
}
