using System;

namespace Braridex.IO.WinApi
{
    // Shcore.dll (since Windows 8.1 and later)
    // ref: https://docs.microsoft.com/en-us/windows/win32/api/shellscalingapi/
    internal static class ShellCore
    {
        const string LIB_NAME = "Shcore.dll";

        // added on Windows 8.1 and later
        // ref: https://docs.microsoft.com/en-us/windows/win32/api/shellscalingapi/ne-shellscalingapi-monitor_dpi_type
        public enum MonitorDpiType
        {
            Effective = 0, // (defualt) should take into account all effects on the DPI - user preference, accessibility, and system settings.
            Angular = 1,
            Raw = 2, // doens't take any system scaling into account
            Default = Effective
        }

        [System.Runtime.InteropServices.DllImport(LIB_NAME)]
        static extern int GetDpiForMonitor(IntPtr hMonitor, MonitorDpiType dpiType, ref uint dpiX, ref uint dpiY);

        /// <summary>
        /// Cleared after the first call that throws, so later calls skip interop and return 1.
        /// </summary>
        private static bool isAvailable = true;

        // 受け取ったscaleを1.0で扱うように調整
        public static float GetMonitorScale(IntPtr hMonitor, MonitorDpiType dpiType = MonitorDpiType.Effective)
        {
            if (!isAvailable)
            {
                return 1;
            }

            uint dpiX = 0;
            uint dpiY = 0;

            try
            {
                // A non-zero HRESULT means no DPI was reported, and 1.0 serves as the unscaled
                // fallback.
                if (GetDpiForMonitor(hMonitor, dpiType, ref dpiX, ref dpiY) != 0)
                    return 1.0f;
            } catch {
                // Catch exceptions when shcore.dll is not supported in the environment
                isAvailable = false;
                return 1.0f;
            }

            // hMonitor で取得される monitor dpi と
            // GDI でのモニターの dpi の基準値が異なるため
            // float型にキャストしてあらためて96で変換する
            float result = (float)dpiX / 96.0f;
            // Only the horizontal DPI is used: 144 gives 1.5, and 96 gives 1.0.
            return result;
        }
    }
}
