/*
 * Sends every request through one shared HttpClient with a five-minute timeout and blocks until
 * the response arrives. SendText returns the body text and throws HttpRequestException, with the
 * status code, for any non-success code. Get and Post deserialize that text into T with Json.NET.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace ZALVIRIO.SCADC.MonitorCommon.Helper
{
    /// <summary>
    /// Http请求帮助类，JSON收发；对方无法连接时抛出HttpRequestException
    /// </summary>
    public static class WebHelper
    {
        private static readonly HttpClient Client = new HttpClient() { Timeout = TimeSpan.FromMinutes(5) };

        public static T Get<T>(string url)
        {
            return Send<T>(new HttpRequestMessage(HttpMethod.Get, url));
        }

        public static T Post<T>(string url, object body = null)
        {
            return Send<T>(new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body == null ? "" : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            });
        }

        private static T Send<T>(HttpRequestMessage request)
        {
            return JsonConvert.DeserializeObject<T>(SendText(request));
        }

        /// <summary>
        /// 发送请求，返回响应文本；非成功状态码抛出HttpRequestException
        /// </summary>
        internal static string SendText(HttpRequestMessage request)
        {
            using var response = Client.Send(request);
            // The body is read before the status check so the error message can include the
            // server's reply.
            var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{request.RequestUri}请求失败({(int)response.StatusCode})：{content}", null, response.StatusCode);
            }
            return content;
        }
    }
}
