/*
 * Wraps WebClient downloads as async calls that report failure by catching exceptions and
 * returning them in a result object with a success flag, instead of throwing. Callers read the
 * flag and, on failure, the stored exception.
 */
using DeviceUpdaterLibrary.Models;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace DeviceUpdaterLibrary.Services
{
    public static class DownloadService
    {
        /// <summary>
        /// Download a webpage as string. Supported url protocols include  http, https and ftp.
        /// </summary>
        /// <param name="url">The url to download content from.</param>
        /// <returns></returns>
        public static async Task<DownloadStringResult> DownloadStringAsync(string url)
        {
            // Each call creates its own WebClient and disposes it when the call ends, so no client
            // state is shared between downloads.
            using (WebClient client = new WebClient())
            {
                try
                {
                    // The await sits inside try, so network, protocol and address errors all
                    // become a failed result with a null value.
                    string content = await client.DownloadStringTaskAsync(url);
                    return new DownloadStringResult(true, content, null);
                }
                catch (Exception e)
                {
                    return new DownloadStringResult(false, null, e);
                }
            }
        }


        /// <summary>
        /// Download a file by http. 
        /// </summary>
        /// <param name="url">file url to be downloaded.</param>
        /// <param name="localFilePath">local file path to store the file.</param>
        /// <returns></returns>
        public static async Task<DownloadFileResult> DownloadFileAsync(string url, string localFilePath)
        {
            using (WebClient client = new WebClient())
            {
                try
                {
                    // Uri construction is inside try as well, so an invalid or null url becomes a
                    // failed result rather than an exception.
                    await client.DownloadFileTaskAsync(new Uri(url), localFilePath);
                    // This check runs after a download that did not throw. A missing file is
                    // reported as a FileNotFoundException inside a failed result.
                    if (File.Exists(localFilePath))
                    {
                        return new DownloadFileResult(true, null);
                    }
                    else
                    {
                        return new DownloadFileResult(false, new FileNotFoundException("No file found at the specified local path after download."));
                    }
                }
                catch (Exception e)
                {
                    return new DownloadFileResult(false, e);
                }
            }
        }
    }
}
