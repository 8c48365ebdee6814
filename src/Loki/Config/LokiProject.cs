using Newtonsoft.Json;

namespace Loki.Config
{
    /// <summary>
    /// The contents of a .lokproj file; the JsonProperty names are the keys of the template.
    /// </summary>
    public class LokiProject
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        /// <summary> Full paths of the .loki files the build skips. </summary>
        [JsonProperty("ignore")]
        public List<string> Ignore { get; set; } = new List<string>();

        /// <summary> Full paths of the imported .lid packages. </summary>
        [JsonProperty("import")]
        public List<string> Import { get; set; } = new List<string>();
    }
}
