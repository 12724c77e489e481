/*
 * Carries a self-test's overall success and message as JSON, plus a pre-created list of steps that
 * is never null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BaseLinker.Models
{
    public class SelfTestResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("steps")]
        public List<SelfTestStep> Steps { get; } = new List<SelfTestStep>();
    }
}
