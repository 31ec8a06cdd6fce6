/*
 * Starts the main monitoring web host on port 7696 and keeps the process alive. Main registers
 * controllers from this assembly, two referenced controller assemblies and any DLLs in the Modules
 * folder, along with singleton services, SignalR and a CORS policy open to any origin. It then
 * builds the pipeline, starts the monitor service and blocks in app.Run. Any exception during
 * setup or run is printed and logged, and Console.ReadLine then holds the console open until
 * Enter. Dispose tears down the monitor and the host from outside Main.
 */
using Microsoft.AspNetCore.SignalR;
using MonitorServiceAspnet.LoggerServer;
using ZALVIRIO.SCADA.MultiProcessService.Controllers;
using ZALVIRIO.SCADC.MonitorCommon.Interface;
using ZALVIRIO.SCADC.MonitorCommon.Services;
using static Microsoft.AspNetCore.Http.StatusCodes;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using MonitorServiceAspnet.Middleware;

namespace MonitorServiceAspnet
{
    public class Program
    {
        private static WebApplication app;
        public static void Main(string[] args)
        {
            try
            {
                var builder = WebApplication.CreateBuilder();
                builder.WebHost.UseUrls("http://*:7696");
                var mvcBuilder = builder.Services.AddControllers(options =>
                {
                    // Without this, non-nullable reference-type properties on request models would
                    // be treated as required and missing values would fail model validation.
                    options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
                })
                .AddJsonOptions(options =>
                {
                    options.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                    // Any MethodBase in a response is written as its signature string; a
                    // parameterless void method Run becomes "Void Run()".
                    options.JsonSerializerOptions.Converters.Add(new MethodBaseConverter());
                });
                AddOtherDllControllers(mvcBuilder);
                builder.Services.AddEndpointsApiExplorer();
                builder.Services.AddSwaggerGen();
                builder.Services.AddSingleton<WsLogService>();//注册全局LoggerServer信道实例
                builder.Services.AddSingleton<IRegisterService, RegisterService>();
                builder.Services.AddSingleton<IUpdateService, UpdateService>();
                builder.Services.AddSingleton<MELLARIAMonitor>();
                builder.Services.AddSignalR();
                builder.Services.AddControllers().AddApplicationPart(typeof(MultiProcessController).Assembly);
                builder.Services.AddControllers().AddApplicationPart(typeof(MonitorService.Controllers.IotController).Assembly);
                string AllowOrigins = "AllowOrigins";
                builder.Services.AddCors(t =>
                {
                    t.AddPolicy(name: AllowOrigins,
                    policy =>
                    {
                        policy.AllowAnyHeader();
                        policy.AllowAnyMethod();
                        policy.AllowAnyOrigin();
                    });
                });
                app = builder.Build();
                app.UseCors(AllowOrigins);
                app.UseWebSockets();
                // Requests under /LogHub bypass WebSocketLogMiddleware so that SignalR, mapped
                // below, receives their WebSocket handshakes; all other paths pass through it.
                app.UseWhen(t => !t.Request.Path.StartsWithSegments("/LogHub"), t => t.UseMiddleware<WebSocketLogMiddleware>());//LogHub的WebSocket交给SignalR
                app.UseSwagger();
                app.UseSwaggerUI();
                app.UseRouting();
                app.UseAuthorization();
                app.UseEndpoints(endpoints =>
                {
                    endpoints.MapControllers();
                    endpoints.MapHub<LogHub>("/LogHub");
                });
                // Resolving here creates the singleton and starts monitoring before the host
                // begins serving requests; Dispose later disposes this same instance.
                app.Services.GetRequiredService<MELLARIAMonitor>().Monitor();
                app.Run();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                ZALVIRIO.SCADC.MonitorCommon.Helper.NLogHelper.Error(ex.Message);
            }
            Console.ReadLine();
        }

        /// <summary>
        /// 加载其他DLL的Controller
        /// </summary>
        private static void AddOtherDllControllers(IMvcBuilder mvcBuilder)
        {
            string ModuleDir = Path.Combine(Environment.CurrentDirectory, "Modules");
            if (Directory.Exists(ModuleDir))
            {
                // Only top-level files are searched, and the suffix check is case-sensitive, so a
                // file named Foo.DLL is skipped. A file that fails to load throws out to Main's
                // catch, which ends startup.
                var dlls = Directory.GetFiles(ModuleDir);
                var dllFiles = dlls.Where(t => t.EndsWith(".dll"));
                foreach (var dllFile in dllFiles)
                {
                    Assembly assembly = Assembly.LoadFile(dllFile);
                    mvcBuilder.AddApplicationPart(assembly);
                }
            }
        }

        public static void Dispose()
        {
            // The null-conditional calls make this do nothing if Main has not yet built the host.
            app?.Services.GetRequiredService<MELLARIAMonitor>().Dispose();
            app?.DisposeAsync();
        }

        public class MethodBaseConverter : JsonConverter<MethodBase>
        {
            public override MethodBase Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Only serialization is supported, so a request body that binds to a MethodBase
                // fails here.
                throw new NotSupportedException("Deserialization of MethodBase is not supported.");
            }

            public override void Write(Utf8JsonWriter writer, MethodBase value, JsonSerializerOptions options)
            {
                writer.WriteStringValue(value.ToString());
            }
        }
    }
}
