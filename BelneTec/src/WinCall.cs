/*
 * Wraps native Windows calls: window placement and messaging from user32, OS version and DOS
 * device listing from kernel32, and a position update through ProxyLib. QueryDosDevice grows its
 * unmanaged buffer until the native call succeeds. Win32GetVersionEx sets the size field that the
 * native call reads before calling it.
 */
namespace BelneTec
{
    using System;
    using System.Runtime.InteropServices;

    public class WinCall
    {
        /// <summary>
        /// Special hWndInsertAfter values for SetWindowPos; the SWP_ constants are flag bits for
        /// its uFlags and can be combined with OR.
        /// </summary>
        public const int HWND_BOTTOM = 1;
        public const int HWND_NOTOPMOST = -2;
        public const int HWND_TOP = 0;
        public const int HWND_TOPMOST = -1;
        public const uint SWP_HIDEWINDOW = 0x80;
        public const uint SWP_NOMOVE = 2;
        public const uint SWP_NOSIZE = 1;
        public const uint SWP_SHOWWINDOW = 0x40;

        [DllImport("kernel32", EntryPoint="GetVersionEx")]
        private static extern bool GetVersionEx([In, Out] OSVERSIONINFO osvi);
        [DllImport("kernel32.dll", EntryPoint="QueryDosDevice", SetLastError=true)]
        private static extern int QueryDosDevice(string lpDeviceName, IntPtr lpTargetPath, int ucchMax);
        [DllImport("ProxyLib.dll", ExactSpelling=true)]
        private static extern int RGAUpdatePosition(int nHandle, int nX, int nY, int nWidth, int nHeight);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(int hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll", CharSet=CharSet.Auto)]
        public static extern int SendMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);
        public static int UpdatePosition(int nHandle, int nX, int nY, int nWidth, int nHeight)
        {
            return RGAUpdatePosition(nHandle, nX, nY, nWidth, nHeight);
        }

        public static string[] QueryDosDevice()
        {
            int ucchMax = 0;
            int length = 100;
            int maxLength = 0xffff;
            IntPtr buffer = IntPtr.Zero;
            string[] strArray = null;
            // Buffer sizes go 100, 1000, 10000, 100000 bytes; a zero result at 100000, which is
            // past 0xffff, raises the last Win32 error as an exception.
            while (ucchMax == 0)
            {
                buffer = Marshal.AllocHGlobal(length);
                if (buffer != IntPtr.Zero)
                {
                    try
                    {
                        // A null device name asks for the full list of device names; the result is
                        // the count of characters written, or zero on failure.
                        ucchMax = QueryDosDevice(null, buffer, length);
                        if (ucchMax != 0)
                        {
                            // Names are NUL-separated and new char[1] holds '\0', so each name
                            // becomes one entry, with empty entries from trailing terminators.
                            strArray = Marshal.PtrToStringAnsi(buffer, ucchMax).Split(new char[1]);
                            return strArray;
                        }
                        if (length < maxLength)
                        {
                            length *= 10;
                        }
                        else
                        {
                            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                        }
                    }
                    finally
                    {
                        // Runs on every pass, including after the string is copied out and when
                        // the exception is thrown.
                        Marshal.FreeHGlobal(buffer);
                    }
                    continue;
                }
                throw new OutOfMemoryException();
            }
            return strArray;
        }

        public static bool Win32GetVersionEx([In, Out] OSVERSIONINFO lpVersionInformation)
        {
            // GetVersionEx reads this size to identify the structure, so it must be set before the
            // call.
            lpVersionInformation.dwOSVersionInfoSize = Marshal.SizeOf(lpVersionInformation);
            return GetVersionEx(lpVersionInformation);
        }

        [StructLayout(LayoutKind.Sequential)]
        public class OSVERSIONINFO
        {
            public int dwOSVersionInfoSize = 0;
            public int dwMajorVersion = 0;
            public int dwMinorVersion = 0;
            public int dwBuildNumber = 0;
            public int dwPlatformId = 0;
            /// <summary>
            /// Fixed 128-character inline field, matching the native structure's service pack
            /// string.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x80)]
            public string szCSDVersion = null;
        }

        public enum ePlatform
        {
            VER_PLATFORM_WIN32_NT = 2
        }
    }
}
