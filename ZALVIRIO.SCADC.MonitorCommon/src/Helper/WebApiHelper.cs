/*
 * Builds a request to one fixed url and returns the raw response text from WebHelper.SendText, so
 * a non-success status surfaces as HttpRequestException. GET sends no body; other methods send the
 * data as JSON and can add headers.
 */
using Newtonsoft.Json;
using System.Text;

namespace ZALVIRIO.SCADC.MonitorCommon.Helper
{
    /// <summary>
    /// 对一个Url的WebApi请求，返回响应文本
    /// </summary>
    public class WebApiHelper
    {
        private readonly string url;

        public WebApiHelper(string url)
        {
            this.url = url;
        }

        public string GET<T>()
        {
            return Request<T>(null, "GET", "application/json");
        }

        /// <summary>
        /// POST请求，一个参数时以其JSON为请求体，多个参数时以JSON数组为请求体
        /// </summary>
        public string POST<T>(params object[] args)
        {
            // No arguments send an empty body, and one argument is serialized alone. Two or more
            // are sent as a JSON array, so POST<T>("a", 1) sends ["a",1].
            object data = args == null || args.Length == 0 ? null : args.Length == 1 ? args[0] : args;
            return Request<T>(data, "POST", "application/json");
        }

        public string Request<T>(object data, string method, string contentType, Dictionary<string, string> headers = null, bool recordBody = true)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (method != "GET")
            {
                // A null body becomes an empty string, not the JSON null. recordBody false keeps
                // the body out of the debug log.
                var body = data == null ? "" : JsonConvert.SerializeObject(data);
                if (recordBody)
                {
                    NLogHelper.Debug($"{method} {url} {body}");
                }
                request.Content = new StringContent(body, Encoding.UTF8, contentType);
            }
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                // Header formats are not checked here. A content header such as Content-Type is
                // rejected on request headers and silently dropped.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return WebHelper.SendText(request);
        }
    }
}
