/*
 * Static client for an IoT platform's JSON-RPC 2.0 HTTP API. Init stores a default host and port
 * in static fields, and every method that takes ip/port falls back to them separately when an
 * argument is missing. IotLogin posts a request to the login endpoint, and GetIotToken uses it to
 * pull result.data.token out of the reply. IotRpc fetches that token and sends it as a Bearer
 * header to the service endpoint. GetMqttAddress and GetLokiAddress each build a service request,
 * send it through IotRpc and return result.data as text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System;
using System.Collections.Generic;

namespace ZALVIRIO.SCADC.MonitorCommon.Helper
{
    public static class IIOTHelper
    {
        #region iot平台 

        /// <summary>
        /// Default host, used whenever a caller passes a null or whitespace ip; only Init sets it.
        /// </summary>
        static string _ip;
        /// <summary>
        /// Default port kept as text and converted with Convert.ToInt32 on every call, so a
        /// non-numeric value throws FormatException at call time, while null converts to 0.
        /// </summary>
        static string _port;

        /// <summary>
        /// Sets the defaults the other methods fall back to and does no checking; call it before
        /// any call that omits ip or port.
        /// </summary>
        public static void Init(string ip, string port) {
            _ip = ip;
            _port = port;
        }

        /// <summary>
        /// 获取IOT平台的Token信息
        /// </summary>
        public static string GetIotToken(string ip = null, int? port = null)
        {
            // Each argument falls back on its own, so a caller can pass only ip and still get the
            // default port.
            if (string.IsNullOrWhiteSpace(ip)) {
                ip = _ip;
            }
            if (!port.HasValue) {
                port = Convert.ToInt32(_port);
            }
            // Every failure in this block, including the two explicit throws below, is caught and
            // rethrown wrapped, so the caller gets one exception whose message holds the inner
            // exception's full text.
            try
            {
                // ID is a fresh GUID in "N" format (32 hex digits, no hyphens), so each request
                // has a distinct id.
                var request = new IOTApiRequestModel
                {
                    ID = Guid.NewGuid().ToString("N"),
                    Method = "service",
                    JsonRpc = "2.0",

                    Params = new IOTApiRequestModel.IOTApiRequestParamsModel()
                    {
                        Model = "",
                        App = "base",
                        Tag = "master",
                        Login = "superuser",
                        Password = "<password>",
                        Args = new IOTApiRequestModel.ArgumentModel()
                    }
                };

                // JObject is used as T so the result can be navigated by key below.
                var res = IotLogin<JObject>(request, ip, port);
                if (res == null)
                {
                    throw new Exception($"获取IOT平台的Token信息失败({ip}:{port})，原因：服务器无响应");
                }
                // Error is turned into a string, so any non-empty error value, whether text or an
                // object, counts as failure.
                if (!string.IsNullOrEmpty(Convert.ToString(res.Error)))
                {
                    throw new Exception($"获取IOT平台的Token信息失败({ip}:{port})，原因：{res.Error}");
                }

                // Expects a reply shaped {result:{data:{token:...}}}; a missing key produces a
                // NullReferenceException here, which the catch below wraps.
                return res.Result["data"]["token"].ToString();
            }
            catch (Exception ex)
            {
                throw new Exception($"获取IOT平台的MToken信息失败({ip}:{port})，IOT服务器、端口无效，请检查配置，错误信息：{ex}");
            }
        }

        /// <summary>
        /// arm_base登录
        /// </summary>
        public static IOTApiResponseModel<T> IotLogin<T>(IOTApiRequestModel model, string ip = null, int? port = null)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                ip = _ip;
            }
            if (!port.HasValue)
            {
                port = Convert.ToInt32(_port);
            }
            // Login endpoint, called without an Authorization header, unlike the service endpoint
            // in IotRpc.
            WebApiHelper webApiHelper = new WebApiHelper($"http://{ip}:{port}/api/root/rpc/login");

            string json = webApiHelper.Request<object>(model, "POST", "application/json");
            return Newtonsoft.Json.JsonConvert.DeserializeObject<IOTApiResponseModel<T>>(json);
        }

        /// <summary>
        /// iot平台方法调用接口，基本所有iot平台调用都调用该接口
        /// </summary>
        public static IOTApiResponseModel<T> IotRpc<T>(IOTApiRequestModel model, bool recordBody = true, string ip = null, int? port = null)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                ip = _ip;
            }
            if (!port.HasValue)
            {
                port = Convert.ToInt32(_port);
            }
            string Url = $"http://{ip}:{port}/api/root/rpc/service";

            WebApiHelper webApiHelper = new WebApiHelper(Url);
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // A fresh login runs on every IotRpc call because the token is not cached, so each RPC
            // costs two HTTP round-trips; a login failure comes out as GetIotToken's wrapped
            // exception.
            string token = GetIotToken(ip, port);
            token = "Bearer " + token;
            headers.Add("Authorization", token);
            // recordBody is passed to WebApiHelper.Request unchanged.
            string res = webApiHelper.Request<object>(model, "POST", "application/json", headers, recordBody);

            return JsonConvert.DeserializeObject<IOTApiResponseModel<T>>(res);
        }

        /// <summary>
        /// 获取iot平台的mqtt地址
        /// </summary>
        public static string GetMqttAddress(string entityId, string ip = null, int? port = null)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                ip = _ip;
            }
            if (!port.HasValue)
            {
                port = Convert.ToInt32(_port);
            }
            // Created before the try so the catch block can log the request that was being sent.
            var req = new IOTApiRequestModel();
            try
            {



                req.ID = Guid.NewGuid().ToString("N");
                req.Method = "service";
                req.JsonRpc = "2.0";

                // Asks the getIpAddressById service of iiot_thing_entity for the address of the
                // given entity's mqtt channel.
                req.Params = new IOTApiRequestModel.IOTApiRequestParamsModel
                {
                    Model = "iiot_thing_entity",
                    App = "iiot_thing",
                    Tag = "master",
                    Service = "getIpAddressById",
                    Args = new IOTApiRequestModel.ArgumentModel
                    {
                        EntityId = entityId,
                        Channel = "mqtt"
                    }
                };

                // The resolved ip and port are forwarded so that the token request and the RPC
                // both go to the same host.
                var res = IotRpc<JObject>(req, true, ip, port);

                if (res == null)
                {
                    throw new Exception($"获取IOT平台的Mqtt服务器地址信息失败({ip}:{port})，原因：服务器无响应");
                }
                if (!string.IsNullOrEmpty(Convert.ToString(res.Error)))
                {
                    throw new Exception($"获取IOT平台的Mqtt服务器地址信息失败({ip}:{port})，原因：{res.Error}");
                }

                // If data is a JSON string, its plain text is returned; an object or array comes
                // back as its JSON text.
                return res.Result["data"].ToString();
            }
            catch (Exception ex)
            {
                // Both the exception and the serialized request are logged before the wrapped
                // rethrow.
                NLogHelper.Warn($"获取IOT平台MQTT信息失败({ip}:{port})：{ex}");
                NLogHelper.Warn("请求参数：" + Newtonsoft.Json.JsonConvert.SerializeObject(req));
                throw new Exception($"获取IOT平台的Mqtt服务器地址信息失败({ip}:{port})，IOT服务器、端口无效，请检查配置，错误信息：{ex}");

            }
        }

        /// <summary>
        /// Takes no host arguments, so IotRpc uses the Init defaults; it also adds uid and lang
        /// entries to the request context, which GetMqttAddress does not.
        /// </summary>
        public static string GetLokiAddress()
        {
            var req = new IOTApiRequestModel();
            try
            {

                req.ID = Guid.NewGuid().ToString("N");
                req.Method = "service";
                req.JsonRpc = "2.0";
                req.Params = new IOTApiRequestModel.IOTApiRequestParamsModel
                {
                    Model = "iiot_log_loki",
                    App = "iiot_log_loki",
                    Tag = "master",
                    Service = "getLokiUrl",
                };
                req.Params.Context.Add("uid", "");
                req.Params.Context.Add("lang", "zh_CN");
                req.Params.Args = new IOTApiRequestModel.ArgumentModel();

                var res = IotRpc<JObject>(req);

                if (res == null)
                {
                    throw new Exception($"获取IOT平台的Mqtt服务器地址信息失败({_ip}:{_port})，原因：服务器无响应");
                }
                if (!string.IsNullOrEmpty(Convert.ToString(res.Error)))
                {
                    throw new Exception($"获取IOT平台Loki信息失败({_ip}:{_port})，原因：{res?.Error}");
                }

                return res.Result["data"].ToString();
            }
            catch (Exception ex)
            {
                NLogHelper.Warn($"获取IOT平台Loki信息失败({_ip}:{_port})：{ex}");
                NLogHelper.Warn("请求参数：" + Newtonsoft.Json.JsonConvert.SerializeObject(req));
                throw new Exception($"获取IOT平台Loki信息失败({_ip}:{_port})，IOT服务器、端口无效，请检查配置，错误信息：{ex}");

            }
        }

        #endregion

    }
}
