/*
 * Version string and download link, both included in Newtonsoft JSON serialization through
 * JsonProperty.
 */
using Newtonsoft.Json;

namespace DeviceUpdater.Models
{
    public class SoftwareUpdateCheckRequestData
    {
        #region Properties

        [JsonProperty]
        public string CurrentVersion
        {
            get;
            set;
        }

        [JsonProperty]
        public string DownLoadLink
        {
            get;
            set;
        }

        #endregion
    }
}
