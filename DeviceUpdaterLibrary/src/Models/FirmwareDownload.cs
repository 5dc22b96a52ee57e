/*
 * Downloads one firmware file into a temporary folder and accepts it only if its MD5 hash matches
 * the expected one. DownloadFirmwareAsync lets overlapping callers share one running download, and
 * DownloadFirmwareInternalAsync does the work. FileIsOnDisk is checked before downloading, to
 * reuse an earlier verified file, and again afterwards, to confirm the new one. The verified path
 * lives in localFilePath between calls, and a file with a wrong hash is deleted and forgotten, so
 * the next call downloads it again.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DeviceUpdaterLibrary.Interfaces;
using DeviceUpdaterLibrary.Services;

namespace DeviceUpdaterLibrary.Models
{
    public class FirmwareDownload
    {
        /// <summary>
        /// Holds the download in progress, so a call made while it runs awaits the same work; it is
        /// null when no download is running.
        /// </summary>
        private Task<FirmwareDownloadResult> downloadFirmwareTask;

        private readonly string downloadUrl;
        private readonly string fileHash;
        private readonly string fileName;
        private string localFilePath;

        public FirmwareDownload(string downloadUrl, string fileHash, string fileName)
        {
            this.downloadUrl = downloadUrl;
            this.fileHash = fileHash;
            this.fileName = fileName;
        }

        public async Task<FirmwareDownloadResult> DownloadFirmwareAsync()
        {
            if (downloadFirmwareTask != null)
            {
                return await downloadFirmwareTask;
            }
            downloadFirmwareTask = DownloadFirmwareInternalAsync();
            var result = await downloadFirmwareTask;
            // Cleared after completion, so a later call starts over, and that run first rechecks
            // the file on disk.
            downloadFirmwareTask = null;
            return result;
        }

        private async Task<FirmwareDownloadResult> DownloadFirmwareInternalAsync()
        {
            if (FileIsOnDisk())
            {
                return new FirmwareDownloadResult(true, null, localFilePath);
            }

            if (!IOService.GetTemporaryDirectory(out string tempDownloadFolder, out Exception ex, Defines.CREATE_TEMP_FOLDER_RETRIES))
            {
                return new FirmwareDownloadResult(false, ex, null);
            }

            string targetPath = Path.GetFullPath(Path.Combine(tempDownloadFolder, fileName));
            // Trailing separators are trimmed and one is added back, so the prefix test compares
            // whole folder names. With the folder C:\Temp\abc, the path C:\Temp\abcd\fw.bin does
            // not match, and a fileName such as ..\fw.bin resolves outside the folder and is
            // rejected.
            string basePath = Path.GetFullPath(tempDownloadFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                return new FirmwareDownloadResult(false, new ArgumentException("The firmware file name does not resolve to a location inside the download folder.", "fileName"), null);
            }

            localFilePath = targetPath;
            DownloadFileResult result = await DownloadService.DownloadFileAsync(downloadUrl, localFilePath);
            if (!result.Success)
            {
                return new FirmwareDownloadResult(false, result.Exception, null);
            }

            if (FileIsOnDisk())
            {
                return new FirmwareDownloadResult(true, null, localFilePath);
            }

            return new FirmwareDownloadResult(false, new FileNotFoundException(), null);
        }

        private bool FileIsOnDisk()
        {
            if (localFilePath == null)
            {
                return false;
            }
            bool fileExists = File.Exists(localFilePath);
            // The hash comparison is ordinal and case-sensitive, so a hash that differs only in
            // letter case counts as invalid and the file is deleted.
            bool hashIsValid = fileExists && IOService.GetMD5Hash(localFilePath, out string calculatedHash) && calculatedHash.Equals(fileHash);

            if (fileExists && !hashIsValid)
            {
                try
                {
                    File.Delete(localFilePath);
                }
                catch { }
                localFilePath = null;
            }

            return hashIsValid;
        }
    }
}
