/*
 * Asks a web service whether a newer software version exists and returns the reported version and
 * download link. Each instance runs only one check at a time. The download and JSON parsing run on
 * a thread-pool thread, and a missing response or a parse error ends in an unsuccessful result,
 * not an exception.
 */
namespace DeviceUpdater.Services
{
    using DeviceUpdater.Models;
    using DeviceUpdaterLibrary.Services;
    using Newtonsoft.Json;
    using System;
    using System.Threading.Tasks;

    public class SoftwareUpdateService
    {
        #region Fields

        private bool isBusy;

        #endregion

        #region Methods

        public async Task<SoftwareUpdateCheckResult> CheckForSoftwareUpdate(string requestUrl)
        {
            // A call made during a running check returns an unsuccessful result with null version
            // and link, the same as when no response arrives.
            if (isBusy)
            {
                return new SoftwareUpdateCheckResult(false, null, null);
            }

            isBusy = true;

            try
            {
                return await Task.Run(async () =>
                {
                    var result = await DownloadService.DownloadStringAsync(requestUrl);
                    var responseString = result.Value;

                    // With no response string there is nothing to parse, so the check fails.
                    if (responseString == null)
                    {
                        return new SoftwareUpdateCheckResult(false, null, null);
                    }

                    try
                    {
                        SoftwareUpdateCheckRequestData responseData = JsonConvert.DeserializeObject<SoftwareUpdateCheckRequestData>(responseString);
                        // Success needs both a version and a link. If only one is present, the
                        // result is unsuccessful but still carries the value that was read.
                        if (string.IsNullOrEmpty(responseData?.CurrentVersion) || string.IsNullOrEmpty(responseData?.DownLoadLink))
                        {
                            return new SoftwareUpdateCheckResult(false, responseData?.CurrentVersion, responseData?.DownLoadLink);
                        }
                        else
                        {
                            return new SoftwareUpdateCheckResult(true, responseData.CurrentVersion, responseData.DownLoadLink);
                        }
                    }
                    catch
                    {
                        return new SoftwareUpdateCheckResult(false, null, null);
                    }
                });
            }
            finally
            {
                // Cleared in finally, so an exception does not leave the service stuck as busy.
                isBusy = false;
            }
        }

        #endregion
    }
}
