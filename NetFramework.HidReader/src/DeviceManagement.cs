using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;

namespace NetFramework.HidReader
{
    sealed class DeviceManagement
    {
        // from dbt.h
        internal const Int32 DBT_DEVICEARRIVAL = 0X8000;
        internal const Int32 DBT_DEVICEREMOVECOMPLETE = 0X8004;
        internal const Int32 DBT_DEVTYP_DEVICEINTERFACE = 5;
        internal const Int32 DBT_DEVTYP_HANDLE = 6;
        internal const Int32 DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0X00000004;
        internal const Int32 DEVICE_NOTIFY_SERVICE_HANDLE = 1;
        internal const Int32 DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        internal const Int32 WM_DEVICECHANGE = 0X0219;
        /// <summary>
        /// DIGCF_PRESENT limits the set to devices that are attached. DIGCF_DEVICEINTERFACE makes
        /// ClassGuid an interface class instead of a setup class.
        /// </summary>
        internal const Int32 DIGCF_PRESENT = 0X00000002;
        internal const Int32 DIGCF_DEVICEINTERFACE = 0X00000010;
        internal const Int32 FILE_SHARE_READ = 0X00000001;
        internal const Int32 FILE_SHARE_WRITE = 0X00000002;
        /// <summary>
        /// GENERIC_READ is declared UInt32 because its top bit set does not fit in a positive
        /// Int32.
        /// </summary>
        internal const UInt32 GENERIC_READ = 0X80000000;
        internal const Int32 GENERIC_WRITE = 0X40000000;
        /// <summary>
        /// Compare a raw handle value against -1 to detect a failed open.
        /// </summary>
        internal const Int32 INVALID_HANDLE_VALUE = -1;
        internal const Int32 OPEN_EXISTING = 3;

        /// <summary>
        /// Enumerates the device interfaces that are contained in a device information set.
        /// </summary>
        /// <returns>true on success, false otherwise</returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiEnumDeviceInterfaces(
            IntPtr DeviceInfoSet,
            IntPtr DeviceInfoData,  //Edit: Actually requires a pointer to a SP_DEVINFO_DATA, but we don't need it.
            ref Guid InterfaceClassGuid,
            Int32 MemberIndex,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData
        );

