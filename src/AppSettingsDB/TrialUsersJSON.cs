using Newtonsoft.Json;

namespace DimIQ.AppSettingsDB.Trial
{
    /// <summary>The answer of the cloud settings store for the collection of trial users.</summary>
    public class TrialUsersJSON
    {
        [JsonProperty("database")]
        public TrialUser[] Database { get; set; }
    }

    public class TrialUser
    {
        public string email { get; set; }
        public string computer_serial { get; set; }
    }
}
