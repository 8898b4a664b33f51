/*
 * Envelope for a JSON-RPC 2.0 request: the version field defaults to "2.0", and parameters are
 * passed positionally as a list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.iiko.Front.Tariffing.PipeDto
{
    public class JsonRpcRequest
    {
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; } = "2.0";
        [JsonProperty("method")]
        public string Method { get; set; }
        [JsonProperty("params")]
        public List<object> Params { get; set; }
    }
}
