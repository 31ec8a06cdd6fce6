/*
 * Wraps an MQTTnet client that connects to a broker and then keeps a background reconnect loop
 * running every 5 seconds. CreateClient must run first, because it sets the client and
 * mellariaApiPort fields the loop reads. On each pass, a disconnected client is reconnected unless
 * a local HTTP endpoint on mellariaApiPort reports that the other service is connected to the IoT
 * platform, in which case the helper stops its own loop. Dispose only clears the isStart flag that
 * keeps the loop alive.
 */
using MQTTnet;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace ZALVIRIO.SCADC.MonitorCommon.Helper
{
    /// <summary>
    /// mqtt客户端帮助类功能
    /// </summary>
    public class MqttHelper : IDisposable
    {
        /// <summary>
        /// 客户端
        /// </summary>
        IMqttClient client;

        /// <summary>
        /// Port of the local HTTP API queried by IsIotOfMellariaConnected; set by CreateClient.
        /// </summary>
        int mellariaApiPort;

        /// <summary>
        /// 创建mqtt客户端
        /// </summary>
        /// <param name="clientId">客户端Id</param>
        /// <param name="connectedAction">连接事件处理器</param>
        /// <param name="disConnectedAction">断开连接事件处理器</param>
        /// <param name="messageReceivedAction">消息事件处理器</param>
        public async Task<IMqttClient> CreateClient(string clientId, string ip, int port, string account, string pwd, int mellariaApiPort,
            Func<MqttClientConnectedEventArgs, Task> connectedAction = null,
            Func<MqttClientDisconnectedEventArgs, Task> disConnectedAction = default,
            Func<MqttApplicationMessageReceivedEventArgs, Task> messageReceivedAction = null)
        {
            try
            {
                this.mellariaApiPort = mellariaApiPort;
                var factory = new MqttClientFactory();
                client = factory.CreateMqttClient();
                var options = new MqttClientOptionsBuilder()
                   .WithClientId(clientId).WithTcpServer(ip, port).WithCredentials(account, pwd).Build();
                // The connected handler is attached before ConnectAsync so it also fires for this
                // first connection.
                client.ConnectedAsync += connectedAction;
                var result = await client.ConnectAsync(options, CancellationToken.None);

                // On a non-success result code, the disconnect and message handlers are never
                // attached, and the reconnect loop does not attach them later.
                if (result.ResultCode == MqttClientConnectResultCode.Success)
                {
                    client.DisconnectedAsync += disConnectedAction;
                    client.ApplicationMessageReceivedAsync += messageReceivedAction;
                    NLogHelper.Info($"mqtt连接成功，Mqtt:{ip}:{port}");
                }
                else
                {
                    NLogHelper.Info($"mqtt连接失败，Mqtt:{ip}:{port}");
                }
                // Started without awaiting, after both success and failure; the returned task is
                // discarded and the loop runs on its own.
                ReconnectTask();
                return client;

            }
            catch (Exception ex)
            {
                throw new Exception($"mqtt创建失败，Mqtt:{ip}:{port},原因{ex}");

            }

        }


        /// <summary>
        /// 重新连接任务
        /// </summary>
        Task ReconnectTask()
        {
            // Each pass does one check and then, in finally, waits 5 s and calls itself again;
            // once isStart is false a pass skips its body and schedules nothing, which ends the
            // chain.
            return Task.Run(async () =>
            {
                if (isStart)
                {
                    try
                    {
                        if (client != null)
                        {
                            if (!client.IsConnected)
                            {
                                // Checked before reconnecting; if the local API reports a
                                // connection, this helper stops its loop through Dispose instead
                                // of reconnecting.
                                if (IsIotOfMellariaConnected())
                                {
                                    Dispose();
                                    NLogHelper.Info("SMDC已连接上IOT，停止监控服务");
                                }
                                else
                                {
                                    // Reconnects with the options from the earlier ConnectAsync
                                    // call.
                                    await client.ReconnectAsync();

                                    if (client.IsConnected)
                                    {
                                        NLogHelper.Info("MQTT重新连接成功");
                                    }
                                    else
                                    {
                                        NLogHelper.Warn($"MQTT重新连接失败");
                                    }
                                }
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        NLogHelper.Error($"MQTT重新连接发生异常：{ex}");
                    }
                    finally
                    {
                        // Runs even after an exception, so an error in one pass does not end the
                        // loop.
                        await Task.Delay(5000);
                        ReconnectTask();
                    }
                }
            });
        }

        bool IsIotOfMellariaConnected()
        {
            try
            {

                string url = $"http://localhost:{mellariaApiPort}/dataService/webapi/IOTService/MqttIsConnected/1";
                bool status = false;
                int i = 0;
                // Up to 5 attempts, with a 2 s Thread.Sleep after each failed one; five failures
                // return false after about 10 s plus request time.
                do
                {
                    try
                    {
                        status = WebHelper.Post<bool>(url);
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        // A thrown Post counts the same as a false reply, so both cause a retry.
                        if (!status)
                        {
                            Thread.Sleep(2 * 1000);
                            i++;
                        }
                    }
                } while (!status && i < 5);

                return status;

            }
            catch (Exception ex)
            {
                NLogHelper.Info($"检查SMDC的IOT连接结果发生异常：{ex}");

            }

            // Reached only when the outer catch has run.
            return false;
        }

        private bool isStart = true;
        /// <summary>
        /// Only clears isStart: a pass already running finishes, and the client is neither
        /// disconnected nor disposed here.
        /// </summary>
        public void Dispose()
        {
            isStart = false;

        }

    }
}
