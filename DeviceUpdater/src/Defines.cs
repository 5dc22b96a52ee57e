using System.Collections.Generic;
using System.Collections.ObjectModel;
using DeviceUpdater.Models;
using DeviceUpdater.Resources.Localization;

/// <summary>
/// Reader types, OEMs, keyboard layouts and reader names the program knows.
/// </summary>
public static class Defines
{
    /// <summary>
    /// Reader type as read from configuration register 200.
    /// </summary>
    public enum RfidReaderType : byte
    {
        Default = 0x00,
        Bluetooth = 0x10,
        BluetoothCableProgrammer = 0x11,
        SmdHfModule = 0x20,
        SmdHfModule2 = 0xFE,
        _ST25R3916 = 0xA1,
        Undefined = 0xFF
    }

    public enum Oem
    {
        Galnerel,
        Syletra
    }

    /// <summary>
    /// The keyboard layouts a reader offers, with their value in configuration register 17.
    /// </summary>
    public static readonly ObservableCollection<KeyboardLanguage> READER_KEYBOARD_LANGUAGES = new ObservableCollection<KeyboardLanguage>
    {
        new KeyboardLanguage(StringResources.LanguageGerman, 0x00),
        new KeyboardLanguage(StringResources.LanguageEnglish, 0x01),
        new KeyboardLanguage(StringResources.LanguageFrench, 0x02),
        new KeyboardLanguage(StringResources.LanguageMixedGermanEnglish, 0x03)
    };

    /// <summary>
    /// A serial device is taken as a reader when its name contains one of these.
    /// </summary>
    public static readonly string[] ValidReaderNames = { "GALNEREL", "SYLETRA" };

    /// <summary>
    /// Reader type codes and their names; a code without an entry is shown as Undefined's.
    /// </summary>
    public static readonly Dictionary<byte, string> HumanReadableRfidReaderTypes = new Dictionary<byte, string>
    {
        { (byte)RfidReaderType.Default, StringResources.ReaderTypeDefaultReader },
        { 0x01, StringResources.ReaderTypeDesktopReader },
        { 0x02, StringResources.ReaderTypeShortRangeReader },
        { 0x03, StringResources.ReaderTypeMidRangeReader },
        { 0x04, StringResources.ReaderTypeTrayReader },
        { 0x05, StringResources.ReaderTypeOemModule },
        { (byte)RfidReaderType.Bluetooth, StringResources.ReaderTypeBluetoothReader },
        { (byte)RfidReaderType.BluetoothCableProgrammer, StringResources.ReaderTypeBluetoothCableProgrammer },
        { (byte)RfidReaderType.SmdHfModule, StringResources.ReaderTypeSmdModule },
        { (byte)RfidReaderType.SmdHfModule2, StringResources.ReaderTypeSmdModule },
        { (byte)RfidReaderType._ST25R3916, StringResources.ReaderTypeDesktopReader },
        { (byte)RfidReaderType.Undefined, StringResources.ReaderTypeDefaultReader }
    };
}
