/*
 * Connects to an MQTT broker and turns firmware-upgrade commands into a call to a local HTTP
 * upgrade endpoint. Start resolves the broker address through IIOTHelper and creates the client
 * through MqttHelper, passing three callbacks. Received payloads are decoded as UTF-8, logged and
 * parsed as IOTRequestModel. Only the FirmwareUpgrade type issues a request; every other type just
 * logs a warning.
 */
using MQTTnet;
using Newtonsoft.Json;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ZALVIRIO.SCADC.MonitorCommon.Services
{
    public class IOTService
    {
        private readonly string ip;
        private readonly int port;
        private readonly string clientId;
        private readonly string account;
        private readonly string pwd;
        private readonly string programPath;
        /// <summary>
        /// This value is used only as an argument to MqttHelper.CreateClient.
        /// </summary>
        private readonly int mellariaApiPort;

        public IOTService(string ip, int port, string clientId, string account, string pwd, int mellariaApiPort, string programPath)
        {
            this.ip = ip;
            this.port = port;
            this.clientId = clientId;
            this.account = account;
            this.pwd = pwd;
            this.mellariaApiPort = mellariaApiPort;
            this.programPath = programPath;
        }

        /// <summary>
        /// Because this is async void, the caller regains control at the first await and cannot
        /// observe failures. All exceptions are caught here and logged at Info level.
        /// </summary>
        public async void Start()
        {
            try
            {
                var address = IIOTHelper.GetMqttAddress(clientId, ip, port);
                // The resolved address must have the form "host:port". A missing port makes the
                // index below throw, and that exception is caught at the end of Start.
                var mqttIp = address.Split(":")[0];
                var mqttPort = Convert.ToInt32(address.Split(":")[1]);

                var helper = new MqttHelper();
                await helper.CreateClient(clientId, mqttIp, mqttPort, account, pwd, mellariaApiPort, MqttClient_ConnectedAsync, Client_DisconnectedAsync, MqttClient_ApplicationMessageReceivedAsync);
            }
            catch (Exception ex)
            {
                NLogHelper.Info(ex.ToString());
            }
        }

        private Task MqttClient_ConnectedAsync(MqttClientConnectedEventArgs arg)
        {
            NLogHelper.Info("防变砖MQTT客户端已连接");
            return Task.CompletedTask;
        }

        private Task Client_DisconnectedAsync(MqttClientDisconnectedEventArgs arg)
        {
            NLogHelper.Info($"防变砖MQTT客户端断开连接，原因：{arg.Exception?.Message ?? arg.Reason.ToString()}");
            return Task.CompletedTask;
        }

        private Task MqttClient_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
        {
            // The handler runs on the thread pool, and the returned task completes when parsing
            // and the upgrade call finish.
            return Task.Run(() =>
            {
                var topic = arg.ApplicationMessage.Topic;
                var msg = Encoding.UTF8.GetString(arg.ApplicationMessage.Payload);
                ProcessRecievedMsg(topic, msg);
            });
        }

        private void ProcessRecievedMsg(string topic, string msg)
        {
            NLogHelper.Info($"接收指令，topic:{topic},msg:{msg}");

            //分析msg
            AnalisysMsg(msg);
        }

        public void AnalisysMsg(string content)
        {
            try
            {
                // Null or empty content deserialises to null and returns quietly, while malformed
                // JSON throws and is logged below.
                var cmd = JsonConvert.DeserializeObject<IOTRequestModel>(content);
                if (cmd == null)
                {
                    return;
                }

                if (cmd.Type == Enum.IOTCooperateType.FirmwareUpgrade)
                {
                    // The url and sign parameters are read with ToString, so an exception from a
                    // missing key or a null value is caught and logged below.
                    var url = cmd.Data.Params["url"].ToString();
                    var entityId = cmd.Data.Params["entity_id"].ToString();
                    var md5 = cmd.Data.Params["sign"].ToString();
                    var requestId = cmd.RequestID;
                    // This process's own id is sent along with the request.
                    var processId = Environment.ProcessId;

                    // Every query value is URI-escaped. A null requestId or programPath becomes an
                    // empty string, but url and md5 get no null guard.
                    var instance = new WebApiHelper($"http://localhost:7696/iot/Upgrade?requestId={Uri.EscapeDataString(requestId ?? string.Empty)}&processId={processId}&downloadUrl={Uri.EscapeDataString(url)}&md5={Uri.EscapeDataString(md5)}&programPath={Uri.EscapeDataString(programPath ?? string.Empty)}");
                    // The response is discarded; only a thrown error is logged.
                    instance.GET<object>();
                }
                else
                {
                    NLogHelper.Warn("SMDC未启动");
                }
            }
            catch (Exception ex)
            {
                NLogHelper.Error($"分析IOT下发命令出错：{ex}");
            }
        }
    }
}
