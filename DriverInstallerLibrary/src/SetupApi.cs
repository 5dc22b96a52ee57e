/*
 * Wraps Windows SetupAPI calls to add and remove driver packages and to find or remove device
 * instances by an ID prefix. InstallDriver and UninstallDriver each make one call and turn a
 * failure's Win32 error code into a message. GetDevices and RemoveDevices share one walk. It opens
 * a device information set over all classes and enumerates it by index until SetupDiEnumDeviceInfo
 * fails. Each instance ID is read into an unmanaged buffer and matched against deviceID as a
 * case-insensitive prefix. RemoveDevices also sends DIF_REMOVE to the class installer for each
 * match, and the set handle is destroyed after the walk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DriverInstallerLibrary
{
    public static class SetupApi
    {
        [Flags]
        private enum SetupUOInfFlags
            : uint
        {
            NONE = 0x00000000,
            SUOI_FORCEDELETE = 0x00000001
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern Boolean SetupUninstallOEMInf(
                    string InfFileName,
                    SetupUOInfFlags Flags,
                    IntPtr Reserved);
        /// <summary>
        /// Value SetupDiGetClassDevs returns when it can't build the device information set.
        /// </summary>
        private const long INVALID_HANDLE_VALUE = -1L;
        /// <summary>
        /// Install function code passed to SetupDiCallClassInstaller to remove a device.
        /// </summary>
        public const int DIF_REMOVE = 0x00000005;
        /// <summary>
        /// Buffer length in characters for CM_Get_Device_ID; as a Unicode string, 200 characters
        /// take 400 bytes, the size the callers allocate.
        /// </summary>
        private const int MAX_DEVICE_ID_LEN = 200; // From cfgmgr32.h

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SetupDiGetClassDevs(
           IntPtr ClassGuid,
           IntPtr Enumerator,
           IntPtr hwndParent,
           Int32 Flags
        );

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern Boolean SetupDiEnumDeviceInfo(
           IntPtr DeviceInfoSet,
           UInt32 MemberIndex,
           ref SP_DEVINFO_DATA DeviceInfoData
        );

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern Boolean SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// The layout must match the native structure, and cbSize must hold its marshaled size
        /// before SetupDiEnumDeviceInfo fills it.
        /// </summary>
        private struct SP_DEVINFO_DATA
        {
            public UInt32 cbSize;
            public Guid classGuid;
            public UInt32 devInst; // DEVINST handle
            public IntPtr reserved;
        };

        private struct SP_DEVICE_INTERFACE_DATA
        {
            public Int32 cbSize;
            public Guid interfaceClassGuid;
            public Int32 flags;
            private UIntPtr reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern Int32 CM_Get_Device_ID(
          UInt32 dnDevInst,
          IntPtr buffer,
          Int32 bufferLen,
          Int32 flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern Boolean SetupDiCallClassInstaller(UInt32 InstallFunction,
                                          IntPtr DeviceInfoSet,
                                          ref SP_DEVINFO_DATA DeviceInfoData);

        [FlagsAttribute]
        public enum DiGetClassFlags : uint
        {
            DIGCF_DEFAULT = 0x00000001, // only valid with DIGCF_DEVICEINTERFACE
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010,
        }

        [DllImport("kernel32.dll")]
        private static extern uint GetLastError();

        [DllImport ("Setupapi.dll", CallingConvention=CallingConvention.StdCall)]
        private static extern void InstallHinfSection
        ([In] IntPtr hwnd,
         [In] IntPtr ModuleHandle,
         [In] [MarshalAs(UnmanagedType.LPWStr)] string CmdLineBuffer,
             int nCmdShow);

        /// <summary>
        ///  http://msdn.microsoft.com/en-us/library/windows/hardware/ff550353(v=vs.85).aspx
        /// </summary>
        public static bool UninstallDriver(string infName, out string errorMessage)
        {
            // errorMessage stays null on success.
            errorMessage = null;
            // No flags are passed. On failure the Win32 error code is read at once, before other
            // calls can overwrite it, and turned into a readable message.
            if (!SetupUninstallOEMInf(infName, SetupUOInfFlags.NONE, IntPtr.Zero))
            {
                int errorCode = Marshal.GetLastWin32Error();
                errorMessage = new Win32Exception(errorCode).Message;
                return false;
            }
            return true;
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupCopyOEMInf(string SourceInfFileName,
           string OEMSourceMediaLocation, OemSourceMediaType OEMSourceMediaType,
           OemCopyStyle CopyStyle, string DestinationInfFileName,
           int DestinationInfFileNameSize, ref int RequiredSize,
           string DestinationInfFileNameComponent);

        private enum OemSourceMediaType
        {
            SPOST_NONE = 0,
            SPOST_PATH = 1,
            SPOST_URL = 2,
            SPOST_MAX = 3,
        }

        private enum OemCopyStyle
        {
            SP_COPY_DELETESOURCE = 0x0001,
            SP_COPY_REPLACEONLY = 0x0002,
            SP_COPY_NEWER = 0x0004,
            /// <summary>
            /// SP_COPY_NEWER and SP_COPY_NEWER_OR_SAME share the value 0x0004, so either name
            /// selects the same behavior.
            /// </summary>
            SP_COPY_NEWER_OR_SAME = 0x0004,
            SP_COPY_NOOVERWRITE = 0x0008,
            SP_COPY_NODECOMP = 0x0010,
            SP_COPY_LANGUAGEAWARE = 0x0020,
            SP_COPY_SOURCE_ABSOLUTE = 0x0040,
            SP_COPY_SOURCEPATH_ABSOLUTE = 0x0080,
            SP_COPY_IN_USE_NEEDS_REBOOT = 0x0100,
            SP_COPY_FORCE_IN_USE = 0x0200,
            SP_COPY_NOSKIP = 0x0400,
            SP_FLAG_CABINETCONTINUATION = 0x0800,
            SP_COPY_FORCE_NOOVERWRITE = 0x1000,
            SP_COPY_FORCE_NEWER = 0x2000,
            SP_COPY_WARNIFSKIP = 0x4000,
            SP_COPY_NOBROWSE = 0x8000,
            SP_COPY_NEWER_ONLY = 0x10000,
            SP_COPY_SOURCE_SIS_MASTER = 0x20000,
            SP_COPY_OEMINF_CATALOG_ONLY = 0x40000,
            SP_COPY_REPLACE_BOOT_FILE = 0x00080000,
            SP_COPY_NOPRUNE = 0x00100000,
        }

        public static bool InstallDriver(string path, out string errorMessage)
        {
            int requiredSize = 0;
            errorMessage = null;
            // Copies the INF at path into the system INF store, where it gets an oem*.inf name.
            // The destination buffer is null with size 0, so that name is not returned and
            // requiredSize is never read. SP_COPY_NEWER sets what happens when a version already
            // exists.
            if (!SetupCopyOEMInf(path, "", OemSourceMediaType.SPOST_PATH, OemCopyStyle.SP_COPY_NEWER, null, 0, ref requiredSize, null))
            {
                int errorCode = Marshal.GetLastWin32Error();
                errorMessage = new Win32Exception(errorCode).Message;
                return false;
            }
            return true;
        }

        public static List<string> GetDevices(string deviceID)
        {
            const Int32 BufferSize = 400;
            List<string> list = new List<string>();
            // Without DIGCF_PRESENT the set holds devices that aren't currently attached as well
            // as present ones.
            IntPtr handle = SetupDiGetClassDevs(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, (Int32)DiGetClassFlags.DIGCF_ALLCLASSES);
            if (handle != (IntPtr)INVALID_HANDLE_VALUE)
            {
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                // cbSize is set once, and the same struct is reused for every index.
                data.cbSize = (uint)Marshal.SizeOf(data);
                // Enumeration stops at the first index where SetupDiEnumDeviceInfo returns false,
                // normally just past the last device.
                for (UInt32 i = 0; SetupDiEnumDeviceInfo(handle, i, ref data); i++)
                {
                    IntPtr ptrInstanceBuf = Marshal.AllocHGlobal(BufferSize);
                    // A nonzero result means the ID couldn't be read, so the buffer is freed and
                    // the device skipped.
                    if (CM_Get_Device_ID(data.devInst, ptrInstanceBuf, MAX_DEVICE_ID_LEN, 0) != 0) // CR_SUCCESS
                    {
                        Marshal.FreeHGlobal(ptrInstanceBuf);
                        continue;
                    }
                    string instanceID = Marshal.PtrToStringAuto(ptrInstanceBuf);
                    Marshal.FreeHGlobal(ptrInstanceBuf);
                    // Prefix match: deviceID "USB\VID_1234" accepts "USB\VID_1234&PID_0001\5&ABC".
                    // An empty deviceID accepts every device, and a null one makes StartsWith
                    // throw.
                    if (instanceID != null && instanceID.StartsWith(deviceID, StringComparison.InvariantCultureIgnoreCase))
                        list.Add(instanceID);
                }
                SetupDiDestroyDeviceInfoList(handle);
            }
            return list;
        }

        public static bool RemoveDevices(string deviceID, out List<string> removedDevices, out List<string> remainingDevices)
        {
            // res turns false if the set can't be opened or any matching device fails to remove;
            // with no matches it stays true.
            bool res = true;
            const Int32 BufferSize = 400;
            removedDevices = new List<string>();
            remainingDevices = new List<string>();
            IntPtr handle = SetupDiGetClassDevs(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, (Int32)DiGetClassFlags.DIGCF_ALLCLASSES);
            if (handle != (IntPtr)INVALID_HANDLE_VALUE)
            {
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = (uint)Marshal.SizeOf(data);
                for (UInt32 i = 0; SetupDiEnumDeviceInfo(handle, i, ref data); i++)
                {
                    IntPtr ptrInstanceBuf = Marshal.AllocHGlobal(BufferSize);
                    if (CM_Get_Device_ID(data.devInst, ptrInstanceBuf, MAX_DEVICE_ID_LEN, 0) != 0) // CR_SUCCESS
                    {
                        Marshal.FreeHGlobal(ptrInstanceBuf);
                        continue;
                    }
                    string instanceID = Marshal.PtrToStringAuto(ptrInstanceBuf);
                    Marshal.FreeHGlobal(ptrInstanceBuf);
                    if (instanceID != null && instanceID.StartsWith(deviceID, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Runs the class installer's removal for the set element that data
                        // currently describes. Failures are listed as remaining without stopping
                        // the walk.
                        if (!SetupDiCallClassInstaller(DIF_REMOVE, handle, ref data))
                        {
                            remainingDevices.Add(instanceID);
                            res = false;
                        }
                        else
                            removedDevices.Add(instanceID);
                    }
                }
                // Destroyed only when the handle was valid, after all removals have been
                // attempted.
                SetupDiDestroyDeviceInfoList(handle);
            }
            else
                res = false;
            return res;
        }
    }
}
