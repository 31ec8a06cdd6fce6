using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using ZALVIRIO.SCADC.MonitorCommon.Helper;

namespace MonitorServiceAspnet
{
    public class LogHub : Hub
    {
        public static ConcurrentDictionary<int, List<string>> ClientMap = new ConcurrentDictionary<int, List<string>>();

        public override Task OnConnectedAsync()
        {
            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            var connectionLists = ClientMap.Values;
            foreach (var connections in connectionLists)
            {
                connections.Remove(Context.ConnectionId);
            }
            return base.OnDisconnectedAsync(exception);
        }

        public Task SendLog(int port, SignalRMsg msg)
        {
            return Task.Run(() =>
            {
                if (ClientMap.ContainsKey(port))
                {
                    var targets = ClientMap[port].Where(t => t != Context.ConnectionId).ToList();
                    if (targets?.Count > 0)
                    {
                        var proxy = Clients.Clients(targets);
                        proxy.SendAsync("ReceiveData", msg);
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
                if (!ClientMap[port].Contains(Context.ConnectionId))
                {
                    ClientMap[port].Add(Context.ConnectionId);
                }
            }
            else
            {
                ClientMap.TryAdd(port, new List<string>() { Context.ConnectionId });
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
