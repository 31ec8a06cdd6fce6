// Stand-in for the IoT platform (a server that commands other machines) and its MQTT broker.
// HTTP (default port 8095): POST /api/root/rpc/login gives a token for any login;
// POST /api/root/rpc/service with "Authorization: Bearer <token>" answers getIpAddressById with the
// broker's host:port; POST /api/command/{clientId} publishes the request body to that client;
// GET /packages/{file} serves the files of the packages folder (for a command's download url).
// MQTT (default port 1883, MQTTnet.Server): each client is subscribed on connect to command/{clientId}.
// Usage: IotPlatform [httpPort] [mqttPort] [packagesDir]
using System.Collections.Concurrent;
using Microsoft.Extensions.FileProviders;
using MQTTnet;
using MQTTnet.Server;
using Newtonsoft.Json.Linq;

namespace IotPlatform
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var httpPort = args.Length > 0 ? int.Parse(args[0]) : 8095;
            var mqttPort = args.Length > 1 ? int.Parse(args[1]) : 1883;
            var packagesDir = Path.GetFullPath(args.Length > 2 ? args[2] : "packages");
            Directory.CreateDirectory(packagesDir);

            var mqttFactory = new MqttServerFactory();
            var broker = mqttFactory.CreateMqttServer(mqttFactory.CreateServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(mqttPort).Build());
            broker.ClientConnectedAsync += e =>
            {
                Console.WriteLine($"IotPlatform: client {e.ClientId} connected, subscribed to command/{e.ClientId}");
                return broker.SubscribeAsync(e.ClientId, "command/" + e.ClientId);
            };
            broker.StartAsync().Wait();

            var tokens = new ConcurrentDictionary<string, bool>();
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls($"http://localhost:{httpPort}");
            var app = builder.Build();
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(packagesDir), RequestPath = "/packages", ServeUnknownFileTypes = true });

            app.MapPost("/api/root/rpc/login", async (HttpRequest request) =>
            {
                var rpc = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = true;
                return Reply(rpc, new JObject { ["data"] = new JObject { ["token"] = token } });
            });
            app.MapPost("/api/root/rpc/service", async (HttpRequest request) =>
            {
                var rpc = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
                if (!tokens.ContainsKey(token))
                {
                    return Reply(rpc, null, "invalid token");
                }
                if ((string)rpc["params"]?["service"] != "getIpAddressById")
                {
                    return Reply(rpc, null, $"unknown service {rpc["params"]?["service"]}");
                }
                return Reply(rpc, new JObject { ["data"] = $"127.0.0.1:{mqttPort}" });
            });
            app.MapPost("/api/command/{clientId}", async (string clientId, HttpRequest request) =>
            {
                var payload = await new StreamReader(request.Body).ReadToEndAsync();
                var message = new MqttApplicationMessageBuilder().WithTopic("command/" + clientId).WithPayload(payload).Build();
                await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = "IotPlatform" });
                return Results.Ok();
            });
            Console.WriteLine($"IotPlatform: http on {httpPort}, mqtt on {mqttPort}, packages from {packagesDir}");
            app.Run();
        }

        private static IResult Reply(JObject rpc, JToken result, string error = null) =>
            Results.Text(new JObject { ["jsonrpc"] = "2.0", ["id"] = rpc["id"], ["result"] = result, ["error"] = error }.ToString(), "application/json");
    }
}
