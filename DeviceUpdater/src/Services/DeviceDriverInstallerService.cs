/*
 * Checks whether a Windows driver for one USB device, identified by vendor and product ID, is
 * present, and installs or removes it. The constructor builds the device ID and the query URL once
 * and runs a first search, so DriverIsInstalled is set as soon as the object exists.
 * InstallDriverAsync gets a download link and hash from the web service, downloads a zip into a
 * temporary folder, checks its MD5 hash, unpacks it and installs the first .inf file. Each failure
 * becomes one DeviceDriverInstallError value. Install and uninstall both end by searching again,
 * and IsInstalling keeps installs from overlapping.
 */
using CoreResources.MVVM;
using DeviceUpdater.Interfaces;
using DeviceUpdater.Models;
using DeviceUpdaterLibrary.Services;
using DriverInstallerLibrary;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DeviceUpdater.Services
{
    public class DeviceDriverInstallerService : BindableBase, IDeviceDriverInstallerService
    {
        #region Fields

        private readonly string requestUrl;
        /// <summary>
        /// Request URL with authentication, vendor ID and product ID as query parameters; it is
        /// built once in the constructor and reused for every metadata request.
        /// </summary>
        private readonly string fullRequestUrl;
        private readonly string webServiceAuthentication;
        private readonly string vendorId;
        private readonly string productId;
        private readonly string deviceId;

        private bool driverIsInstalled;
        /// <summary>
        /// True only while InstallDriverAsync is between its guard checks and its finally block;
        /// while it is true, another call returns IsInstalling.
        /// </summary>
        private bool isInstalling;

        #endregion

        #region Public properties

        public bool DriverIsInstalled
        {
            get
            {
                return driverIsInstalled;
            }
            private set
            {
                SetProperty(ref driverIsInstalled, value);
            }
        }

        public bool IsInstalling
        {
            get
            {
                return isInstalling;
            }
            private set
            {
                SetProperty(ref isInstalling, value);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// All four arguments are required, and a null one throws ArgumentNullException before any
        /// field is built. The constructor ends with a driver search, so creating the service
        /// searches for drivers at once.
        /// </summary>
        public DeviceDriverInstallerService(string requestUrl, string webServiceAuthentication, string vendorId, string productId)
        {
            this.requestUrl = requestUrl ?? throw new ArgumentNullException(nameof(requestUrl));
            this.webServiceAuthentication = webServiceAuthentication ?? throw new ArgumentNullException(nameof(webServiceAuthentication));
            this.vendorId = vendorId ?? throw new ArgumentNullException(nameof(vendorId));
            this.productId = productId ?? throw new ArgumentNullException(nameof(productId));
            
            fullRequestUrl = $"{requestUrl}?auth={webServiceAuthentication}&vid={vendorId}&pid={productId}";

            // For vendorId "1234" and productId "ABCD" this gives USB\VID_1234&PID_ABCD, the form
            // Windows uses for USB hardware IDs; FindDrivers and RemoveDevices both use it.
            deviceId = $"USB\\VID_{vendorId}&PID_{productId}";

            SearchForDeviceDriver();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The driver counts as installed when at least one .inf file is found for the device ID.
        /// The method stores the answer in DriverIsInstalled and returns it.
        /// </summary>
        public bool SearchForDeviceDriver()
        {
            List<string> infFiles = OemDriverTools.FindDrivers(deviceId);
            DriverIsInstalled = infFiles.Count != 0;

            return DriverIsInstalled;
        }

        public async Task<InstallDeviceDriverResult> InstallDriverAsync()
        {
            // This check and the flag set below have no await between them, so on one thread a
            // second call cannot start between them.
            if (IsInstalling)
            {
                return new InstallDeviceDriverResult(false, DeviceDriverInstallError.IsInstalling);
            }

            // A driver that is already installed counts as success without any network access, and
            // IsInstalling is not changed.
            SearchForDeviceDriver();
            if (DriverIsInstalled)
            {
                return new InstallDeviceDriverResult(true, DeviceDriverInstallError.None);
            }

            // From here on every return passes through the finally block, which resets this flag.
            IsInstalling = true;
            string temporaryDirectory = null;

            try
            {
                // Only an explicit false stops the install; a null result lets it continue.
                bool? isAdministrator = CoreResources.Services.UserPrivilegesService.IsAdministrator();
                if (isAdministrator == false)
                {
                    return new InstallDeviceDriverResult(false, DeviceDriverInstallError.MissingRights);
                }

                using (WebClient webClient = new WebClient())
                {
                    string jsonResponse = null;

                    try
                    {
                        // Any error on the metadata request is reported as DownloadFailed.
                        jsonResponse = await webClient.DownloadStringTaskAsync(fullRequestUrl);
                    }
                    catch (Exception)
                    {
                        return new InstallDeviceDriverResult(false, DeviceDriverInstallError.DownloadFailed);
                    }

                    DriverData driverData = null;
                    try
                    {
                        driverData = JsonConvert.DeserializeObject<DriverData>(jsonResponse);
                        // An empty link or hash is thrown into the catch below, so malformed JSON,
                        // a null object and missing fields all give ParseError.
                        if (string.IsNullOrEmpty(driverData?.DownLoadLink))
                        {
                            throw new Exception();
                        }

                        if (string.IsNullOrEmpty(driverData?.DriverHash))
                        {
                            throw new Exception();
                        }
                    }
                    catch
                    {
                        return new InstallDeviceDriverResult(false, DeviceDriverInstallError.ParseError);
                    }

                    // The path goes into the outer variable so the finally block can delete the
                    // folder on every later exit.
                    if (!IOService.GetTemporaryDirectory(out temporaryDirectory, out string _))
                    {
                        return new InstallDeviceDriverResult(false, DeviceDriverInstallError.CreateTemporaryDirectoryFailed);
                    }

                    string localFilePath = Path.Combine(temporaryDirectory, "driver.zip");

                    try
                    {
                        await webClient.DownloadFileTaskAsync(new Uri(driverData.DownLoadLink), localFilePath);
                        if (!File.Exists(localFilePath))
                        {
                            return new InstallDeviceDriverResult(false, DeviceDriverInstallError.DownloadFailed);
                        }

                        // The computed hash must equal DriverHash exactly, because string.Equals
                        // is ordinal and case-sensitive. A failed hash computation also gives
                        // WrongHash.
                        if (!IOService.GetMD5Hash(localFilePath, out string localHash) || !localHash.Equals(driverData.DriverHash))
                        {
                            return new InstallDeviceDriverResult(false, DeviceDriverInstallError.WrongHash);
                        }
                    }
                    catch (Exception)
                    {
                        return new InstallDeviceDriverResult(false, DeviceDriverInstallError.DownloadFailed);
                    }

                    string extractFolderPath = Path.Combine(temporaryDirectory, "driver");
                    DirectoryInfo folder = new DirectoryInfo(extractFolderPath);

                    // Unzipping runs on a thread-pool thread, so the caller's thread is not
                    // blocked while the archive unpacks.
                    bool unzipped = await Task.Run(() =>
                    {
                        return IOService.UnzipFiles(localFilePath, extractFolderPath, out _);
                    });

                    if (!unzipped)
                    {
                        folder.Create();
                        return new InstallDeviceDriverResult(false, DeviceDriverInstallError.UnzipFailed);
                    }

                    string infFilePath = null;
                    try
                    {
                        string[] extractedInfFiles = Directory.GetFiles(extractFolderPath, "*.inf");
                        if (extractedInfFiles == null || extractedInfFiles.Length == 0)
                        {
                            return new InstallDeviceDriverResult(false, DeviceDriverInstallError.FileNotFound);
                        }

                        // When several .inf files are unpacked, only the first one returned by
                        // Directory.GetFiles is installed.
                        infFilePath = extractedInfFiles[0];
                    }
                    catch
                    {
                        return new InstallDeviceDriverResult(false, DeviceDriverInstallError.FileNotFound);
                    }

                    if (SetupApi.InstallDriver(infFilePath, out string reboot))
                    {
                        return new InstallDeviceDriverResult(true, DeviceDriverInstallError.None);
                    }

                    return new InstallDeviceDriverResult(false, DeviceDriverInstallError.InstallationFailed);
                }
            }
            finally
            {
                if (!string.IsNullOrEmpty(temporaryDirectory))
                {
                    IOService.DeleteFolder(temporaryDirectory);
                }

                // The search runs before IsInstalling is cleared, so observers already see the
                // final DriverIsInstalled value when the busy flag drops.
                SearchForDeviceDriver();

                IsInstalling = false;
            }
        }

        /// <summary>
        /// Removes devices that match the device ID, then uninstalls the driver package named by
        /// the file name of the first .inf found. Returns true only if that uninstall reports
        /// success, and false when no driver is found. The finally block refreshes
        /// DriverIsInstalled even when a call throws, and the exception still reaches the caller.
        /// </summary>
        public bool UninstallDriver()
        {
            try
            {
                SetupApi.RemoveDevices(deviceId, out List<string> success, out List<string> fail);

                List<string> infFiles = OemDriverTools.FindDrivers(deviceId);
                if (infFiles != null && infFiles.Count > 0)
                {
                    string[] oemFiles = infFiles
                        .Select(o =>
                        {
                            return Path.GetFileName(o);
                        })
                        .ToArray();

                    if (SetupApi.UninstallDriver(oemFiles[0], out string reboot))
                    {
                        return true;
                    }
                }

                return false;
            }
            finally
            {
                SearchForDeviceDriver();
            }
        }

        #endregion
    }
}
