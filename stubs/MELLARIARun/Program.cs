// Stand-in for the SMDC runtime (MELLARIARun), a host program that is not available here.
// It does what the monitor service talks to: reads Startup.syscfg in its own folder and the
// WebAPILink port of its project's Modules/DataService.scfg, serves the runtime's WebApi on that
// port, registers with the monitor at start and sends a heartbeat every few seconds.
// The monitor's address comes from MELLARIA_MONITOR (default http://localhost:7696).
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var dir = AppContext.BaseDirectory.TrimEnd('/', '\\');
var monitor = Environment.GetEnvironmentVariable("MELLARIA_MONITOR") ?? "http://localhost:7696";
var version = FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location).FileVersion;
var port = 7666;
try
{
    var startup = JObject.Parse(File.ReadAllText(Path.Combine(dir, "Startup.syscfg")));
    var project = (string)startup["CurrentProject"];
    project = string.IsNullOrEmpty(project) ? (string)startup["DefaultProject"] : project;
    var dataService = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(project), "Modules", "DataService.scfg")));
    port = (int)dataService["DataLinks"].First(t => (string)t["Name"] == "WebAPILink")["LinkConfig"]["Port"];
}
catch (Exception ex)
{
    Console.WriteLine($"MELLARIARun: no project port ({ex.Message}), serving on {port}");
}

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://localhost:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();
var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
var driveTemp = Path.Combine(dir, "DriveUpdateTemp");

app.MapGet("/DataService/WebApi/IsConnection", () => true);
app.MapGet("/DataService/WebApi/GetCurProcessId", () => Environment.ProcessId);
app.MapPost("/dataService/webapi/IOTService/MqttIsConnected/1", () => false);
app.MapPost("/dataService/webapi/IOTService/ExitRunner", (IHostApplicationLifetime life) =>
{
    life.StopApplication();
    return true;
});
// A pending driver update is whatever files wait in DriveUpdateTemp/.
app.MapPost("/dataService/webapi/IOTService/QueryHasDriveUpdate", () =>
{
    var files = Directory.Exists(driveTemp) ? Directory.GetFiles(driveTemp) : Array.Empty<string>();
    if (files.Length == 0)
    {
        return Results.Text("{}", "application/json");
    }
    var latest = files.Max(File.GetLastWriteTime);
    return Results.Text(JsonConvert.SerializeObject(new { Id = latest.Ticks.ToString(), Name = string.Join(",", files.Select(Path.GetFileName)), Version = latest.ToString("yyyyMMddHHmmss") }), "application/json");
});
// Body: [id, isUpdate]. When asked to update, hands the files to the monitor's DriveUpdate.
app.MapPost("/dataService/webapi/IOTService/DriveUpdate", async (HttpRequest request) =>
{
    var args = JArray.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    if (!(bool)args[1])
    {
        return false;
    }
    var model = new
    {
        ProcessId = Environment.ProcessId,
        SourcePath = driveTemp,
        TargetPath = Path.Combine(dir, "Drivers"),
        UpdateResPath = Path.Combine(dir, "DriveUpdateRes"),
        Reporter = "MELLARIARun",
        RequestID = (string)args[0]
    };
    Directory.CreateDirectory(model.TargetPath);
    var response = await http.PostAsync($"{monitor}/MultiProcess/DriveUpdate", new StringContent(JsonConvert.SerializeObject(model), System.Text.Encoding.UTF8, "application/json"));
    return response.IsSuccessStatusCode;
});

await app.StartAsync();
Console.WriteLine($"MELLARIARun {version} in {dir} serving on {port}");
_ = Task.Run(async () =>
{
    var query = $"processPath={Uri.EscapeDataString(dir)}&processId={Environment.ProcessId}&version={version}";
    await Call($"{monitor}/MultiProcess/RegisterProcess?{query}&status={Uri.EscapeDataString("正在运行")}");
    while (true)
    {
        await Task.Delay(5000);
        await Call($"{monitor}/MultiProcess/Heartbeat?{query}");
    }
});
await app.WaitForShutdownAsync();

async Task Call(string url)
{
    try
    {
        await http.GetAsync(url);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"MELLARIARun: {url} failed: {ex.Message}");
    }
}
