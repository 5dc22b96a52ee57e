/*
 * Pair of a download link and a driver hash, both included in Newtonsoft JSON serialization
 * through JsonProperty.
 */
using Newtonsoft.Json;

namespace DeviceUpdater.Models
{
    public class DriverData
    {
        #region Properties

        [JsonProperty]
        public string DownLoadLink
        {
            get;
            set;
        }

        [JsonProperty]
        public string DriverHash
        {
            get;
            set;
        }

        #endregion
    }
}
