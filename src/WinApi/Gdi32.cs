using System;
using System.Runtime.InteropServices;

namespace Braridex.IO.WinApi
{
    // Gdi32.dll
    // ref: https://docs.microsoft.com/en-us/windows/win32/api/wingdi/
    internal static class Gdi32
    {
        const string LIB_NAME = "gdi32.dll";

        [DllImport(LIB_NAME, SetLastError = true)]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport(LIB_NAME)]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        [DllImport(LIB_NAME)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr ho);

        [DllImport(LIB_NAME)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteDC(IntPtr hdc);
    }
}
