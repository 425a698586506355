/*
 * Declares the JSON shape used by the HTTP API, the TCP replies and Parse. It has a status that
 * defaults to "ok" and messages keyed by message id, each holding its text and peer_id.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace Alpha4;

public class Messages
{
    public class RootObject
    {
        [JsonProperty("status")]
        public string Status { get; set; } = "ok";

        [JsonProperty("messages")]
        public ConcurrentDictionary<string, Message> Messages { get; set; } = new ();
    }

    public class Message
    {
        [JsonProperty("message")]
        public string message { get; set; }

        [JsonProperty("peer_id")]
        public string peer_id { get; set; }
    }
}
