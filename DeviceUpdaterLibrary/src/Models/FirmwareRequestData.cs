/*
 * Plain data object that Json.NET fills from a firmware request response, mapping each property by
 * its own name. Every value stays a string; FirmwareInformation reads the version, file name,
 * download link, hash, changelog text and Recommended flag.
 */
using Newtonsoft.Json;

namespace DeviceUpdaterLibrary.Models
{
    public class FirmwareRequestData
    {
        [JsonProperty] public string Customer { get; set; }
        [JsonProperty] public string Version { get; set; }
        [JsonProperty] public string FirmwareFilename { get; set; }
        [JsonProperty] public string ChangelogFilename { get; set; }
        [JsonProperty] public string ChangelogText { get; set; }
        [JsonProperty] public string FirmwareHash { get; set; }
        [JsonProperty] public string CustomerHash { get; set; }
        [JsonProperty] public string FirmwareDownload { get; set; }
        [JsonProperty] public string ChangelogDownload { get; set; }
        [JsonProperty] public string Recommended { get; set; }

    }
}
