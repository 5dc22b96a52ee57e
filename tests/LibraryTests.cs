/*
 * Covers the library helpers that need no device: parsing and comparing firmware versions, pruning
 * unusable firmware list entries, IOService file work, the 4B5B line code, serial port name
 * parsing and the driver file hash. Each test builds its own inputs, and the file tests clean up
 * in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using DeviceInterfaces.Net.Core.CommunicationInterfaces;
using DeviceInterfaces.RfidReader;
using DeviceUpdaterLibrary;
using DeviceUpdaterLibrary.Models;
using DeviceUpdaterLibrary.Services;
using DriverInstallerLibrary;
using Xunit;

namespace DeviceUpdater.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Only the version is set, because these tests compare versions and nothing else.
        /// </summary>
        private static FirmwareInformation Firmware(string version) =>
            new FirmwareInformation(new FirmwareRequestData { Version = version });

        [Fact]
        public void FirmwareVersionsAreParsedAndComparedAsNumbers()
        {
            // Only the first two dot-separated parts are kept, so 1.5.3 gives (1, 5); a single
            // part, a non-number or null gives null.
            Assert.Equal(new System.Tuple<short, short>(1, 5), FirmwareInformation.SplitVersionIntoComponents("1.5.3"));
            Assert.Null(FirmwareInformation.SplitVersionIntoComponents("7"));
            Assert.Null(FirmwareInformation.SplitVersionIntoComponents("a.1"));
            Assert.Null(FirmwareInformation.SplitVersionIntoComponents(null));

            // The parts compare as numbers, so 2.10 is above 2.9 even though it sorts lower as
            // text.
            Assert.True(Firmware("2.10").FirmwareGreaterThan(Firmware("2.9")));
            Assert.True(Firmware("3.0").FirmwareGreaterThan("2.99"));
            Assert.False(Firmware("2.9").FirmwareGreaterThan(Firmware("2.9")));
            Assert.True(Firmware("2.9").FirmwareEqual(Firmware("2.9")));
            // Any valid version is greater than null, while an unparsable version is neither
            // greater nor equal, not even to itself.
            Assert.True(Firmware("0.1").FirmwareGreaterThan((FirmwareInformation)null));
            Assert.False(Firmware("x").FirmwareGreaterThan(Firmware("0.1")));
            Assert.False(Firmware("x").FirmwareEqual(Firmware("x")));
        }

        [Fact]
        public void InvalidFirmwareEntriesAreRemoved()
        {
            FirmwareRequestData Entry(string version, string file = "fw.zip", string hash = "abc", string url = "http://x/fw.zip") =>
                new FirmwareRequestData { Version = version, FirmwareFilename = file, FirmwareHash = hash, FirmwareDownload = url };
            var valid = Entry("1.2");
            // The list is pruned in place. Removed are the three-part version, although
            // SplitVersionIntoComponents accepts one, a null version, a blank file name, an empty
            // hash and a null download URL.
            var list = new List<FirmwareRequestData> { Entry("1.2.3"), valid, Entry(null), Entry("1.2", file: " "), Entry("1.2", hash: ""), Entry("1.2", url: null) };

            FirmwareManagementService.RemoveInvalidFirmwareFromList(list);

            Assert.Equal(new[] { valid }, list);
        }

        [Fact]
        public void IOServiceHashesUnzipsAndDeletes()
        {
            // GetTemporaryDirectory creates the folder and reports its path through out; the error
            // variable is reused later by UnzipFiles.
            Assert.True(IOService.GetTemporaryDirectory(out string folder, out string error, 3));
            Assert.True(Directory.Exists(folder));
            try
            {
                var file = Path.Combine(folder, "abc.txt");
                File.WriteAllText(file, "abc");
                // The MD5 of "abc" is the well-known 900150983cd24fb0d6963f7d28e17f72, returned as
                // lowercase hex; a missing file gives false with a null hash.
                Assert.True(IOService.GetMD5Hash(file, out string hash));
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", hash);
                Assert.False(IOService.GetMD5Hash(Path.Combine(folder, "missing"), out hash));
                Assert.Null(hash);

                var zip = Path.Combine(folder, "good.zip");
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    archive.CreateEntryFromFile(file, "image.bin");
                // The entry is extracted under its archive name into an out folder that did not
                // exist beforehand.
                Assert.True(IOService.UnzipFiles(zip, Path.Combine(folder, "out"), out error));
                Assert.Equal("abc", File.ReadAllText(Path.Combine(folder, "out", "image.bin")));

                var broken = Path.Combine(folder, "broken.zip");
                File.WriteAllText(broken, "not a zip");
                // A file that is not a zip gives false and a non-empty error text instead of an
                // exception.
                Assert.False(IOService.UnzipFiles(broken, Path.Combine(folder, "out2"), out error));
                Assert.NotEmpty(error);
            }
            finally
            {
                // DeleteFolder removes the folder and its contents, and calling it again on a
                // folder that is already gone still returns true.
                Assert.True(IOService.DeleteFolder(folder));
            }
            Assert.False(Directory.Exists(folder));
            Assert.True(IOService.DeleteFolder(folder));
        }

        [Fact]
        public void EncodingService4b5bCodesRoundTripAndRejectOutOfRange()
        {
            // All 16 nibbles encode to five-bit codes, below 32, and decode back to themselves.
            for (byte nibble = 0; nibble < 16; nibble++)
            {
                var code = EncodingService.Encode4b5b(nibble);
                Assert.True(code < 32);
                Assert.Equal(nibble, EncodingService.Decode4b5b(code));
            }
            // Nibble 0 maps to 11110 (0x1E), as in the standard 4B5B table; 16 is not a nibble,
            // and 1 (00001) and 32 are not valid codes, so each gives 0xFF.
            Assert.Equal(0x1e, EncodingService.Encode4b5b(0));
            Assert.Equal(0xFF, EncodingService.Encode4b5b(16));
            Assert.Equal(0xFF, EncodingService.Decode4b5b(1));
            Assert.Equal(0xFF, EncodingService.Decode4b5b(32));
        }

        [Fact]
        public void PortNamesAreReducedToComAndNumber()
        {
            var name = "USB Serial Device (COM12)";
            // The COM part is cut out of the friendly name and written back through ref; a name
            // without it, or null, gives false.
            Assert.True(SerialCommunicationInterface.ParsePortName(ref name));
            Assert.Equal("COM12", name);

            name = "LPT1";
            Assert.False(SerialCommunicationInterface.ParsePortName(ref name));
            name = null;
            Assert.False(SerialCommunicationInterface.ParsePortName(ref name));
        }

        [Fact]
        public void DriverHashStringIsUppercaseMd5OrNullForAMissingFile()
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "abc");
                // The same MD5 as IOService, but in uppercase hex; once the file is deleted the
                // result is null.
                Assert.Equal("900150983CD24FB0D6963F7D28E17F72", OemDriverTools.ComputeHashString(file));
            }
            finally
            {
                File.Delete(file);
            }
            Assert.Null(OemDriverTools.ComputeHashString(file));
        }
    }
}
