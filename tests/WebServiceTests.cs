/*
 * Runs the web-facing services against an in-process VendorWebService stub: the firmware list,
 * firmware downloads, progress reports, the software version check, and a full reader update that
 * ends in a report. xUnit creates a new instance for each test, so every test gets a fresh server
 * with Key registered, and Dispose shuts that server down afterwards. Service builds a
 * FirmwareManagementService for the stub's firmware.php with a chosen device class and key. Each
 * test first publishes firmware or files on the server, then checks what the services return and
 * what the server received.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DeviceInterfaces.RfidReader;
using DeviceUpdater.Factories;
using DeviceUpdater.Services;
using DeviceUpdaterLibrary;
using DeviceUpdaterLibrary.Models;
using Stubs;
using Xunit;
using static Defines;
using LibraryReportService = DeviceUpdaterLibrary.Services.ReportService;

namespace DeviceUpdater.Tests
{
    public class WebServiceTests : IDisposable
    {
        private const string Customer = "CUSTOMER";
        private const string Key = "KEY";
        private readonly VendorWebService server = new VendorWebService();

        public WebServiceTests()
        {
            // Requests made with Key are accepted; a key that was never added, such as WRONG, is
            // refused.
            server.Keys.Add(Key);
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// Defaults to the reader device class and the registered key; tests override either one to
        /// reach the other class or to get a refused request.
        /// </summary>
        private FirmwareManagementService Service(string deviceClass = "Reader-Firmware", string key = Key) =>
            new FirmwareManagementService(server.Url + "firmware.php", Customer, key, deviceClass);

        [Fact]
        public async Task FirmwareListIsSortedCleanedAndGivesItsRecommendation()
        {
            // Reader-Firmware gets 1.10, 1.9 and 1.2.3, two of them marked recommended; the BTR
            // entries belong to another device class and must not appear in this list.
            server.AddFirmware(Customer, Key, "Reader-Firmware", "1.10", new byte[] { 1 }, "a.zip");
            server.AddFirmware(Customer, Key, "Reader-Firmware", "1.9", new byte[] { 2 }, "b.zip", recommended: true);
            server.AddFirmware(Customer, Key, "Reader-Firmware", "1.2.3", new byte[] { 3 }, "c.zip", recommended: true);
            server.AddFirmware(Customer, Key, "BTR-Firmware", "2.0", new byte[] { 4 }, "d.zip");
            server.AddFirmware(Customer, Key, "BTR-Firmware", "2.1", new byte[] { 5 }, "e.zip");

            var service = Service();
            var changed = 0;
            service.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(service.RecommendedFirmware)) changed++; };
            var result = await service.RefreshFirmwareCollection();

            Assert.True(result.Success);
            // 1.2.3 is dropped and the rest are ordered by version number, so 1.9 comes before
            // 1.10 even though it sorts after it as text.
            Assert.Equal(new[] { "1.9", "1.10" }, service.FirmwareCollection.Select(f => f.FirmwareVersion));
            // 1.9 is the recommendation, since 1.2.3, the other entry marked recommended, was
            // dropped from the list.
            Assert.Equal("1.9", service.RecommendedFirmware.FirmwareVersion);
            Assert.Same(result.RecommendedFirmware, service.RecommendedFirmware);
            // The RecommendedFirmware change notification is raised exactly once for the refresh.
            Assert.Equal(1, changed);

            var bluetooth = Service("BTR-Firmware");
            await bluetooth.RefreshFirmwareCollection();
            // With no entry marked recommended, the BTR class still gets 2.1 as its
            // recommendation.
            Assert.Equal("2.1", bluetooth.RecommendedFirmware.FirmwareVersion);
        }

        [Fact]
        public async Task FirmwareListFailsOnAServerErrorOrAnAnswerThatIsNoJson()
        {
            // A key the server does not know ends as DownloadError.
            var refused = await Service(key: "WRONG").RefreshFirmwareCollection();
            Assert.Equal(RefreshResultError.DownloadError, refused.Error);

            server.AddFile("page.html", Encoding.ASCII.GetBytes("<html>maintenance</html>"));
            // Pointing the service at a plain HTML page gives an answer that cannot be parsed,
            // reported as ParseError.
            var notJson = await new FirmwareManagementService(server.Url + "files/page.html", Customer, Key, "Reader-Firmware").RefreshFirmwareCollection();
            Assert.Equal(RefreshResultError.ParseError, notJson.Error);
            Assert.False(notJson.Success);
        }

        [Fact]
        public async Task FirmwareIsDownloadedOnceCheckedByHashAndKeptInItsFolder()
        {
            var good = server.AddFirmware(Customer, Key, "Reader-Firmware", "1.1", new byte[] { 1, 2, 3 }, "good.zip");
            var damagedName = Guid.NewGuid() + ".zip";
            // The damaged entry is published for the bytes 4, 5, 6, but its file is then replaced
            // by 9, 9, 9, so the download cannot match the published hash.
            var damaged = server.AddFirmware(Customer, Key, "Reader-Firmware", "1.2", new byte[] { 4, 5, 6 }, damagedName);
            server.AddFile(damagedName, new byte[] { 9, 9, 9 });
            var service = Service();

            var first = await service.DownloadFirmware(new FirmwareInformation(good));
            Assert.True(first.Success);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(first.FilePath));

            // The server copy changes after the first download; getting the old bytes at the same
            // path shows that the kept file is reused and not fetched again.
            server.AddFile("good.zip", new byte[] { 7 });
            var second = await service.DownloadFirmware(new FirmwareInformation(good));
            Assert.Equal(first.FilePath, second.FilePath);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(second.FilePath));

            // A hash mismatch ends as a failure with FileNotFoundException and no path, and no
            // file of that name may be left in any temp subfolder.
            var failed = await service.DownloadFirmware(new FirmwareInformation(damaged));
            Assert.False(failed.Success);
            Assert.Null(failed.FilePath);
            Assert.IsType<FileNotFoundException>(failed.Exception);
            Assert.Empty(Directory.GetDirectories(Path.GetTempPath()).SelectMany(folder => Directory.GetFiles(folder, damagedName)));

            // A file name that climbs out of its folder with .. is refused with ArgumentException,
            // even though its hash matches.
            var climbing = new FirmwareRequestData { Version = "1.3", FirmwareFilename = Path.Combine("..", "climbed.zip"), FirmwareHash = good.FirmwareHash, FirmwareDownload = server.AddFile("climbed.zip", new byte[] { 1, 2, 3 }) };
            var refused = await service.DownloadFirmware(new FirmwareInformation(climbing));
            Assert.False(refused.Success);
            Assert.IsType<ArgumentException>(refused.Exception);
            // Removing the download folder keeps later runs from finding a kept copy.
            Directory.Delete(Path.GetDirectoryName(first.FilePath), true);
        }

        [Fact]
        public void ReportsArriveWithEveryFieldAndDashesForEmptyOnes()
        {
            var reporter = new LibraryReportService(server.Url + "report.php");

            // An empty string and null are both sent as a dash, and text containing an ampersand
            // must arrive intact.
            Assert.True(reporter.ReportProgress("C", "1.0", "7", "", "1.1", "fw.zip", "COM7", null, "4711", true, "None", "done & dusted"));

            var report = Assert.Single(server.Reports);
            Assert.Equal("C|1.0|7|-|1.1|fw.zip|COM7|-|4711|True|None|done & dusted", string.Join("|", report.AllKeys.Select(k => report[k])));
            // The keys must arrive in this order, one per argument of ReportProgress.
            Assert.Equal(new[] { "CustomerHash", "FirmwareVersionOld", "FirmwareBuild", "FirmwareDate", "FirmwareVersionNew", "FirmwareFileName", "COMPort", "DriveLetter", "SerialNumber", "Status", "ErrorType", "ErrorMessage" }, report.AllKeys);

            // With the server gone, ReportProgress returns false instead of throwing.
            server.Dispose();
            Assert.False(reporter.ReportProgress("C", "1.0", "7", "", "1.1", "fw.zip", "COM7", null, "4711", false, "x", "y"));
        }

        [Fact]
        public async Task VersionCheckNeedsBothFieldsAndAServer()
        {
            server.CurrentVersion = "2.0.0.0";
            server.DownloadLink = "http://example.invalid/setup.exe";
            var full = await new SoftwareUpdateService().CheckForSoftwareUpdate(server.Url + "SoftwareUpdate.php");
            Assert.True(full.Success);
            Assert.Equal(("2.0.0.0", "http://example.invalid/setup.exe"), (full.Version, full.DownloadPath));

            server.DownloadLink = null;
            // Without a download link the check fails, though the version it read is still
            // returned.
            var partial = await new SoftwareUpdateService().CheckForSoftwareUpdate(server.Url + "SoftwareUpdate.php");
            Assert.False(partial.Success);
            Assert.Equal("2.0.0.0", partial.Version);

            server.Dispose();
            // Once the server is stopped, the check reports failure instead of throwing.
            Assert.False((await new SoftwareUpdateService().CheckForSoftwareUpdate(server.Url + "SoftwareUpdate.php")).Success);
        }

        [Fact]
        public async Task AReaderIsUpdatedEndToEndAndItsOutcomeReported()
        {
            var image = ReaderTests.Image(64);
            // The zip is published as the package and the local copy is deleted at once, so the
            // update can only use the downloaded file.
            var package = ReaderTests.Package(image);
            server.AddFirmware(Customer, Key, "Reader-Firmware", "1.30", File.ReadAllBytes(package), "reader-1.30.zip", recommended: true);
            File.Delete(package);

            var simulated = new SimulatedReader();
            using (var reader = new RfidReaderInterface(simulated, 2500))
            {
                // As RfidReaderViewModel.UpdateReaderAsync joins the parts.
                var firmwareService = Service();
                await firmwareService.RefreshFirmwareCollection();
                var firmware = firmwareService.RecommendedFirmware;
                var download = await firmwareService.DownloadFirmware(firmware);
                Assert.True(download.Success);

                var updater = RfidReaderUpdaterServiceFactory.CreateUpdaterService(reader, RfidReaderType.Default);
                var result = await updater.UpdateFirmwareAsync(firmware, download.FilePath, true);
                // The error type sent is the internal error state when there is one and ErrorState
                // otherwise, so a clean run reports None.
                var reported = new LibraryReportService(server.Url + "report.php").ReportProgress(
                    OemConverterService.GetCustomerIDFromOem(Oem.Galnerel), "1.20", "42", string.Empty, firmware.FirmwareVersion, firmware.FileName,
                    simulated.Identifier, result.DriveLetter, "12345678", result.Success, result.InternalErrorState?.ToString() ?? result.ErrorState.ToString(), result.LogMessage);

                Assert.True(result.Success);
                Assert.Equal(image, simulated.ReceivedFirmware);
                Assert.True(reported);
                var report = Assert.Single(server.Reports);
                Assert.Equal(("True", "1.30", "reader-1.30.zip", "None"), (report["Status"], report["FirmwareVersionNew"], report["FirmwareFileName"], report["ErrorType"]));
                // Removing the download folder keeps later runs from reusing this copy.
                Directory.Delete(Path.GetDirectoryName(download.FilePath), true);
            }
        }
    }
}
