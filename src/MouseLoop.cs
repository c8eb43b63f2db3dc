using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PeterO.Cbor;
using Braridex.IO.Helpers;
using Braridex.IO.Screenshare;

namespace Braridex.IO
{
    internal class MouseLoop : IDisposable
    {
        enum MouseState
        {
            MouseOut,
            MouseUp,
            MouseDown,
        }

        private readonly CborStream socket;
        private readonly int delayMs;
        private readonly int precision;
        private readonly ActiveMonitorDetector detector;

        /// <summary>
        /// Starting as MouseOut means a cursor outside the monitor sends nothing until it first
        /// enters.
        /// </summary>
        private MouseState mouseState = MouseState.MouseOut;
        private Point mousePosition = new Point();
        private bool isDisposed;

        public MouseLoop(CborStream socket, int delayMs, ActiveMonitorDetector detector, int precision)
        {
            this.socket = socket;
            this.delayMs = delayMs;
            this.precision = precision;
            this.detector = detector;
        }

        public void Start()
        {
            ThreadPool.QueueUserWorkItem(async _ => { await MouseCycle(); });
        }

        private async Task MouseCycle()
        {
            while (!isDisposed)
            {
                var sw = Stopwatch.StartNew();
                var position = Cursor.Position;
                await SendMouseEvent((Control.MouseButtons & MouseButtons.Left) != 0, position.X, position.Y);
                int timeNeeded = (int)(delayMs - sw.ElapsedMilliseconds);
                // Skips the delay when 10 ms or less remain; otherwise it waits 5 ms less than the
                // remainder.
                if (timeNeeded > 10) await Task.Delay(timeNeeded - 5);
            }
        }

        private bool ArePointsEqual(Point one, Point two)
        {
            // Tolerance is inclusive. With precision 2, (100,100) and (102,98) count as equal.
            if (one.X < two.X - precision || one.X > two.X + precision) return false;
            if (one.Y < two.Y - precision || one.Y > two.Y + precision) return false;
            return true;
        }

        private async Task SendMouseEvent(bool lmbPressed, int x, int y)
        {
            if (socket.MessageLag > 3 || socket.State != CborStream.WebSocketState.Connected) return;

            var info = detector.GetActiveMonitorInfo();

            MouseState state;
            if (info.Rect.Contains(x, y))
            {
                state = lmbPressed ? MouseState.MouseDown : MouseState.MouseUp;
            }
            else
            {
                // Only one out event is sent; later positions outside the monitor are dropped.
                if (mouseState == MouseState.MouseOut) return;
                state = MouseState.MouseOut;
            }

            var position = new Point(x, y);
            if (state == mouseState && ArePointsEqual(position, mousePosition))
                return;
            mouseState = state;
            mousePosition = position;

            var buffer = CborHelper.CreateMessage("mouse", new System.Collections.Generic.Dictionary<string, object>
            {
                {"type", "Mouse"},
                {"state", mouseState.ToString().ToLower()},
                {"x", (double)(x - info.Rect.X) / info.Rect.Width},
                {"y", (double)(y - info.Rect.Y) / info.Rect.Height},
                {"timestamp", DateTime.UtcNow}
            });
            await socket.Send(buffer);
        }


        public void Dispose()
        {
            isDisposed = true;
        }
    }
}
