/*
 * JSON shape of a server status reply: whether the server answers, plus its current and maximum
 * player counts.
 */
using Newtonsoft.Json;

namespace ZentaNo.Models
{
    public class MinecraftServerResponse
    {
        [JsonProperty("online")]
        public bool Online { get; set; }

        [JsonProperty("players")]
        public PlayersData Players { get; set; }
    }

    public class PlayersData
    {
        [JsonProperty("online")]
        public int Online { get; set; }

        [JsonProperty("max")]
        public int Max { get; set; }
    }
}
