/*
 * Classes that Json.NET fills from one entry of the policy's app_settings. An AppSetting holds an
 * application id and settings.general.triggers. Each Trigger has a type, parameters (a delay and
 * oobeproximity) and an action. The action's cmd_param names the command, its data and a target id
 * and name. The JsonProperty attributes bind the snake_case keys to these properties, and a
 * property whose key is absent stays null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PluginUtilities
{
    /// <summary>
    /// An entry of the policy's app_settings
    /// </summary>
    public class AppSetting
    {
        [JsonProperty("application_id")]
        public string ApplicationId { get; set; }

        [JsonProperty("settings")]
        public Settings Settings { get; set; }
    }

    public class Settings
    {
        [JsonProperty("general")]
        public General General { get; set; }
    }

    public class General
    {
        [JsonProperty("triggers")]
        public List<Trigger> Triggers { get; set; }
    }

    public class Trigger
    {
        [JsonProperty("trigger_type")]
        public string TriggerType { get; set; }

        [JsonProperty("trigger_param")]
        public TriggerParam TriggerParam { get; set; }

        [JsonProperty("trigger_action")]
        public TriggerAction TriggerAction { get; set; }
    }

    public class TriggerParam
    {
        /// <summary>
        /// XML duration, e.g. PT1M
        /// </summary>
        [JsonProperty("delay")]
        public string Delay { get; set; }

        [JsonProperty("oobeproximity")]
        public string Oobeproximity { get; set; }
    }

    public class TriggerAction
    {
        [JsonProperty("cmd_param")]
        public CmdParam CmdParam { get; set; }
    }

    public class CmdParam
    {
        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("data")]
        public Data Data { get; set; }

        [JsonProperty("target_id")]
        public string TargetId { get; set; }

        [JsonProperty("target_name")]
        public string TargetName { get; set; }
    }

    /// <summary>
    /// The command's data object; every field of the policy is kept, so it is sent on unchanged.
    /// </summary>
    public class Data
    {
        /// <summary>
        /// Data declares no other members, so JsonExtensionData makes Json.NET put every key of the
        /// data object here. On serializing, the entries are written back as the object's own
        /// properties, so {"title":"Hi","n":2} is sent on as {"title":"Hi","n":2}.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; }
    }
}
