/*
 * Carries one hub message as JSON through Newtonsoft. Serialize writes the public properties,
 * Deserialize reads them back or gives null for malformed JSON, and Clone joins the two into a
 * copy. ServerStateData and ClientStateData ride inside a packet as its hub and client state.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Sarah;

namespace Galviren
{
    /// <summary>
    /// Message of the MSS messaging hub.
    /// </summary>
    public class Packet
    {
        public string Guid { get; set; }
        public List<string> DestinationGroups { get; set; }
        /// <summary>
        /// Values typed object do not keep their CLR type through JSON. After Deserialize or Clone,
        /// an int stored here comes back as a long, and a nested object comes back as a JObject.
        /// </summary>
        public Dictionary<string, object> Data { get; set; }
        public Dictionary<string, object> StateValues { get; set; }
        public string CommandText { get; set; }
        public DateTime CreationTime { get; set; }
        public string SourceClientKey { get; set; }
        public int ClientAppType { get; set; }
        public string ClientVersion { get; set; }
        public ServerStateData ServerState { get; set; }
        public IDictionary<string, ClientStateData> ClientsState { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Null when the text is not a packet.
        /// </summary>
        public static Packet Deserialize(string packetData)
        {
            try
            {
                return JsonConvert.DeserializeObject<Packet>(packetData);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public Packet Clone()
        {
            // The JSON round trip gives a copy that shares no lists or dictionaries with this
            // packet, with the object values changed as noted at Data.
            return Deserialize(Serialize());
        }
    }

    /// <summary>
    /// State of the hub, sent in its packets.
    /// </summary>
    public class ServerStateData
    {
        public string ServerName { get; set; }
        public string ServerVersion { get; set; }
        public string ServerState { get; set; }
    }

    /// <summary>
    /// What the hub knows of one client.
    /// </summary>
    public class ClientStateData
    {
        public ClientState ClientKeyState { get; set; }
        /// <summary>
        /// Both dictionaries start empty rather than null.
        /// </summary>
        public IDictionary<string, ClientState> DestinationGroupsState { get; set; } = new Dictionary<string, ClientState>();
        public IDictionary<string, IDictionary<string, object>> DestinationGroupsStateValues { get; set; } = new Dictionary<string, IDictionary<string, object>>();
        public bool ReregistrationRequired { get; set; }
    }
}
