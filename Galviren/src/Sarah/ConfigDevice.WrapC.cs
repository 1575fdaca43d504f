using Newtonsoft.Json;

namespace Sarah
{
    public partial class ConfigDevice
    {
        /// <summary>
        /// The codes as the device list shows them ("bill1; pay1").
        /// </summary>
        [JsonIgnore]
        public string CodesText => string.Join("; ", Codes ?? new System.Collections.Generic.List<string>());
    }
}
