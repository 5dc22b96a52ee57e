/*
 * Drives the device layer end to end: discovery and removal of HID readers, register reads and
 * writes, the switch to serial (CDC) mode, and downloading, installing and uninstalling drivers
 * from VendorWebService. Each test points WINDIR at a fresh temporary folder whose inf subfolder
 * serves as the driver store, and plugs in one reader with serial 4711 and firmware 2.05 through
 * WindowsDeviceLayer. Dispose stops the web server and deletes the folder. DeviceManagementService
 * is a process-wide singleton, so handlers added in one test stay attached unless the test removes
 * them.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceUpdater.Factories;
using DeviceUpdater.Models;
using DeviceUpdater.Services;
using DeviceUpdater.ViewModels;
using DriverInstallerLibrary;
using NetFramework.HidReader;
using Stubs;
using Xunit;
using static Defines;

namespace DeviceUpdater.Tests
{
    public class DeviceLayerTests : IDisposable
    {
        /// <summary>
        /// Hardware ID of the reader in serial mode; the INF in the driver package lists it, and
        /// SetupApi and OemDriverTools find devices and drivers by it.
        /// </summary>
        private const string DeviceId = "USB\\VID_20DB&PID_0012";
        private readonly string windows = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly VendorWebService server = new VendorWebService();

        public DeviceLayerTests()
        {
            Directory.CreateDirectory(Path.Combine(windows, "inf"));
            // Setting WINDIR for each test sends every driver store lookup to the temporary
            // folder, so drivers written by one test never reach another.
            Environment.SetEnvironmentVariable("WINDIR", windows);
            WindowsDeviceLayer.PlugIn(4711, 2, 5, false);
            // Only requests that carry KEY are answered; DriverInstallationFailuresAreTold relies
            // on WRONG being refused.
            server.Keys.Add("KEY");
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(windows, true);
        }

        /// <summary>
        /// Assert.Single checks that exactly one reader is found and returns it.
        /// </summary>
        private static HidReaderInterface Reader() => Assert.Single(HidReaderInterface.ScanForReader());

        private static byte[] DriverPackage(params (string name, string content)[] entries)
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true, so disposing the archive writes its central directory into
                // the stream without closing it; ToArray must run after that dispose, or the zip
                // is incomplete.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                    foreach (var (name, content) in entries)
                        using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                            writer.Write(content);
                return stream.ToArray();
            }
        }

        [Fact]
        public void HidReadersAreFoundAndTheirRemovalNoticed()
        {
            Assert.Contains("vid_20db", Reader().DevicePath);

            var service = DeviceManagementService.Instance;
            var added = new ManualResetEventSlim();
            var removed = new ManualResetEventSlim();
            service.HidReaderInterfaceAdded += (s, e) => added.Set();
            service.HidReaderInterfaceRemoved += (s, e) => removed.Set();

            // A search started while the previous one still runs is skipped, so the search is asked for again until it answers.
            bool SearchUntil(ManualResetEventSlim seen)
            {
                // At most 75 rounds of 200 ms, about 15 seconds, before giving up.
                for (var i = 0; i < 75 && !seen.IsSet; i++)
                {
                    service.SearchForDevicesAsync();
                    seen.Wait(200);
                }
                return seen.IsSet;
            }

            Assert.True(SearchUntil(added));
            Assert.Single(service.GetHidReaderInterfaces());

            // After Unplug, the next search round that completes reports the removal, and the
            // service's list becomes empty.
            WindowsDeviceLayer.Unplug();
            Assert.True(SearchUntil(removed));
            Assert.Empty(service.GetHidReaderInterfaces());
        }

        [Fact]
        public void ContinuousSearchOutlivesAFailedRoundAndRunsAgainAfterAStop()
        {
            var service = DeviceManagementService.Instance;
            var added = new AutoResetEvent(false);
            var removed = new AutoResetEvent(false);
            // The first Added call throws; the later waits show that an exception from a
            // subscriber does not end the continuous search.
            var failOnce = true;
            EventHandler<HidReaderInterfaceManagementEvent> onAdded = (s, e) =>
            {
                added.Set();
                if (!failOnce)
                    return;
                failOnce = false;
                throw new InvalidOperationException("the first round fails");
            };
            EventHandler<HidReaderInterfaceManagementEvent> onRemoved = (s, e) => removed.Set();
            service.HidReaderInterfaceAdded += onAdded;
            service.HidReaderInterfaceRemoved += onRemoved;
            try
            {
                service.StartContinuousSearchForDevices();
                Assert.True(added.WaitOne(10000));
                WindowsDeviceLayer.Unplug();
                Assert.True(removed.WaitOne(10000));

                service.StopContinuousSearchForDevicesAsync();
                // StopContinuousSearchForDevicesAsync is not awaited, so the pause gives the loop
                // time to end before it is started again.
                Thread.Sleep(1500);
                service.StartContinuousSearchForDevices();
                // The reader was removed in the first round, so plugging it in again must raise
                // Added from the restarted search.
                WindowsDeviceLayer.PlugIn(4711, 2, 5, false);
                Assert.True(added.WaitOne(10000));
                WindowsDeviceLayer.Unplug();
                Assert.True(removed.WaitOne(10000));
            }
            finally
            {
                // Stops the search and detaches both handlers, because the singleton service
                // outlives this test.
                service.StopContinuousSearchForDevicesAsync();
                Thread.Sleep(1500);
                service.HidReaderInterfaceAdded -= onAdded;
                service.HidReaderInterfaceRemoved -= onRemoved;
            }
        }

        [Fact]
        public void HidReaderDataFillsItsViewAsTheProgramShowsIt()
        {
            var reader = Reader();
            // Register 200 holds the reader type, 230 the OEM code and 17 the keyboard layout; the
            // view model reads all three back when it is built.
            Assert.True(reader.SetConfigRegister(200, (byte)RfidReaderType._ST25R3916));
            Assert.True(reader.SetConfigRegister(230, 0x01));
            Assert.True(reader.SetConfigRegister(17, READER_KEYBOARD_LANGUAGES[1].RegisterValue));
            // The installer that the factory shares for this reader type searches the still-empty
            // driver store before the view is built, and the view then reports
            // MissingDeviceDriver.
            DeviceDriverInstallerServiceFactory.CreateInstallerService(RfidReaderType._ST25R3916).SearchForDeviceDriver();

            var view = new HidReaderViewModel(reader);

            // The serial is zero-padded to eight digits, and the firmware parts 2 and 5 given to
            // PlugIn appear as 2.05.
            Assert.Equal(("00004711", "2.05"), (view.SerialNumber, view.FirmwareVersion));
            Assert.Equal(RfidReaderType._ST25R3916, view.ReaderType);
            Assert.Equal(Oem.Syletra, view.Oem);
            Assert.Same(READER_KEYBOARD_LANGUAGES[1], view.SelectedKeyboardLanguage);
            Assert.Equal(READER_KEYBOARD_LANGUAGES[1].Name, view.KeyboardLanguage);
            Assert.Equal(HidReaderUpdateState.MissingDeviceDriver, view.UpdateState);
            // The view picks its firmware list by reader type and OEM; this desktop reader type
            // gets the Reader-Firmware class.
            Assert.Equal("Reader-Firmware", view.FirmwareManagementService.DeviceClass);
        }

        [Fact]
        public void KeyboardLayoutIsWrittenToRegister17AndTheReaderReset()
        {
            var reader = Reader();
            var language = READER_KEYBOARD_LANGUAGES[2];

            Assert.True(reader.SetConfigRegister(17, language.RegisterValue));
            // The layout write is followed by exactly one reset, and the reader is still HID
            // afterwards, so the reset leaves the mode unchanged.
            Assert.True(reader.ResetDevice());

            Assert.Equal(language.RegisterValue, reader.GetConfigRegister(17));
            Assert.Equal(1, WindowsDeviceLayer.Resets());
            Assert.True(WindowsDeviceLayer.ReaderIsHid());

            // A reader that is gone is neither reset nor read.
            WindowsDeviceLayer.Unplug();
            Assert.False(reader.ResetDevice());
            // Reading the serial of a missing reader gives eight zeros instead of throwing.
            Assert.Equal("00000000", reader.GetSerial());
        }

        [Fact]
        public void AReaderSwitchesToSerialModeDirectlyOrOnceUnlockedWithItsSerialNumber()
        {
            // A reader that needs no unlocking switches at once: afterwards it is no longer HID,
            // bit 0x40 of register 0 is clear, and exactly one device with the serial hardware ID
            // exists.
            Assert.True(Reader().SetIntoCDCMode());
            Assert.False(WindowsDeviceLayer.ReaderIsHid());
            Assert.Equal(0, WindowsDeviceLayer.Register(0) & 0x40);
            Assert.Single(SetupApi.GetDevices(DeviceId));

            // With the last PlugIn argument true, the reader refuses the switch until UnlockCDC
            // gets its own serial; 4712 is wrong and leaves the reader in HID mode.
            WindowsDeviceLayer.PlugIn(4711, 2, 5, true);
            var reader = Reader();
            Assert.False(reader.SetIntoCDCMode());
            reader.UnlockCDC(4712);
            Assert.True(WindowsDeviceLayer.ReaderIsHid());
            // Unlocking with the serial read from the reader, 4711, switches it to serial mode.
            reader.UnlockCDC(uint.Parse(reader.GetSerial()));
            Assert.False(WindowsDeviceLayer.ReaderIsHid());
        }

        [Fact]
        public async Task ADriverIsDownloadedInstalledAndUninstalled()
        {
            // A minimal INF whose Devices section names DeviceId, so OemDriverTools can find the
            // installed copy by that ID.
            const string inf = "[Version]\r\nSignature=\"$Windows NT$\"\r\n[Devices]\r\n%Reader%=Install," + DeviceId + "\r\n";
            server.AddDriver("KEY", "20DB", "0012", "driver.zip", DriverPackage(("reader.inf", inf), ("reader.cat", "catalog")));
            var installer = new DeviceDriverInstallerService(server.Url + "deviceDriver.php", "KEY", "20DB", "0012");
            Assert.False(installer.DriverIsInstalled);

            // Holding back the server's answers keeps the first install running, so the second
            // call finds it in progress and returns IsInstalling at once instead of starting
            // another install.
            server.Answering.Reset();
            var installing = installer.InstallDriverAsync();
            Assert.Equal(DeviceDriverInstallError.IsInstalling, (await installer.InstallDriverAsync()).DriverInstallError);
            server.Answering.Set();
            var result = await installing;

            Assert.True(result.Success, result.DriverInstallError.ToString());
            Assert.True(installer.DriverIsInstalled);
            var installed = Assert.Single(OemDriverTools.FindDrivers(DeviceId));
            // The package's INF is stored as oem0.inf, the first OEM name, because the store was
            // empty.
            Assert.Equal("oem0.inf", Path.GetFileName(installed));
            // Installing again while the driver is present still reports success.
            Assert.True((await installer.InstallDriverAsync()).Success);

            // Switching to serial mode creates the device entry, so the test can check that
            // UninstallDriver removes the device as well as the INF in the store.
            Reader().SetIntoCDCMode();
            Assert.Single(SetupApi.GetDevices(DeviceId));
            Assert.True(installer.UninstallDriver());
            Assert.False(installer.DriverIsInstalled);
            Assert.Empty(SetupApi.GetDevices(DeviceId));
            Assert.False(File.Exists(installed));
        }

        [Fact]
        public async Task DriverInstallationFailuresAreTold()
        {
            DeviceDriverInstallError Install(string key, string productId) =>
                new DeviceDriverInstallerService(server.Url + "deviceDriver.php", key, "20DB", productId).InstallDriverAsync().Result.DriverInstallError;

            // AddFile then replaces the bytes served as damaged.zip, so the download no longer
            // matches the hash registered with the driver, and the result is WrongHash.
            server.AddDriver("KEY", "20DB", "0001", "damaged.zip", DriverPackage(("a.inf", "x")));
            server.AddFile("damaged.zip", new byte[] { 1, 2, 3 });
            // Product 0002 serves bytes that are not a zip (UnzipFailed), 0003 a zip with no INF
            // (FileNotFound), 0004 is never registered and yields ParseError, and a refused key
            // gives DownloadFailed.
            server.AddDriver("KEY", "20DB", "0002", "notzip.zip", Encoding.ASCII.GetBytes("not a zip"));
            server.AddDriver("KEY", "20DB", "0003", "noinf.zip", DriverPackage(("readme.txt", "no driver here")));

            // Task.Run moves the blocking .Result calls off xUnit's synchronization context, where
            // waiting on a task whose continuations are posted back to that context could hang.
            await Task.Run(() =>
            {
                Assert.Equal(DeviceDriverInstallError.WrongHash, Install("KEY", "0001"));
                Assert.Equal(DeviceDriverInstallError.UnzipFailed, Install("KEY", "0002"));
                Assert.Equal(DeviceDriverInstallError.FileNotFound, Install("KEY", "0003"));
                Assert.Equal(DeviceDriverInstallError.ParseError, Install("KEY", "0004"));
                Assert.Equal(DeviceDriverInstallError.DownloadFailed, Install("WRONG", "0001"));
            });
            // No failed install may leave a file in the driver store.
            Assert.Empty(Directory.GetFiles(Path.Combine(windows, "inf")));
        }

        [Fact]
        public void DriversInTheStoreAreFoundOldAndCurrent()
        {
            var store = Path.Combine(windows, "inf");
            // oem3 and oem4 both contain DeviceId, one in lower case, so matching ignores case.
            // oem5 names another product, and setup.inf lacks the oem prefix, so neither counts.
            File.WriteAllText(Path.Combine(store, "oem3.inf"), "old " + DeviceId);
            File.WriteAllText(Path.Combine(store, "oem4.inf"), "new " + DeviceId.ToLowerInvariant());
            File.WriteAllText(Path.Combine(store, "oem5.inf"), "other USB\\VID_20DB&PID_03E9");
            File.WriteAllText(Path.Combine(store, "setup.inf"), "not in the store " + DeviceId);
            // ComputeHashString returns uppercase hex, so finding the current driver by the
            // lowercased hash shows that the comparison ignores case.
            var current = OemDriverTools.ComputeHashString(Path.Combine(store, "oem4.inf")).ToLowerInvariant();

            Assert.Equal(new[] { "oem3.inf", "oem4.inf" }, OemDriverTools.FindDrivers(DeviceId).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "oem3.inf" }, OemDriverTools.FindOldDrivers(DeviceId, current).Select(Path.GetFileName));
            Assert.True(OemDriverTools.FindCurrentDriver(out var path, DeviceId, current));
            Assert.Equal("oem4.inf", Path.GetFileName(path));
            // A hash that matches no file gives false, and an empty ID matches no driver rather
            // than every file.
            Assert.False(OemDriverTools.FindCurrentDriver(out path, DeviceId, "00"));
            Assert.Empty(OemDriverTools.FindDrivers(""));
        }
    }
}
