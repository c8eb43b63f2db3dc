using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Braridex.IO.WinApi;
using static Braridex.IO.WinApi.User32;
using Braridex.IO.Screenshare;
using Keys = System.Windows.Forms.Keys;

namespace Braridex.IO
{
    internal class ControlInjector
    {

        private readonly ActiveMonitorDetector detector;

        public ControlInjector(ActiveMonitorDetector detector)
        {
            this.detector = detector;
        }

        private PointF TransformCoordinates(double x, double y)
        {
            var info = detector.GetActiveMonitorInfo();
            float toX = (float)(info.Rect.Left + info.Rect.Width * x);
            float toY = (float)(info.Rect.Top + info.Rect.Height * y);
            return new PointF(toX / info.Rect.Width, toY / info.Rect.Height);
        }

        private static void CheckLastError(bool result, string methodName)
        {
            if (result) return;
#if TRACE
            Trace.WriteLine($"{methodName} failed: {(new Win32Exception()).Message}");
#endif
        }

        public void MousePress(double x, double y, MouseButton button)
        {
            MouseEventFlags flags;
            switch (button)
            {
                case MouseButton.Left:
                    flags = MouseEventFlags.LeftDown;
                    break;
                case MouseButton.Middle:
                    flags = MouseEventFlags.MiddleDown;
                    break;
                case MouseButton.Right:
                    flags = MouseEventFlags.RightDown;
                    break;
                default:
                    return;
            }

            var t = TransformCoordinates(x, y);
            CheckLastError(User32.SendMouseEvent(t.X, t.Y, flags), nameof(User32.SendMouseEvent));
        }

        public void MouseMove(double x, double y)
        {
            var t = TransformCoordinates(x, y);
            CheckLastError(User32.SendMouseEvent(t.X, t.Y, MouseEventFlags.Move), nameof(User32.SendMouseEvent));
        }

        public void MouseRelease(MouseButton button)
        {
            MouseEventFlags flags;
            switch (button)
            {
                case MouseButton.Left:
                    flags = MouseEventFlags.LeftUp;
                    break;
                case MouseButton.Middle:
                    flags = MouseEventFlags.MiddleUp;
                    break;
                case MouseButton.Right:
                    flags = MouseEventFlags.RightUp;
                    break;
                default:
                    return;
            }

            CheckLastError(User32.SendMouseEvent(0, 0, flags), nameof(User32.SendMouseEvent));
        }

        public void KeyEvent(int code, string name, bool isRelease)
        {
            bool isAltCombo = User32.GetAsyncKeyState(Keys.ControlKey) || User32.GetAsyncKeyState(Keys.Alt);

            //This seems to be the only reliable method for filtering out Alt-Tab, Ctrl-Alt-Del, etc
            if (name.Length == 1 && !isAltCombo)
                CheckLastError(User32.SendKeyboardEvent(name[0], isRelease), nameof(User32.SendKeyboardEvent));
            else
                CheckLastError(User32.SendKeyboardEvent((ushort)code, isRelease), nameof(User32.SendKeyboardEvent));

        }
    }
}
