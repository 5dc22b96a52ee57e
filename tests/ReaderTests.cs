/*
 * Exercises the reader side of the updater against a SimulatedReader: the AT and boot loader
 * command interfaces, register reads and writes, and firmware updates through the updater
 * services. Small helpers hold what the tests share. At sends one AT request through
 * RfidReaderInterface and fails the test if the request is refused. Image and Package make a
 * deterministic firmware image and zip it into a temporary file, Firmware wraps a version in
 * FirmwareInformation, and RecordProgress logs every UpdateProgress change. Each test builds its
 * own simulated reader, presets registers where needed, and checks both the returned results and
 * the state the simulation recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DeviceInterfaces.Core.CommandInterfaces;
using DeviceInterfaces.Core.CommandInterfaces.AT;
using DeviceInterfaces.Core.CommandInterfaces.BootLoader;
using DeviceInterfaces.RfidReader;
using DeviceInterfaces.RfidReader.CommandInterfaces;
using DeviceInterfaces.RfidReader.Requests.AT;
using DeviceInterfaces.RfidReader.Requests.BootLoader;
using DeviceInterfaces.RfidReader.Update;
using DeviceUpdater.Factories;
using DeviceUpdater.Services;
using DeviceUpdaterLibrary.Interfaces;
using DeviceUpdaterLibrary.Models;
using DeviceUpdaterLibrary.Services.Updater;
using Stubs;
using Xunit;
using static Defines;
using UpdaterError = DeviceUpdaterLibrary.Defines.UpdaterError;

namespace DeviceUpdater.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// Asserts that HandleATRequestAsync accepted the request before awaiting its task; a
        /// refused request yields no task, so the test fails here instead of awaiting nothing.
        /// </summary>
        internal static async Task<T> At<T>(RfidReaderInterface reader, ATRequest<T> request) where T : RequestResult
        {
            Assert.True(reader.HandleATRequestAsync(request, out var task));
            return await task;
        }

        /// <summary>
        /// Byte i is i*7+3 truncated to a byte, so the image is deterministic and not all zeros:
        /// i=0 gives 3, i=1 gives 10, and i=40 gives 283, which wraps to 27.
        /// </summary>
        internal static byte[] Image(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 3)).ToArray();

        /// <summary>
        /// A firmware package as the web service serves it: a zip holding the image.
        /// </summary>
        internal static string Package(byte[] image, string entryName = "image.bin")
        {
            // Each call makes a new random file in the temp folder that the caller owns and must
            // delete, which the tests do in finally blocks or right after reading it.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
            // The entry stream is disposed before the archive, so the image is written into the
            // zip before it closes; another entryName makes a package without the image, as the
            // readme.txt case does.
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var stream = archive.CreateEntry(entryName).Open())
                stream.Write(image, 0, image.Length);
            return path;
        }

        /// <summary>
        /// Only Version and FirmwareFilename are set, with version 1.30 by default; the package
        /// path is handed to UpdateFirmwareAsync separately.
        /// </summary>
        internal static FirmwareInformation Firmware(string version = "1.30") =>
            new FirmwareInformation(new FirmwareRequestData { Version = version, FirmwareFilename = "fw.zip" });

        /// <summary>
        /// Subscribe before starting an update, or the early values are missed; the handler reads
        /// updater.UpdateProgress when each change is raised, so the list keeps the values in the
        /// order they were reported.
        /// </summary>
        private static List<double> RecordProgress(IRfidReaderUpdaterService updater)
        {
            // The lock guards the list in case changes are raised on another thread while the
            // update runs.
            var progress = new List<double>();
            ((CoreResources.MVVM.BindableBase)updater).PropertyChanged += (s, e) => { if (e.PropertyName == "UpdateProgress") lock (progress) progress.Add(updater.UpdateProgress); };
            return progress;
        }

        [Fact]
        public async Task AReaderIsIdentifiedByItsNameOrByTheBootLoaderProbe()
        {
            using (var reader = new SimulatedReader())
            using (var at = new CustomATCommandInterface(reader, 2500))
            {
                await reader.WriteDataAsync(Encoding.ASCII.GetBytes("\r"));
                var information = await at.HandleRequestAsync(new GetDeviceInformationRequest());

                Assert.True(information.Success);
                Assert.Equal(("12345678", "1.20", "42"), (information.SerialNumber, information.FirmwareVersion, information.FirmwareBuild));
                // The reported name must contain one of ValidReaderNames, ignoring case.
                Assert.Contains(ValidReaderNames, name => information.Name.IndexOf(name, StringComparison.InvariantCultureIgnoreCase) != -1);
            }

            // An SMD module sitting in its boot loader lets the AT request time out after 300 ms,
            // but the boot loader unlock succeeds, so only the probe finds it.
            using (var reader = new SimulatedReader(isSmdModule: true, inBootLoader: true))
            {
                using (var at = new CustomATCommandInterface(reader, 300))
                    Assert.Equal(RequestResult.RequestError.Timeout, (await at.HandleRequestAsync(new GetDeviceInformationRequest())).Error);
                using (var bootLoader = new BootLoaderCommandInterface(reader, 1000))
                    Assert.True((await bootLoader.HandleRequestAsync(new UnlockBootLoaderRequest())).Success);
            }
        }

        [Fact]
        public async Task BootLoaderRequestsQueuedTogetherAreAnsweredInTurnAndRepliesInPiecesReadWhole()
        {
            using (var reader = new SimulatedReader(isSmdModule: true, inBootLoader: true))
            using (var bootLoader = new BootLoaderCommandInterface(reader, 1000))
            {
                // Three unlocks are started without awaiting, so they queue on the same interface
                // and each must get its own successful answer.
                var unlocks = Task.WhenAll(Enumerable.Range(0, 3).Select(i => bootLoader.HandleRequestAsync(new UnlockBootLoaderRequest())));
                // Racing against a five-second delay turns a hang into a failed assertion instead
                // of a stuck test run.
                Assert.Same(unlocks, await Task.WhenAny(unlocks, Task.Delay(5000)));
                Assert.All(unlocks.Result, result => Assert.True(result.Success));

                // The data looks like a header (start bytes four apart) but its check byte is not id XOR length.
                var page = new byte[] { 0x55, 0x04, 0x01, 0x00, 0x55, 0x00, 0x00, 0x00 };
                Assert.True((await bootLoader.HandleRequestAsync(new WriteFlashMemoryRequest(page, 0, 8, 0))).Success);
                // From here the simulation delivers replies in pieces of 11 bytes, so the read
                // passes only if the interface joins the pieces before taking the 8 data bytes.
                reader.PieceSize = 11;
                var read = await bootLoader.HandleRequestAsync(new ReadFlashMemoryRequest(0, 8));
                Assert.True(read.Success, read.Error.ToString());
                Assert.Equal(page, read.Buffer);
            }
        }

        [Fact]
        public async Task ReaderDataIsReadAsTheReaderViewShowsIt()
        {
            var simulated = new SimulatedReader();
            // Registers 200, 0x11 and 0xE6 are preset so that each read can be checked against a
            // known value.
            simulated.Registers[200] = (byte)RfidReaderType.SmdHfModule;
            simulated.Registers[0x11] = READER_KEYBOARD_LANGUAGES[2].RegisterValue;
            simulated.Registers[0xE6] = 0x01;
            using (var reader = new RfidReaderInterface(simulated, 2500))
            {
                var information = await At(reader, new GetDeviceInformationRequest());
                var readerType = await At(reader, new GetConfigurationRegisterRequest(200));
                var keyboard = await At(reader, new GetConfigurationRegisterRequest(0x11));
                var oem = await At(reader, new GetConfigurationRegisterRequest(0xE6));

                Assert.True(information.Success && readerType.Success && keyboard.Success && oem.Success);
                // GetReaderType is given both the reported name and register 200.
                Assert.Equal(RfidReaderType.SmdHfModule, ReaderTypeService.GetReaderType(information.Name, readerType.RegisterValue));
                // Assert.Same checks that the lookup by register value finds the very entry at
                // index 2, not merely an equal one.
                Assert.Same(READER_KEYBOARD_LANGUAGES[2], READER_KEYBOARD_LANGUAGES.FirstOrDefault(o => o.RegisterValue == keyboard.RegisterValue));
                Assert.Equal(Oem.Syletra, OemConverterService.GetOemFromRegisterValue(oem.RegisterValue));
            }
        }

        [Fact]
        public async Task KeyboardLayoutIsWrittenToRegister17AndTheReaderRebooted()
        {
            var simulated = new SimulatedReader();
            using (var reader = new RfidReaderInterface(simulated, 2500))
            {
                var language = READER_KEYBOARD_LANGUAGES[3];
                // Register 0x11 is written with a null password, unlike register 0 in the next
                // test.
                Assert.True((await At(reader, new SetConfigurationRegisterRequest(0x11, language.RegisterValue, null))).Success);
                Assert.True((await At(reader, new DeviceInterfaces.RfidReader.Requests.AT.RebootRequest(1000))).Success);

                // The simulation records the written register and counts reboots, so a count of
                // one shows the reboot request reached it.
                Assert.Equal(language.RegisterValue, simulated.Registers[0x11]);
                Assert.Equal(1, simulated.Reboots);
            }
        }

        [Fact]
        public async Task SwitchingToHidSetsBit40OfRegister0WithItsPasswordOnly()
        {
            var simulated = new SimulatedReader();
            // Starting from 0x05, the target 0x45 is 0x05 with the mask 0x40 added.
            simulated.Registers[0] = 0x05;
            using (var reader = new RfidReaderInterface(simulated, 2500))
            {
                // Without the password the write fails with ErrorMessage and the reader's quoted
                // text, and the next read confirms the bit is still clear.
                var refused = await At(reader, new SetConfigurationRegisterRequest(0x00, 0x45, null));
                Assert.Equal(RequestResult.RequestError.ErrorMessage, refused.Error);
                Assert.Equal("\"wrong password\"", refused.ErrorMessage);

                var current = await At(reader, new GetConfigurationRegisterRequest(0x00));
                Assert.NotEqual(0x40, current.RegisterValue & 0x40);
                // The new value is built from the value read back, so the other bits are kept and
                // only 0x40 is added.
                Assert.True((await At(reader, new SetConfigurationRegisterRequest(0x00, (byte)(current.RegisterValue | 0x40), "iamreallysure"))).Success);
                Assert.True((await At(reader, new DeviceInterfaces.RfidReader.Requests.AT.RebootRequest(1000))).Success);

                Assert.Equal(0x45, simulated.Registers[0]);
                // Both the simulation's register and a fresh AT read show the bit after the
                // reboot.
                Assert.Equal(0x40, (await At(reader, new GetConfigurationRegisterRequest(0x00))).RegisterValue & 0x40);
            }
        }

        [Fact]
        public async Task ADmonReaderIsUpdatedFromAPackageAndRegister210IsSetOnlyWhenZero()
        {
            var image = Image(37);
            var package = Package(image);
            try
            {
                // Each case is (starting register 210, trySetRegister, expected register 210):
                // from 0 with trySetRegister the updater writes 14, a nonzero 5 is left as it is,
                // and with trySetRegister false a 0 stays 0.
                foreach (var (initial, trySetRegister, expected) in new[] { (0, true, 14), (5, true, 5), (0, false, 0) })
                {
                    var simulated = new SimulatedReader();
                    simulated.Registers[210] = (byte)initial;
                    using (var reader = new RfidReaderInterface(simulated, 2500))
                    {
                        var updater = new ReaderUpdaterService(reader);
                        var progress = RecordProgress(updater);

                        var result = await updater.UpdateFirmwareAsync(Firmware(), package, trySetRegister);

                        Assert.True(result.Success, result.ErrorState + " " + result.InternalErrorState);
                        Assert.Equal(UpdaterError.None, result.ErrorState);
                        Assert.Equal(image, simulated.ReceivedFirmware);
                        Assert.Equal("OFF", simulated.ScanMode);
                        Assert.Equal(expected, simulated.Registers[210]);
                        // Progress must end at exactly 1.0 and never go down; comparing the list
                        // with a sorted copy catches any step backwards.
                        Assert.Equal(1.0, progress.Last());
                        Assert.True(progress.SequenceEqual(progress.OrderBy(p => p)));
                        // IsUpdating is back to false once the result has been returned.
                        Assert.False(updater.IsUpdating);
                    }
                }

                // A reader whose first request is met by a restart must still receive the whole
                // image.
                var restarting = new SimulatedReader { FirstRequestIsRestart = true };
                using (var reader = new RfidReaderInterface(restarting, 2500))
                {
                    var result = await new ReaderUpdaterService(reader).UpdateFirmwareAsync(Firmware(), package, false);
                    Assert.True(result.Success, result.ErrorState + " " + result.InternalErrorState);
                    Assert.Equal(image, restarting.ReceivedFirmware);
                }
            }
            finally
            {
                // Deleting in finally keeps a failed assertion from leaving the temp zip behind.
                File.Delete(package);
            }
        }

        [Fact]
        public async Task AnSmdModuleIsFlashedPageByPageFromAtModeAndFromBootLoaderMode()
        {
            // 512 bytes give exactly the two positive progress values, 0.5 and 1.0, checked below.
            var image = Image(512);
            var package = Package(image);
            try
            {
                // The SMD module is flashed once starting in AT mode and once already sitting in
                // its boot loader.
                foreach (var inBootLoader in new[] { false, true })
                {
                    var simulated = new SimulatedReader(name: "GALNEREL GmbH SMD HF Module", isSmdModule: true, inBootLoader: inBootLoader);
                    using (var reader = new RfidReaderInterface(simulated, 2500, 500))
                    {
                        // The program forces the code 0xFE for a reader found in its boot loader.
                        var updater = RfidReaderUpdaterServiceFactory.CreateUpdaterService(reader, inBootLoader ? (RfidReaderType)0xFE : RfidReaderType.SmdHfModule);
                        var progress = RecordProgress(updater);

                        // trySetRegister is requested only in AT mode, which is why register 210
                        // ends as 14 there and stays 0 when starting from the boot loader.
                        var result = await updater.UpdateFirmwareAsync(Firmware(), package, !inBootLoader);

                        Assert.True(result.Success, result.ErrorState + " " + result.InternalErrorState);
                        Assert.Equal(image, simulated.Flash);
                        Assert.Equal(new[] { 0.5, 1.0 }, progress.Where(p => p > 0));
                        // Either way the module must have left its boot loader, with its port
                        // still open.
                        Assert.False(simulated.InBootLoader);
                        Assert.True(simulated.IsOpen);
                        Assert.Equal(inBootLoader ? 0 : 14, simulated.Registers[210]);
                    }
                }

                using (var reader = new RfidReaderInterface(new SimulatedReader(isSmdModule: true, inBootLoader: true)))
                {
                    // Called directly on the interface, an image of 300 bytes is refused with
                    // InvalidFirmware.
                    var refused = await reader.UpdateSmdModuleFirmwareAsync(Image(300), null);
                    Assert.Equal(UpdateResultError.InvalidFirmware, refused.Error);
                }
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Fact]
        public async Task UpdatesAreRefusedWithoutImageWhileBusyAndRequestsWhileUpdating()
        {
            // The zip holds only readme.txt, so there is no image to flash and the updater reports
            // FileNotFound.
            var noImage = Package(Image(8), "readme.txt");
            try
            {
                using (var reader = new RfidReaderInterface(new SimulatedReader(), 2500))
                {
                    var result = await new ReaderUpdaterService(reader).UpdateFirmwareAsync(Firmware(), noImage, false);
                    Assert.Equal(UpdaterError.FileNotFound, result.ErrorState);
                }

                // A reader that does not answer keeps each update waiting for its timeout.
                using (var silent = new RfidReaderInterface(new SimulatedReader(inBootLoader: true), 500))
                {
                    var updater = new ReaderUpdaterService(silent);
                    // The first update is started but not awaited, so it is still waiting on the
                    // silent reader when the second call arrives and is turned away as
                    // UpdaterIsBusy.
                    var first = updater.UpdateFirmwareAsync(Firmware(), noImage, true);
                    Assert.Equal(UpdaterError.UpdaterIsBusy, (await updater.UpdateFirmwareAsync(Firmware(), noImage, true)).ErrorState);
                    // Once the silent reader times out, the first update fails with
                    // GetRegisterFailed.
                    Assert.Equal(UpdaterError.GetRegisterFailed, (await first).ErrorState);

                    // While an update runs on the interface, an AT request is refused with no task
                    // and a second update gets DeviceIsBusy.
                    var update = silent.UpdateFirmwareAsync(Image(400), null);
                    Assert.False(silent.HandleATRequestAsync(new GetScanModeRequest(), out var refused));
                    Assert.Null(refused);
                    Assert.Equal(UpdateResultError.DeviceIsBusy, (await silent.UpdateFirmwareAsync(Image(4), null)).Error);
                    // The running update fails with CouldNotDisableScanMode because the reader
                    // never answers.
                    Assert.Equal(UpdateResultError.CouldNotDisableScanMode, (await update).Error);
                }
            }
            finally
            {
                File.Delete(noImage);
            }
        }
    }
}
