/*
 * ASP.NET Core middleware that turns WebSocket requests into log-relay connections and passes
 * every other request down the pipeline. Each accepted socket gets a fresh GUID id and is
 * registered with the shared WsLogService. Each complete text message is then read and handed to
 * the service under that id until the client aborts or the socket leaves the Open state. The id is
 * unregistered afterwards, also after an exception.
 */
using MonitorServiceAspnet.LoggerServer;
using System.Net.WebSockets;
using System.Text;

namespace MonitorServiceAspnet.Middleware
{
    public class WebSocketLogMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly WsLogService _logService;

        public WebSocketLogMiddleware(RequestDelegate next, WsLogService logService)
        {
            _next = next;
            _logService = logService;
        }

        public async Task Invoke(HttpContext context)
        {

            if (!context.WebSockets.IsWebSocketRequest)
            {
                // Non-WebSocket requests return right after the rest of the pipeline finishes.
                await _next.Invoke(context);
                return;
            }

            // RequestAborted fires when the client disconnects, ending both the loop and any
            // pending receive.
            CancellationToken ct = context.RequestAborted;
            WebSocket currentSocket = await context.WebSockets.AcceptWebSocketAsync();
            var socketId = Guid.NewGuid().ToString();
            try
            {
                _logService.Register(socketId, currentSocket, ct);
                string? msg;
                while (true)
                {
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    // Returns null for binary messages and for the close frame, so those are never
                    // forwarded.
                    msg = await ReceiveStringAsync(currentSocket, ct);
                    if (!string.IsNullOrEmpty(msg))
                    {
                        _logService.ReceiveMsg(socketId, msg);
                    }

                    // An empty result while the socket is still open, e.g. an empty text message
                    // or a binary one, just waits for the next message.
                    if (string.IsNullOrEmpty(msg) && currentSocket.State != WebSocketState.Open)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            // Placed after the catch, so it runs both when the loop ends normally and after an
            // exception was printed.
            _logService.Unregister(socketId);
        }

        private static Task SendStringAsync(WebSocket socket, string data, CancellationToken ct = default)
        {
            var buffer = Encoding.UTF8.GetBytes(data);
            var segment = new ArraySegment<byte>(buffer);
            return socket.SendAsync(segment, WebSocketMessageType.Text, true, ct);
        }

        private static async Task<string?> ReceiveStringAsync(WebSocket socket, CancellationToken ct = default)
        {
            // A message larger than 8192 bytes arrives over several receives, which are joined in
            // the stream until EndOfMessage.
            var buffer = new ArraySegment<byte>(new byte[8192]);
            using (var ms = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    ct.ThrowIfCancellationRequested();

                    result = await socket.ReceiveAsync(buffer, ct);
                    ms.Write(buffer.Array!, buffer.Offset, result.Count);
                }
                while (!result.EndOfMessage);

                // Rewinds before reading, since the writes left the position at the end.
                ms.Seek(0, SeekOrigin.Begin);
                // The type of the final frame decides whether the joined bytes are decoded as
                // UTF-8 text.
                if (result.MessageType != WebSocketMessageType.Text)
                {
                    return null;
                }

                using (var reader = new StreamReader(ms, Encoding.UTF8))
                {
                    return await reader.ReadToEndAsync();
                }
            }


        }

    }
}
