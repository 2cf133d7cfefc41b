/*
 * Maps one JSON notification from the tracing channel; each property binds to the snake_case key
 * named in its attribute.
 */
using System;
using System.Text.Json.Serialization;

namespace CommonUtils.WRT.Data
{
    public class WRTNotification
    {
        [JsonPropertyName("notif_data")]
        public string Data { get; set; }

        [JsonPropertyName("notif_msg")]
        public string Message { get; set; }

        [JsonPropertyName("notif_type")]
        public string Type { get; set; }
    }
}
