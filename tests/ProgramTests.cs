/*
 * Checks the program's lookup and selection services without hardware: localized strings, the
 * LogService message list, reader type detection and naming, OEM register decoding, keyboard
 * layouts, which firmware list, updater and driver installer each reader type gets, and the COM
 * port ignore list. LogService, GlobalFirmwareManagementService and DeviceManagementService are
 * singletons, so the tests clear them first or use port names that no other test touches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceInterfaces.Core.CommunicationInterfaces;
using DeviceInterfaces.RfidReader;
using DeviceUpdater.Factories;
using DeviceUpdater.Resources.Localization;
using DeviceUpdater.Services;
using DeviceUpdaterLibrary.Services.Updater;
using Stubs;
using Xunit;
using static Defines;

namespace DeviceUpdater.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void EveryStringResourceLoadsAndSerialNumberMessagesTakeTheSerial()
        {
            // Reflects over every static string property of StringResources, so a missing or empty
            // resource fails with the property's name.
            foreach (var property in typeof(StringResources).GetProperties().Where(p => p.PropertyType == typeof(string)))
                Assert.False(string.IsNullOrEmpty((string)property.GetValue(null)), property.Name);

            // FirmwareUpdateSuccessful must contain a {0} placeholder to receive the serial
            // number.
            Assert.Contains("{0}", StringResources.FirmwareUpdateSuccessful);
        }

        [Fact]
        public void LogServiceFormatsTheParameterIntoTheMessageAndSkipsNulls()
        {
            var log = LogService.Instance;
            // Cleared first, because the log is shared by the whole process.
            log.Clear();

            log.AddMessage(StringResources.FirmwareUpdateStarted, "4711");
            log.AddMessage("plain");
            // A null message, a null parameter and a format whose {1} has no argument are each
            // dropped without an exception, which leaves two entries.
            log.AddMessage(null);
            log.AddMessage("{0}", null);
            log.AddMessage("{1}", "x");

            Assert.Equal(new[] { string.Format(StringResources.FirmwareUpdateStarted, "4711"), "plain" }, log.Messages.Select(m => m.Message));
        }

        [Fact]
        public void ReaderTypesAreTakenFromNameOrCodeAndNamedWithUndefinedAsFallback()
        {
            // The name decides first: the same code 0x20 gives Bluetooth when the name mentions
            // Bluetooth and SmdHfModule otherwise, and a null code gives null even with a known
            // name.
            Assert.Equal(RfidReaderType.Bluetooth, ReaderTypeService.GetReaderType("GALNEREL Bluetooth Reader", 0x20));
            Assert.Equal(RfidReaderType.SmdHfModule, ReaderTypeService.GetReaderType("GALNEREL GmbH", 0x20));
            Assert.Null(ReaderTypeService.GetReaderType("GALNEREL GmbH", null));

            // Names are shared within groups: SmdHfModule2 gets the SMD module name and _ST25R3916
            // the desktop reader name, while a raw 0xFD and null both fall back to the Undefined
            // entry of HumanReadableRfidReaderTypes.
            Assert.Equal(StringResources.ReaderTypeSmdModule, ReaderTypeService.GetReaderTypeName(RfidReaderType.SmdHfModule2));
            Assert.Equal(StringResources.ReaderTypeDesktopReader, ReaderTypeService.GetReaderTypeName(RfidReaderType._ST25R3916));
            Assert.Equal(HumanReadableRfidReaderTypes[(byte)RfidReaderType.Undefined], ReaderTypeService.GetReaderTypeName((RfidReaderType)0xFD));
            Assert.Equal(HumanReadableRfidReaderTypes[(byte)RfidReaderType.Undefined], ReaderTypeService.GetReaderTypeName(null));
        }

        [Fact]
        public void OemIsReadFromItsRegisterAndGivesItsCustomerId()
        {
            // Register value 0x01 selects one OEM, while 0x00 and 0x7F both give the other.
            // GetCustomerIDFromOem gives each OEM a different ID and returns an empty string for
            // null.
            Assert.Equal(Oem.Syletra, OemConverterService.GetOemFromRegisterValue(0x01));
            Assert.Equal(Oem.Galnerel, OemConverterService.GetOemFromRegisterValue(0x00));
            Assert.Equal(Oem.Galnerel, OemConverterService.GetOemFromRegisterValue(0x7F));
            Assert.NotEqual(OemConverterService.GetCustomerIDFromOem(Oem.Galnerel), OemConverterService.GetCustomerIDFromOem(Oem.Syletra));
            Assert.Equal("", OemConverterService.GetCustomerIDFromOem(null));
        }

        [Fact]
        public void KeyboardLayoutsHaveDistinctNamesAndRegisterValues()
        {
            // RegisterValue is what is written to register 17, so two layouts with the same value
            // could not be told apart when read back; the names are what the view shows as
            // KeyboardLanguage.
            Assert.Equal(READER_KEYBOARD_LANGUAGES.Count, READER_KEYBOARD_LANGUAGES.Select(l => l.RegisterValue).Distinct().Count());
            Assert.Equal(READER_KEYBOARD_LANGUAGES.Count, READER_KEYBOARD_LANGUAGES.Select(l => l.Name).Distinct().Count());
            Assert.DoesNotContain(READER_KEYBOARD_LANGUAGES, l => string.IsNullOrEmpty(l.Name));
        }

        [Fact]
        public void FirmwareListIsChosenByReaderTypeAndOem()
        {
            var global = GlobalFirmwareManagementService.Instance;

            // A null reader type gives no firmware list at all.
            Assert.Null(global.GetFirmwareManagementService(null, Oem.Galnerel));
            foreach (var oem in new[] { Oem.Galnerel, Oem.Syletra })
            {
                // The OEM does not change the device class: both Bluetooth types get BTR-Firmware,
                // SmdHfModule2 and a raw 0xFE get SMD-Module-Firmware, and a raw 0xFD falls to
                // Reader-Firmware. Only CustomerID follows the OEM.
                Assert.Equal("BTR-Firmware", global.GetFirmwareManagementService(RfidReaderType.Bluetooth, oem).DeviceClass);
                Assert.Equal("BTR-Firmware", global.GetFirmwareManagementService(RfidReaderType.BluetoothCableProgrammer, oem).DeviceClass);
                Assert.Equal("SMD-Module-Firmware", global.GetFirmwareManagementService(RfidReaderType.SmdHfModule2, oem).DeviceClass);
                Assert.Equal("SMD-Module-Firmware", global.GetFirmwareManagementService((RfidReaderType)0xFE, oem).DeviceClass);
                Assert.Equal("Reader-Firmware", global.GetFirmwareManagementService((RfidReaderType)0xFD, oem).DeviceClass);
            }
            Assert.Equal(OemConverterService.GetCustomerIDFromOem(Oem.Syletra), global.GetFirmwareManagementService(RfidReaderType.SmdHfModule, Oem.Syletra).CustomerID);
            Assert.Equal(OemConverterService.GetCustomerIDFromOem(Oem.Galnerel), global.GetFirmwareManagementService(RfidReaderType.Default, Oem.Galnerel).CustomerID);
        }

        [Fact]
        public void UpdaterIsChosenByReaderType()
        {
            // SimulatedReader behind RfidReaderInterface gives the factory a reader object without
            // hardware, and the using block disposes it.
            using (var reader = new RfidReaderInterface(new SimulatedReader()))
            {
                // The cable programmer gets the BTR updater, SMD types and a raw 0xFE get the SMD
                // updater, and a raw 0xFD gets the general reader updater; a null type or a null
                // reader gives null.
                Assert.IsType<BtrUpdaterService>(RfidReaderUpdaterServiceFactory.CreateUpdaterService(reader, RfidReaderType.BluetoothCableProgrammer));
                Assert.IsType<SmdModuleUpdaterService>(RfidReaderUpdaterServiceFactory.CreateUpdaterService(reader, RfidReaderType.SmdHfModule));
                Assert.IsType<SmdModuleUpdaterService>(RfidReaderUpdaterServiceFactory.CreateUpdaterService(reader, (RfidReaderType)0xFE));
                Assert.IsType<ReaderUpdaterService>(RfidReaderUpdaterServiceFactory.CreateUpdaterService(reader, (RfidReaderType)0xFD));
                Assert.Null(RfidReaderUpdaterServiceFactory.CreateUpdaterService(reader, null));
                Assert.Null(RfidReaderUpdaterServiceFactory.CreateUpdaterService(null, RfidReaderType.Default));
            }
        }

        [Fact]
        public void DriverInstallerIsSharedPerDriverFamily()
        {
            // The factory returns one shared instance per driver family: RFID desktop types share
            // one and Bluetooth types another, so state such as DriverIsInstalled is shared across
            // the types in a family.
            var rfid = DeviceDriverInstallerServiceFactory.CreateInstallerService(RfidReaderType.Default);
            var bluetooth = DeviceDriverInstallerServiceFactory.CreateInstallerService(RfidReaderType.Bluetooth);

            Assert.NotSame(rfid, bluetooth);
            Assert.Same(rfid, DeviceDriverInstallerServiceFactory.CreateInstallerService(RfidReaderType._ST25R3916));
            Assert.Same(bluetooth, DeviceDriverInstallerServiceFactory.CreateInstallerService(RfidReaderType.BluetoothCableProgrammer));
        }

        [Fact]
        public void IgnoredComPortsAreFilteredUntilTheyExpire()
        {
            var service = DeviceManagementService.Instance;
            // A port is ignored only until its expiry time: COM91 is still within its minute,
            // while COM92's time has passed, so it stays in the list.
            service.IgnoreComPort("COM91", DateTime.Now.AddMinutes(1));
            service.IgnoreComPort("COM92", DateTime.Now.AddMinutes(-1));

            var ports = new List<string> { "COM90", "COM91", "COM92" };
            service.FilterComPorts(ref ports);
            Assert.Equal(new[] { "COM90", "COM92" }, ports);

            // Ignoring COM92 again with a future time replaces the expired entry, so it is now
            // filtered.
            service.IgnoreComPort("COM92", DateTime.Now.AddMinutes(1));
            ports = new List<string> { "COM92" };
            service.FilterComPorts(ref ports);
            Assert.Empty(ports);

            // A null list comes back as an empty list, not null.
            ports = null;
            service.FilterComPorts(ref ports);
            Assert.Empty(ports);
        }
    }
}
