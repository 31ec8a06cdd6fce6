/*
 * Checks what the service exposes right after start: the Swagger document, the config files, the
 * static sites on 7695 and 7675, and the two log relays on 7696. The WebSocket test drives the
 * relay through helpers that open a plain client socket, send text frames and read one frame with
 * a 10 s limit. The SignalR test uses two hub connections registered on the same port number.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitorService.Tests
{
    /// <summary>Start (Swagger, static sites) and the WebSocket and SignalR log relays.</summary>
    [Collection("service")]
    public class StartTests
    {
        private readonly ServiceFixture service;
        public StartTests(ServiceFixture service) => this.service = service;

        [Fact]
        public void Swagger_lists_every_part_and_config_is_created_on_first_start()
        {
            // Reads the path keys of the generated OpenAPI document; each asserted path belongs to
            // a different controller.
            var paths = (JObject)service.Get("swagger/v1/swagger.json")["paths"];
            Assert.Contains("/MultiProcess/AddProcessInfo", paths.Properties().Select(p => p.Name));
            Assert.Contains("/File/UpdateFiles", paths.Properties().Select(p => p.Name));
            Assert.Contains("/api/FileServer/DownloadFiles", paths.Properties().Select(p => p.Name));
            Assert.Contains("/Iot/Upgrade", paths.Properties().Select(p => p.Name));

            Assert.True((bool)service.Get("MultiProcess/GetMonitorConfig")["isSuccess"]);
            Assert.True((bool)service.Get("MultiProcess/GetMultiProcessInfos")["isSuccess"]);
            // Both files appear under WorkDir because the fixture made it the current directory.
            Assert.True(File.Exists(Path.Combine(service.WorkDir, "Config", "MonitorConfig.json")));
            Assert.True(File.Exists(Path.Combine(service.WorkDir, "Config", "ProcessConfig.json")));
        }

        [Fact]
        public void Web_and_SMDCUI_folders_are_served_with_meta_as_json()
        {
            // A .meta file under Web must come back with media type application/json and its
            // contents unchanged.
            File.WriteAllText(Path.Combine(service.WorkDir, "Web", "scene.meta"), "{\"a\":1}");
            File.WriteAllText(Path.Combine(service.WorkDir, "SMDCUI", "index.html"), "<p>ui</p>");
            using var http = new HttpClient();
            var meta = http.GetAsync("http://localhost:7695/scene.meta").Result;
            Assert.Equal("application/json", meta.Content.Headers.ContentType.MediaType);
            Assert.Equal("{\"a\":1}", meta.Content.ReadAsStringAsync().Result);
            // Port 7675 serves the SMDCUI folder, with index.html as the root page.
            Assert.Equal("<p>ui</p>", http.GetStringAsync("http://localhost:7675/").Result);
        }

        [Fact]
        public async Task WebSocket_relay_echoes_heartbeat_fans_out_logs_and_tells_sender_when_last_subscriber_leaves()
        {
            using var sender = await Connect();
            using var sub = await Connect();
            // A heartbeat is echoed even before the connection has declared a role.
            await Send(sub, "heartbeat");
            Assert.Equal("heartbeat", await Receive(sub));

            // The sender and the subscriber join the same port, 9301; the relay pairs connections
            // by that port.
            await Send(sender, Role(true, 9301));
            await Send(sub, Role(false, 9301));
            await Send(sub, "heartbeat");
            Assert.Equal("heartbeat", await Receive(sub));

            // has_sub answers the sender with Message "True" while a subscriber of its port is
            // connected.
            await Send(sender, "{\"Method\":\"has_sub\"}");
            Assert.Equal("True", (string)JObject.Parse(await Receive(sender))["Message"]);

            // A send_log from the sender is forwarded to the subscriber with Method and Message
            // kept.
            await Send(sender, "{\"Method\":\"send_log\",\"Message\":\"line 1\"}");
            var log = JObject.Parse(await Receive(sub));
            Assert.Equal("send_log", (string)log["Method"]);
            Assert.Equal("line 1", (string)log["Message"]);

            // Closing the only subscriber makes the relay push has_sub with Message "false" to the
            // sender unasked, in lowercase, unlike the "True" above.
            await sub.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            var stop = JObject.Parse(await Receive(sender));
            Assert.Equal("has_sub", (string)stop["Method"]);
            Assert.Equal("false", (string)stop["Message"]);
        }

        [Fact]
        public async Task SignalR_LogHub_sends_a_log_to_the_other_connections_of_the_port()
        {
            // TrySetResult keeps only the first ReceiveData message; any later ones are ignored.
            var received = new TaskCompletionSource<string>();
            await using var viewer = new HubConnectionBuilder().WithUrl("http://localhost:7696/LogHub").Build();
            await using var runtime = new HubConnectionBuilder().WithUrl("http://localhost:7696/LogHub").Build();
            viewer.On<JsonElementMsg>("ReceiveData", m => received.TrySetResult(m.Message));
            await viewer.StartAsync();
            await runtime.StartAsync();
            // Both connections register on port 9302; the runtime's SendLog is then expected at
            // the viewer, the other connection of that port.
            await viewer.InvokeAsync("Register", 9302);
            await runtime.InvokeAsync("Register", 9302);

            await runtime.InvokeAsync("SendLog", 9302, new JsonElementMsg { Level = "Info", Message = "started" });
            // Fails with a TimeoutException if nothing arrives within 10 s.
            Assert.Equal("started", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        /// <summary>
        /// Mirrors the Level and Message fields of the log message sent and received over the hub.
        /// </summary>
        public class JsonElementMsg
        {
            public string Level { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Message holds the role object serialized to a string, not a nested object, so the relay
        /// receives JSON inside a JSON string.
        /// </summary>
        private static string Role(bool isSender, int port) =>
            new JObject { ["Method"] = "role", ["Message"] = new JObject { ["IsSender"] = isSender, ["Port"] = port }.ToString() }.ToString();

        private static async Task<ClientWebSocket> Connect()
        {
            var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri("ws://localhost:7696/"), CancellationToken.None);
            return ws;
        }

        private static Task Send(ClientWebSocket ws, string text) =>
            ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>
        /// Reads a single frame of at most 8192 bytes and decodes only the received count.
        /// </summary>
        private static async Task<string> Receive(ClientWebSocket ws)
        {
            var buffer = new byte[8192];
            // Cancels the read after 10 s so a missing reply fails the test instead of hanging it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var result = await ws.ReceiveAsync(buffer, cts.Token);
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }
    }
}
