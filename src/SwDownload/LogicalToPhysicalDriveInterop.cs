/*
 * Turns a logical drive path into a \\.\PhysicalDriveN name through Win32 P/Invoke.
 * GetPhysicalDrive opens the volume with CreateFile, asks for its STORAGE_DEVICE_NUMBER with
 * DeviceIoControl, and closes the handle in a finally block. A name comes back only for the two
 * accepted device types. Any other type, or a failed ioctl, gives an empty string. A failed open,
 * or a reported device number of -1, throws.
 */
using System;
using System.Runtime.InteropServices;

namespace SwDownload
{
    class LogicalToPhysicalDriveInterop
    {
        public const uint OPEN_EXISTING = 3;
        public const uint INVALID_HANDLE_VALUE = 0;
        public const int IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;

        /// <summary>
        /// Mirrors a native layout of three 32-bit integers in sequence, so Marshal.SizeOf gives 12
        /// bytes for the output buffer.
        /// </summary>
        private struct STORAGE_DEVICE_NUMBER
        {
            public int DeviceType;
            public int DeviceNumber;
            public int PartitionNumber;
        }

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFile(
           string FileName,
           UInt32 DesiredAccess,
           UInt32 ShareMode,
           IntPtr lpSecurityAttributes,
           UInt32 CreationDisposition,
           UInt32 dwFlagsAndAttributes,
           IntPtr hTemplateFile);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern int CloseHandle(IntPtr hObject);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(IntPtr hDevice,
        UInt32 IoControlCode,
        IntPtr InMediaRemoval,
        uint InBufferSize,
        IntPtr OutBuffer,
        int OutBufferSize,
        out int BytesReturned,
        IntPtr Overlapped);

        public string GetPhysicalDrive(string DevicePath)
        {
            Int32 deviceType = -1;
            Int32 deviceNumber = -1;
            String physicalDrive = @"\\.\PhysicalDrive";

            // Trim the trailing \'s to get the logical drive
            String LogicalDrive = DevicePath.TrimEnd(new char[] { '\\' });

            // Open the handle to the logical drive
            // CreateFile reports failure with the handle value -1.
            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            // Desired access and share mode are both 0, and OPEN_EXISTING makes the call fail
            // rather than create anything. For example, @"\\.\E:\" arrives here already trimmed to
            // @"\\.\E:".
            IntPtr hDevice = CreateFile(LogicalDrive, 0, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (hDevice != INVALID_HANDLE_VALUE)
            {
                try
                {
                    Int32 returned;
                    STORAGE_DEVICE_NUMBER sdn = new STORAGE_DEVICE_NUMBER();
                    int outBufferSize = Marshal.SizeOf(sdn);
                    // This unmanaged buffer is freed on both the success and the failure path
                    // below. The handle is still closed by the finally block, even on the early
                    // empty-string return.
                    IntPtr outBuffer = Marshal.AllocHGlobal(outBufferSize);
                    // Call the ioctl to figure out the physcial number
                    if (DeviceIoControl(hDevice,
                        (uint)IOCTL_STORAGE_GET_DEVICE_NUMBER,
                        IntPtr.Zero,
                        0,
                        outBuffer,
                        outBufferSize,
                        out returned,
                        IntPtr.Zero))
                    {
                        // Get the result back
                        sdn = (STORAGE_DEVICE_NUMBER)Marshal.PtrToStructure(outBuffer, typeof(STORAGE_DEVICE_NUMBER));
                        // Reaching the check after the finally block means the ioctl succeeded, so
                        // a -1 seen there can only come from the device's own reply.
                        deviceNumber = sdn.DeviceNumber;
                        deviceType = sdn.DeviceType;
                    }
                    else
                    {
                        Marshal.FreeHGlobal(outBuffer);
                        return "";
                    }
                    Marshal.FreeHGlobal(outBuffer);

                }
                finally
                {
                    CloseHandle(hDevice);
                }
            }
            else
            {
                throw new Exception(@"Failed to open the handle to the logical drive " + DevicePath);
            }
            if (deviceNumber != -1)
            {
                if ((deviceType == 0x00000007) ||   //ufs
                    (deviceType == 0x0000002D))     //emmc
                {
                    // Example: device number 1 yields \\.\PhysicalDrive1.
                    physicalDrive += deviceNumber.ToString();
                    return physicalDrive;
                }
                return "";
            }
            throw new Exception(@"Failed to find the physical drive for drive " + LogicalDrive);

        }
    }
}
