/*
 * Holds the JSON message shapes used to talk to the IoT side, with wire names fixed by Newtonsoft
 * JsonProperty attributes. IOTApiRequestModel and IOTApiResponseModel<T> form a JSON-RPC style
 * call and reply, with the request's arguments nested under params.args. IOTRequestModel and
 * IOTRequestDtlModel describe a request that carries a type and a params dictionary.
 * IOTResponseModel is the acknowledgement that goes back; its main constructor stamps an id and a
 * millisecond timestamp and fills a params object that callers such as DriveUpgradeModel later
 * change key by key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace ZALVIRIO.SCADC.MonitorCommon.Models
{
    public class IOTApiRequestModel
    {
        [JsonProperty("id")]
        public string ID { get; set; }
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; }
        [JsonProperty("method")]
        public string Method { get; set; }
        [JsonProperty("params")]
        public IOTApiRequestParamsModel Params { get; set; }
        public class IOTApiRequestParamsModel
        {
            [JsonProperty("args")]
            public ArgumentModel Args { get; set; }
            [JsonProperty("model")]
            public string Model { get; set; }
            [JsonProperty("tag")]
            public string Tag { get; set; }
            [JsonProperty("service")]
            public string Service { get; set; }
            [JsonProperty("app")]
            public string App { get; set; }
            [JsonProperty("login")]
            public string Login { get; set; }
            [JsonProperty("password")]
            public string Password { get; set; }
            /// <summary>
            /// Created empty, so Context is serialized as {} instead of null unless a caller
            /// replaces it.
            /// </summary>
            [JsonProperty("context")]
            public Dictionary<string, object> Context { get; set; } = new Dictionary<string, object>();
        }

        public class ArgumentModel
        {
            [JsonProperty("ids")]
            public List<string> Ids { get; set; }
            [JsonProperty("values")]
            public Dictionary<string, string> Values { get; set; }
            [JsonProperty("entityId")]
            public string EntityId { get; set; }
            [JsonProperty("channel")]
            public string Channel { get; set; }
            [JsonProperty("filter")]
            public object Filter { get; set; }
            [JsonProperty("properties")]
            public object Properties { get; set; }
            [JsonProperty("valuesList")]
            public List<Dictionary<string,object>> ValuesList { get; set; }
            /// <summary>
            /// Defaults to true, so incoming JSON without "useDisplayForModel" still reads as true.
            /// </summary>
            [JsonProperty("useDisplayForModel")]
            public bool UseDisplayForModel { get; set; } = true;
        }
    }
    
    /// <summary>
    /// T is the shape of "result"; "error" is left untyped as object.
    /// </summary>
    public class IOTApiResponseModel<T>
    {
        [JsonProperty("result")]
        public T Result { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("error")]
        public object Error { get; set; }
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; }
    }
    public class IOTRequestDtlModel
    {
        [JsonProperty("dataType")]
        public string Type { get; set; }
        [JsonProperty("params")]
        public Dictionary<string, object> Params { get; set; }
        [JsonProperty("extra")]
        public string Extra { get; set; }
    }
    public class IOTRequestModel
    {
        [JsonProperty("ts")]
        public long Ts { get; set; }
        [JsonProperty("reporter")]
        public string Reporter { get; set; }
        [JsonProperty("requestid")]
        public string RequestID { get; set; }
        [JsonProperty("type")]
        public Enum.IOTCooperateType Type { get; set; }
        [JsonProperty("data")]
        public IOTRequestDtlModel Data { get; set; }
    }

    public class IOTResponseModel
    {
        [JsonProperty("id")]
        public string ID { get; set; }
        [JsonProperty("ts")]
        public long Ts { get; set; }
        [JsonProperty("reporter")]
        public string Reporter { get; set; }
        /// <summary>
        /// This writes "requestId", while IOTRequestModel maps "requestid". Newtonsoft matches
        /// names case-insensitively when reading, but it writes the exact spelling given here.
        /// </summary>
        [JsonProperty("requestId")]
        public string RequestId { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("data")]
        public IOTResponseDtlModel Data { get; set; }

        /// <summary>
        /// Used for deserialization. It leaves Data null, unlike the other constructor.
        /// </summary>
        public IOTResponseModel()
        {

        }

        /// <summary>
        /// code defaults to "200" and funType to "EdgeProjectAck". DriveUpgradeModel passes "201"
        /// and "DriveUpgradeAck" instead.
        /// </summary>
        public IOTResponseModel(string reporter, string requestid, string msg = "", string error = "", int process = 0,
                    Dictionary<string, object> value = null,object extData=null, string funType = "EdgeProjectAck", string code="200")
        {
            // Worked example: one second after 1970-01-01 UTC is 10,000,000 ticks, and dividing by
            // TicksPerMillisecond (10,000) gives Ts = 1000.
            long currentTicks = DateTime.Now.ToUniversalTime().Ticks;
            // The "N" format gives 32 hex digits with no hyphens.
            ID = Guid.NewGuid().ToString("N");
            // Unix time in milliseconds.
            Ts = (currentTicks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond;
            Reporter = reporter;
            RequestId = requestid;
            Type = funType;
            Data = new IOTResponseDtlModel();
            // The keys code, msg, error and process are always present in params, with msg and
            // error defaulting to "" and process to 0.
            Data.Params["code"] = code;
            Data.Params["msg"] = msg;
            Data.Params["error"] = error;
            Data.Params["process"] = process;
            Data.ExtData= extData;
        }
        
    }

    public class IOTResponseDtlModel
    {
        /// <summary>
        /// The constructor never sets DataType, so it is serialized as null unless a caller assigns
        /// it.
        /// </summary>
        [JsonProperty("dataType")]
        public string DataType { get; set; }
        [JsonProperty("extData")]
        public object ExtData { get; set; }
        /// <summary>
        /// Params is initialized here so that indexer writes, such as Params["code"], work on a
        /// freshly built object.
        /// </summary>
        [JsonProperty("params")]
        public JObject Params { get; set; } = new JObject();
    }
}
