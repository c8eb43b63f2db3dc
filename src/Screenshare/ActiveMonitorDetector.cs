using Braridex.IO.WinApi;
using System.Windows.Forms;

namespace Braridex.IO.Screenshare
{
    /// <summary>
    /// Finds the monitor that shows the foreground window.
    /// </summary>
    internal class ActiveMonitorDetector
    {
        public FrameInfo GetActiveMonitorInfo()
        {
            var window = User32.GetForegroundWindow();
            var screen = Screen.FromHandle(window);
            var monitor = User32.MonitorFromWindow(window, User32.MonitorDefaultTo.Nearest);
            // DeviceName is the key OverlayManager gives each screen's window.
            return new FrameInfo(screen.Bounds, screen.DeviceName, ShellCore.GetMonitorScale(monitor));
        }
    }
}
