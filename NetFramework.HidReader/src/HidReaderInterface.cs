using System;
using System.Collections.Generic;
using System.Linq;
using static NetFramework.HidReader.DeviceManagement;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NetFramework.HidReader
{
    public class HidReaderInterface
    {
        private string devicePath = "";

        public HidReaderInterface(string devicePath)
        {
            this.devicePath = devicePath;
        }

        /// <summary>
        /// Gets the device path to the hid device.
        /// </summary>
        public string DevicePath
        {
            get
            {
                return devicePath;
            }
        }

        /// <summary>
        /// Returns a display text with the serial number and firmware version of the reader.
        /// </summary>
        public override String ToString()
        {
            // Every call opens the device twice, once for the serial and once for the version.
            return "GALNEREL RFID Reader S/N: " + GetSerial() + " FW-Version: " + GetFWVersion();
        }

        public byte GetConfigRegister(byte num)
        {
            SafeFileHandle handle;
            // Access 0 opens the device without read or write rights. That is enough for feature
            // reports and still lets another process hold the device open.
            handle = CreateFile(devicePath, 0, (int)(System.IO.FileShare.ReadWrite), IntPtr.Zero, OPEN_EXISTING, 0, 0);

            // Every request is a 9-byte feature report. Byte 0 is the report ID, always 0, and
            // byte 1 is the command code. The reply is read back into the same buffer, so byte 0
            // is set to the report ID again before the read.
            byte[] buffer = new byte[9];
            buffer[0] = 0x00;
            buffer[1] = 0x02;
            buffer[2] = num;
            HidD_SetFeature(handle, buffer, buffer.Length);

            buffer[0] = 0x00;
            HidD_GetFeature(handle, buffer, buffer.Length);

            handle.Close();
            // Byte 1 of the reply holds the register value.
            return buffer[1];
        }

        public string GetSerial()
        {
            SafeFileHandle handle = CreateFile(devicePath, 0, (int)(System.IO.FileShare.ReadWrite), IntPtr.Zero, OPEN_EXISTING, 0, 0);

            byte[] buffer = new byte[9];
            buffer[0] = 0x00;
            buffer[1] = 0x07;
            bool success = HidD_SetFeature(handle, buffer, buffer.Length);

            buffer[0] = 0x00;
            success &= HidD_GetFeature(handle, buffer, buffer.Length);
                
            handle.Close();
            // A failed request gives "00000000", the serial of a reader that has none yet.
            if (!success)
            {
                return "00000000";
            }
            // Bytes 1 to 4 form a little-endian 32-bit unsigned value, padded to at least eight
            // digits. For example, bytes 01 00 00 00 give "00000001".
            return (buffer[1] + 256u * (buffer[2] + 256u * (buffer[3] + 256u * buffer[4]))).ToString("D8");
        }

        public string GetFWVersion()
        {
            SafeFileHandle handle = CreateFile(devicePath, 0, (int)(System.IO.FileShare.ReadWrite), IntPtr.Zero, OPEN_EXISTING, 0, 0);

            byte[] buffer = new byte[9];
            buffer[0] = 0x00;
            // This uses the same command 0x07 as GetSerial, so one reply carries both the serial
            // and the version.
            buffer[1] = 0x07;
            HidD_SetFeature(handle, buffer, buffer.Length);

            buffer[0] = 0x00;
            HidD_GetFeature(handle, buffer, buffer.Length);
            handle.Close();
            // Byte 6 is the major part and byte 5 the minor part, padded to two digits. Major 2
            // and minor 5 give "2.05".
            return (buffer[6] + "." + buffer[5].ToString("D2"));
        }
        public bool SetConfigRegister(byte num, byte value)
        {
            SafeFileHandle handle = CreateFile(devicePath, 0, (int)(System.IO.FileShare.ReadWrite), IntPtr.Zero, OPEN_EXISTING, 0, 0);

            byte[] buffer = new byte[9];
            buffer[0] = 0x00;
            buffer[1] = 0x01;
            buffer[2] = num;
            buffer[3] = value;
            HidD_SetFeature(handle, buffer, buffer.Length);

            buffer[0] = 0x00;
            HidD_GetFeature(handle, buffer, buffer.Length);

            handle.Close();
            // The device signals success with 0 in byte 1 of the reply.
            return buffer[1] == 0; //buffer[1] = 0x00 if command was succesfull
        }
        public bool ResetDevice()
        {
            SafeFileHandle handle = CreateFile(devicePath, 0, (int)(System.IO.FileShare.ReadWrite), IntPtr.Zero, OPEN_EXISTING, 0, 0);

            byte[] buffer = new byte[9];
            buffer[0] = 0x00;
            buffer[1] = 0x00;
            // The command is 0x00 with 0xFA as its parameter. The remaining bytes are sent as
            // zero.
            buffer[2] = 0xFA;
            buffer[3] = 0x00;
            buffer[4] = 0x00;
            buffer[5] = 0x00;
            bool success = HidD_SetFeature(handle, buffer, buffer.Length);

            buffer[0] = 0x00;
            success &= HidD_GetFeature(handle, buffer, buffer.Length);

            handle.Close();
            return success && buffer[1] == 0; //buffer[1] = 0x00 if command was succesfull
        }

        public bool SetIntoCDCMode()
        {
            byte config0reg = GetConfigRegister(0x00);
            // Clearing bit 6 (mask 0xBF) of register 0 selects serial mode. All other bits are
            // kept. The change takes effect only after the reset, so the reset is sent only when
            // the write succeeded.
            if (SetConfigRegister(0x00, (byte)(config0reg & 0xBF)))
            {
                if (ResetDevice())
                    return true;
            }


            return false;
        }
        //Command: Unlock CDC 0x09
        public bool UnlockCDC(uint serial)
        {
            SafeFileHandle handle = CreateFile(devicePath, 0, (int)(System.IO.FileShare.ReadWrite), IntPtr.Zero, OPEN_EXISTING, 0, 0);

            byte[] buffer = new byte[9];

            bool success = false;

            buffer[0] = 0x00;
            buffer[1] = 0x09;
            buffer[2] = 0x00;
            buffer[3] = 0x00;
            buffer[4] = 0x00;
            buffer[5] = 0x00;
            success = HidD_SetFeature(handle, buffer, buffer.Length);

            buffer[0] = 0x00;
            success &= HidD_GetFeature(handle, buffer, buffer.Length);

            // The four bytes after the command byte in the device's reply are read as a
            // little-endian value and XORed with a fixed constant to seed the response. The
            // device's answer is fetched with GetFeature only after SetFeature has sent the
            // command.
            UInt32 rand = (BitConverter.ToUInt32(buffer, 2) ^ 0xDEADBEEF);
            // The seed is stepped serial % 17 times, so 0 to 16 steps. A serial of 34 gives zero
            // steps and sends the XORed value unchanged. The multiply and add wrap modulo 2^32
            // because the project does not enable checked arithmetic.
            for (UInt32 i = 0; i < (serial % 17); i++)
            {
                rand = rand * 0x015A4E35U + 0x00003039U;
            }
            buffer[0] = 0x00;
            buffer[1] = 0x09;
            // The response goes back least significant byte first, in the same byte order the
            // challenge was read in.
            buffer[2] = (byte)(rand & 0x000000FF);
            buffer[3] = (byte)((rand & 0x0000FF00) >> 8);
            buffer[4] = (byte)((rand & 0x00FF0000) >> 16);
            buffer[5] = (byte)((rand & 0xFF000000) >> 24);

            
            success &= HidD_SetFeature(handle, buffer, buffer.Length);

            buffer[0] = 0x00;
            success &= HidD_GetFeature(handle, buffer, buffer.Length);

            handle.Close();
            // True only when every feature call succeeded.
            return success;
        }
        public static List<HidReaderInterface> ScanForReader()
        {
            List<HidReaderInterface> HidReaders = new List<HidReaderInterface>();
            //Use a series of API calls to find a HID with a matching Vendor and Product ID.

            //Values for SetupDiGetClassDevs:
            //  Specify the GUID for HID devices.
            //  Return devices that are present and expossing device interfaces.
            Guid HidGuid = new Guid();
            HidD_GetHidGuid(ref HidGuid);
            // The set holds only HID interfaces that are currently present, not every installed
            // device.
            IntPtr DeviceInfoSet = SetupDiGetClassDevs(ref HidGuid, IntPtr.Zero, IntPtr.Zero, (int)(DIGCF_DEVICEINTERFACE | DIGCF_PRESENT));


            //Values for SetupDiEnumDeviceInterfaces:
            //  The caller sets ClassGuid and MemberIndex an loopF increments MemberIndex.
            //  DeviceInfoSet was returned by SetupDiGetClassDevs.
            //  InterfaceClassGuid is the same as ClassGuid.
            Int32 MemberIndex = 0;
            SP_DEVICE_INTERFACE_DATA DeviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();

            if (DeviceInfoSet != IntPtr.Zero)
            {

                Boolean Success = true;
                while (Success)
                {
                    //Get information about each of the device's attached interfaces.
                    DeviceInterfaceData.cbSize = Marshal.SizeOf(DeviceInterfaceData);
                    Success = SetupDiEnumDeviceInterfaces(DeviceInfoSet, IntPtr.Zero, ref HidGuid, MemberIndex, ref DeviceInterfaceData);
                    // The index advances on every pass. Enumeration stops at the first index for
                    // which no interface is returned.
                    MemberIndex = MemberIndex + 1;

                    if (Success)
                    {
                        Int32 Required = 0;
                        //Get the required size of the buffer dedicated to storing interface information.
                        SetupDiGetDeviceInterfaceDetail(DeviceInfoSet, ref DeviceInterfaceData, IntPtr.Zero, 0, ref Required, IntPtr.Zero);

                        //Allocate memory for the detail data buffer.
                        IntPtr DetailDataBuffer = Marshal.AllocHGlobal(Required);
                        
                        //Write the size of the fixed part of the structure to memory pointed to by its pointer.
                        Marshal.WriteInt32(DetailDataBuffer, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);
                        if(SetupDiGetDeviceInterfaceDetail(DeviceInfoSet, ref DeviceInterfaceData, DetailDataBuffer, Required, ref Required, IntPtr.Zero))
                        {
                            // DevicePath starts right after the 4-byte cbSize field in both
                            // layouts.
                            IntPtr pDevicePathName = new IntPtr(DetailDataBuffer.ToInt64() + 4);
                            string cDevicePathName = Marshal.PtrToStringAuto(pDevicePathName);
                            // Matching is case-insensitive because device paths can differ in
                            // case. Only devices with vendor ID 20DB and product ID 0013 are kept.
                            if(cDevicePathName.ToLower().Contains("vid_20db") && cDevicePathName.ToLower().Contains("pid_0013"))
                            {
                                HidReaders.Add(new HidReaderInterface(cDevicePathName));
                            }
                        }
                        if (DetailDataBuffer != IntPtr.Zero)
                        { 
                            // The buffer is freed whether or not the detail call succeeded.
                            Marshal.FreeHGlobal(DetailDataBuffer);
                        }
                    }
                }
                // The device information set is released once enumeration has ended.
                SetupDiDestroyDeviceInfoList(DeviceInfoSet);
            }
            else
            {
                SetupDiDestroyDeviceInfoList(DeviceInfoSet);
                return HidReaders;
            }

            return HidReaders;
        }
    }
}
