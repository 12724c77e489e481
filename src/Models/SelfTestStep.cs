/*
 * Describes one self-test step as JSON: its name, outcome texts, optional item count, duration in
 * milliseconds and a message.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BaseLinker.Models
{
    public class SelfTestStep
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("resultText")]
        public string ResultText { get; set; }

        /// <summary>
        /// It is nullable so that steps without a count serialise as null rather than zero.
        /// </summary>
        [JsonProperty("items")]
        public int? Items { get; set; }

        [JsonProperty("timeMs")]
        public long TimeMs { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