        /// <summary>
        /// The SetupDiCreateDeviceInfoList function creates an empty device information set and optionally associates the set with a device setup class and a top-level window.
        /// </summary>
        /// <param name="ClassGuid">The setup class GUID that is associated with the device information set. If this parameter is NULL, the device information set is not associated with a setup class.</param>
        /// <param name="hwndParent">The handle of the top-level window to be associated with the device information set. Some installer functions that are called for the device information set will interact with the user through this window. This handle is optional and can be NULL.
        /// If parameter ClassGuid is a NULL and hwndParent is not NULL then error 0xE0000207L is returned.
        /// </param>
        /// <returns>If the operation succeeds, the function returns a handle to a device information set that contains no device information elements.  Otherwise, it returns INVALID_HANDLE_VALUE.</returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Int32 SetupDiCreateDeviceInfoList(
            ref Guid ClassGuid,
            Int32 hwndParent
        );

        /// <summary>
        /// The SetupDiDestroyDeviceInfoList function deletes a device information set and frees all associated memory.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Int32 SetupDiDestroyDeviceInfoList(
            IntPtr DeviceInfoSet
        );

        /// <summary>
        /// The SetupDiGetClassDevs function returns a handle to a device information set that contains requested device information elements for a local computer.
        /// </summary>
        /// <param name="ClassGuid">Input pointer to the GUID for a device setup class or a device interface class</param>
        /// <param name="Enumerator">Input pointer to a NULL-terminated string that specifies:
        ///   A Plug and Play (PnP) enumerator.
        ///   A PnP device instance ID.
        ///If  ClassGuid  is not NULL, Enumerator is optional and can be NULL. In this case, use Flags to locate all installed devices for the class.
        ///If ClassGuid is NULL then Enumerator is required.</param>
        /// <param name="hwndParent">Optional, top level window handle</param>
        /// <param name="Flags">Flags controlling what is included in the device information set</param>
        /// <returns>An open handle to the device information set</returns>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(
            ref Guid ClassGuid,
            IntPtr Enumerator,
            IntPtr hwndParent,
            Int32 Flags
        );

        /// <summary>
        /// The SetupDiGetDeviceInterfaceDetail function returns details about a device interface.
        /// </summary>
        /// <param name="DeviceInfoSet">A pointer to the device information set that contains the interface for which to retrieve details. The SetupDiGetClassDevs function returns this handle.</param>
        /// <param name="DeviceInterfaceData">A pointer to an SP_DEVICE_INTERFACE_DATA structure that specifies the device interface for which to retrieve details. SetupDiEnumDeviceInterfaces returns this structure.</param>
        /// <param name="DeviceInterfaceDetailData">A pointer to an SP_DEVICE_INTERFACE_DETAIL_DATA structure to receive information about the specified interface. This parameter is optional and can be NULL. This parameter must be NULL if DeviceInterfaceDetailSize is zero. If this parameter is specified, the caller must set DeviceInterfaceDetailData.cbSize to sizeof(SP_DEVICE_INTERFACE_DETAIL_DATA) before calling this function. The cbSize member always contains the size of the fixed part of the data structure, not a size reflecting the variable-length string at the end.</param>
        /// <param name="DeviceInterfaceDetailDataSize">The size of the DeviceInterfaceDetailData buffer. The buffer must be at least (offsetof( SP_DEVICE_INTERFACE_DETAIL_DATA, DevicePath) + sizeof(TCHAR)) bytes, to contain the fixed part of the structure and a single NULL to terminate an empty MULTI_SZ string.
        ///This parameter must be zero if DeviceInterfaceDetailData is NULL.</param>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Boolean SetupDiGetDeviceInterfaceDetail(
            IntPtr DeviceInfoSet,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
            IntPtr DeviceInterfaceDetailData,   //Edit: Pointer to a buffer holding a SP_DEVICE_INTERFACE_DETAIL_DATA, passed as IntPtr.
            Int32 DeviceInterfaceDetailDataSize,
            ref Int32 RequiredSize,
            IntPtr DeviceInfoData   //Edit: Actually requires a pointer to a SP_DEVINFO_DATA, but we don't need it.
        );

        //From hidsdi.h
        //  Returns a HidD_GetHidGuid method's HID Class GUID.
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern void HidD_GetHidGuid(ref Guid hidGuid);   //The routine returns a HID class GUID.

        /// <summary>
        /// Creates or opens a file or I/O device. 
        /// </summary>
        /// <param name="lpFileName">The name of the file or device to be created or opened.</param>
        /// <param name="dwDesiredAccess">The requested access to the file or device, which can be summarized as read, write, both or neither zero). </param>
        /// <param name="dwShareMode">The requested sharing mode of the file or device, which can be read, write, both, delete, all of these, or none</param>
        /// <param name="lpSecurityAttributes">Reserved; must be zero.</param>
        /// <param name="dwCreationDisposition">
        /// An action to take on a file or device that exists or does not exist. 
        /// For devices other than files, this parameter is usually set to OPEN_EXISTING. </param>
        /// <param name="dwFlagsAndAttributes">The file or device attributes and flags, FILE_ATTRIBUTE_NORMAL being the most common default value for files.</param>
        /// <param name="hTemplateFile"> A valid handle to a template file with the GENERIC_READ access right. The template file supplies file attributes and extended attributes for the file that is being created. </param>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(
           string lpFileName,
           UInt32 dwDesiredAccess,
           Int32 dwShareMode,
           IntPtr lpSecurityAttributes,
           Int32 dwCreationDisposition,
           Int32 dwFlagsAndAttributes,
           Int32 hTemplateFile
        );

        /// <summary>
        /// The written pointer can be IntPtr.Zero only when an overlapped structure is supplied.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool WriteFile(SafeFileHandle hFile,
                         Byte[] buffer, Int32 amount, IntPtr written, IntPtr overlapped);  // overlapped not yet supported. Set IntPtr to zero

        /// <summary>
        /// Call Marshal.GetLastWin32Error instead. The runtime may change the thread's last error
        /// between the P/Invoke and this call.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Int32 GetLastError();

        //CDC interfacing
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_SetFeature(SafeFileHandle HidDeviceObject, byte[] lpReportBuffer, Int32 ReportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetFeature(SafeFileHandle HidDeviceObject, byte[] lpReportBuffer, Int32 ReportBufferLength);


        /// <summary>
        /// The layout must match the native struct. Sequential layout is the default for structs,
        /// and IntPtr keeps Reserved pointer-sized on 32-bit and 64-bit.
        /// </summary>
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            internal Int32 cbSize;
            internal Guid InterfaceClassGuid;
            internal Int32 Flags;
            internal IntPtr Reserved;
        }
    }
}
