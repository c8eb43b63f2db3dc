/*
 * Shows a borderless, click-through, topmost form over one display. Its pixels are built in an
 * off-screen premultiplied-ARGB bitmap and pushed to the screen with UpdateLayeredWindow instead
 * of normal painting. The public setters for the laser point, the drawing image and the active
 * state update fields under a spin lock, then request a redraw marshalled onto the form's own
 * thread with Invoke. Redraw paints the drawing, then the laser dot, then the active outline into
 * the back buffer under the same lock and hands the result to the layered window. OnLoad and
 * Reinitialize size the window and back buffer from a FrameInfo, and redraws are skipped until
 * that has happened.
 */
using Braridex.IO.WinApi;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

namespace Braridex.IO
{
    internal class OverlayWindow : Form
    {
        private static readonly Color laserPointColor = Color.Red;
        private static readonly Color laserOutlineColor = Color.DarkRed;
        private static readonly Color activeOutlineColor = Color.Red;

        /// <summary>
        /// Extended styles: tool window keeps the form out of the task switcher, layered enables
        /// per-pixel alpha, topmost keeps it above normal windows, transparent lets mouse input
        /// pass through, and no-activate stops it taking focus.
        /// </summary>
        private const int WS_EX_TOPMOST = 0x00000008;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        private FrameInfo frameInfo;

        private bool isLoaded;
        /// <summary>
        /// Guards laserPoint, hasLaserPointer, drawingBitmap and drawingRect against the painting
        /// thread; SpinLock is a mutable struct, so this field must not be made readonly or copied.
        /// </summary>
        private SpinLock graphicLock = new SpinLock();

        /// <summary>
        /// Matches the window size, is recreated on each Init and is disposed in OnClosed.
        /// </summary>
        private Bitmap backBuffer;

        private const int activeOutlineWidth = 7;

        private Point laserPoint;
        private bool hasLaserPointer;
        private const int LASER_SIZE = 16;

        private bool isActive;
        private bool doDrawControls;

        private Bitmap drawingBitmap;
        private Rectangle drawingRect;

        /// <summary>
        /// Only the frame info is stored here; location, size and the back buffer are set when
        /// OnLoad runs Init.
        /// </summary>
        public OverlayWindow(FrameInfo frameInfo)
        {
            this.frameInfo = frameInfo;

            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.ShowInTaskbar = false;
            this.TabStop = false;
            this.ShowIcon = false;
        }

        /// <summary>
        /// Showing without activation leaves focus on the window the user was already using.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;

                createParams.ExStyle |=
                    WS_EX_TOOLWINDOW |
                    WS_EX_LAYERED |
                    WS_EX_TOPMOST |
                    WS_EX_TRANSPARENT |
                    WS_EX_NOACTIVATE;

                return createParams;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // This window is click-through -- it must never be painted
            // Instead, it is painted on the back buffer directly
        }

        public FrameInfo FrameInfo
        {
            get { return this.frameInfo; }
        }

        public Rectangle DisplayRect
        {
            get { return this.frameInfo.Rect; }
        }

        public string DisplayName
        {
            get { return this.frameInfo.Name; }
        }

        public bool IsLoaded
        {
            get { return this.isLoaded; }
        }

        //
        // Active manipulation
        //
        public void SetActive(bool isActive, bool doDrawControls)
        {
            // A call with an unchanged state returns early, so doDrawControls changes only
            // together with isActive.
            if (this.isActive == isActive)
                return;

            this.isActive = isActive;
            this.doDrawControls = doDrawControls;

            // A deactivated window drops its laser pointer, which reappears only after a new
            // MoveLaserPointer.
            if (!isActive)
                this.hasLaserPointer = false;

            RedrawCrossThread();
        }

        /// <summary>
        /// The point is in window pixels, already scaled from fractions by OverlayManager.
        /// </summary>
        public void MoveLaserPointer(Point pt)
        {
            var lockTaken = false;
            try
            {
                // Redraw reads these under the same lock, so an update waits for a paint in
                // progress.
                graphicLock.Enter(ref lockTaken);
                this.laserPoint = pt;
                this.hasLaserPointer = true;
            }
            finally
            {
                if (lockTaken) graphicLock.Exit(false);
            }

            RedrawCrossThread();
        }

        public void StopLaserPointer()
        {
            // Checked without the lock so repeated stop calls skip the redraw; the flag itself is
            // cleared under the lock.
            if (!this.hasLaserPointer)
                return;

            var lockTaken = false;
            try
            {
                graphicLock.Enter(ref lockTaken);
                this.hasLaserPointer = false;
            }
            finally
            {
                if (lockTaken) graphicLock.Exit(false);
            }

            RedrawCrossThread();
        }

        /// <summary>
        /// Takes ownership of drawing: the previous bitmap is disposed here, and this one on the
        /// next set, clear or close, so the caller must not dispose it after passing it in.
        /// </summary>
        public void SetDrawingImage(Bitmap drawing, Rectangle rect)
        {
            var lockTaken = false;
            try
            {
                graphicLock.Enter(ref lockTaken);

                this.drawingBitmap?.Dispose();
                this.drawingBitmap = drawing;
                this.drawingRect = rect;
            }
            finally
            {
                if (lockTaken) graphicLock.Exit(false);
            }

            RedrawCrossThread();
        }

        public void ClearDrawingImage()
        {
            var lockTaken = false;
            try
            {
                graphicLock.Enter(ref lockTaken);

                this.drawingBitmap?.Dispose();
                this.drawingBitmap = null;
            }
            finally
            {
                if (lockTaken) graphicLock.Exit(false);
            }

            RedrawCrossThread();
        }

        //
        // Cross-thread manipulation
        //
        public void Reinitialize(FrameInfo info)
        {
            // Invoke reruns this method on the form's thread, where InvokeRequired is false, so
            // Init and Redraw run only there.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<object>((i) => Reinitialize((FrameInfo)i)), info);
                return;
            }

            Init(info);

            Redraw();
        }

        public void CloseCrossThread()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => Close()));
                return;
            }

            Close();
        }

        public void BringToFrontCrossThread()
        {
            // Skipped before load and after disposal; the hook thread calls this for every window.
            if (!isLoaded || this.IsDisposed)
                return;

            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => BringToFront()));
                return;
            }

            BringToFront();
        }

        private void RedrawCrossThread()
        {
            // Before Init has run there is no back buffer to paint into.
            if (!isLoaded)
                return;

            if (this.IsDisposed)
                return;

            // Invoke waits for the form's thread, so a caller on another thread returns only after
            // the new frame has been handed to the window.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => Redraw()));
                return;
            }

            Redraw();
        }

        private void Redraw()
        {
            // The Metrics value is passed by reference through painting and SetBitmap and stopped
            // once the frame is out.
            var metrics = new Helpers.Metrics(Helpers.Metrics.MetricsMode.Dummy);

            var lockTaken = false;
            try
            {
                graphicLock.Enter(ref lockTaken);
                // Only painting into the back buffer is under the lock; SetBitmap reads the
                // finished buffer afterwards on this same thread.
                using (Graphics g = Graphics.FromImage(backBuffer))
                {
                    PaintWindow(g, ref metrics);
                }
            }
            finally
            {
                if (lockTaken) graphicLock.Exit(false);
            }

            SetBitmap(backBuffer, ref metrics);

            metrics.Stop();
        }

        private void PaintWindow(Graphics g, ref Helpers.Metrics m)
        {
            // Clearing to transparent leaves every untouched pixel see-through, and the drawing
            // order puts the laser dot and outline above the drawing.
            g.Clear(Color.Transparent);

            DrawDrawing(g);
            DrawLaser(g);
            if (doDrawControls && this.isActive)
                DrawActive(g);
        }

        /// <summary>
        /// Copies the back buffer into a GDI bitmap, selects it into a memory DC compatible with
        /// the screen, and calls UpdateLayeredWindow at the window's current position and size; the
        /// finally block restores the DC's old bitmap and frees each GDI handle even if the update
        /// throws.
        /// </summary>
        private void SetBitmap(Bitmap bitmap, ref Helpers.Metrics m)
        {
            var screenDC = User32.GetDC(IntPtr.Zero);
            var memDC = Gdi32.CreateCompatibleDC(screenDC);
            var hBitmap = IntPtr.Zero;
            var hOldBitmap = IntPtr.Zero;

            try
            {
                hBitmap = backBuffer.GetHbitmap(Color.FromArgb(0));
                hOldBitmap = Gdi32.SelectObject(memDC, hBitmap);

                User32.Size size = new User32.Size(this.Width, this.Height);
                User32.Point pointSource = new User32.Point(0, 0);
                User32.Point topPos = new User32.Point(this.Left, this.Top);

                // SourceConstantAlpha 255 leaves per-pixel alpha as the only transparency, and
                // SrcAlpha expects premultiplied pixels, matching the Format32bppPArgb back
                // buffer.
                var blend = new User32.BlendFunction()
                {
                    BlendOperation = User32.BlendOperation.SrcOver,
                    AlphaFormat = User32.AlphaFormatFlags.SrcAlpha,
                    BlendFlags = 0,
                    SourceConstantAlpha = 255
                };

                User32.UpdateLayeredWindow(
                    this.Handle, screenDC, ref topPos, ref size,
                    memDC, ref pointSource, 0, ref blend,
                    User32.UpdateLayeredWindowFlags.Alpha);
            }
            finally
            {
                if (hBitmap != IntPtr.Zero)
                {
                    Gdi32.SelectObject(memDC, hOldBitmap);
                    Gdi32.DeleteObject(hBitmap);
                }

                Gdi32.DeleteDC(memDC);

                User32.ReleaseDC(IntPtr.Zero, screenDC);
            }
        }

        private void DrawLaser(Graphics g)
        {
            if (!hasLaserPointer)
                return;

            var dpiFact = g.DpiX / 96f;

            // The circle is centred on the point at any DPI. At 144 DPI it is 24 pixels, starting
            // 12 pixels up and left.
            var rect = new Rectangle(
                laserPoint.X - (int)(LASER_SIZE * dpiFact) / 2,
                laserPoint.Y - (int)(LASER_SIZE * dpiFact) / 2,
                (int)(LASER_SIZE * dpiFact),
                (int)(LASER_SIZE * dpiFact));

            using (Brush brush = new SolidBrush(laserPointColor))
            {
                g.FillEllipse(brush, rect);
            }

            using (Pen pen = new Pen(laserOutlineColor, 1.0f))
            {
                g.DrawEllipse(pen, rect);
            }
        }

        private void DrawDrawing(Graphics g)
        {
            if (drawingBitmap == null)
                return;

            // Fastest settings with nearest-neighbour sampling; SourceCopy writes the image's
            // pixels, alpha included, over the buffer instead of blending them.
            g.CompositingQuality = CompositingQuality.HighSpeed;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.HighSpeed;
            g.SmoothingMode = SmoothingMode.HighSpeed;
            g.CompositingMode = CompositingMode.SourceCopy;

            g.DrawImage(drawingBitmap, drawingRect,
                new Rectangle(0, 0, drawingBitmap.Width, drawingBitmap.Height), GraphicsUnit.Pixel);

            // Restored so the laser dot and outline drawn next are alpha-blended on top.
            g.CompositingMode = CompositingMode.SourceOver;
        }

        private void DrawActive(Graphics g)
        {
            var dpiFact = g.DpiX / 96f;

            // The pen is centred on the line, so offsetting by half its width keeps the outline
            // inside the window: at 96 DPI the pen is 7 pixels wide, drawn from 3,3 with both
            // sides reduced by 7.
            var penWidth = (int)(activeOutlineWidth * dpiFact);
            using (Pen pen = new Pen(activeOutlineColor, penWidth))
            {
                g.DrawRectangle(pen, penWidth / 2, penWidth / 2, this.Width - penWidth, this.Height - penWidth);
            }
        }

        /// <summary>
        /// Init runs before base.OnLoad so the window is placed and sized and the back buffer
        /// exists before the Load event and the first Redraw.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            Init(frameInfo);

            base.OnLoad(e);

            Redraw();
        }

        private void Init(FrameInfo info)
        {
            // Cleared during the rebuild so calls from other threads that check it meanwhile skip
            // their redraw.
            this.isLoaded = false;

            this.frameInfo = info;

            this.backBuffer?.Dispose();

            this.Location = frameInfo.Rect.Location;
            // Minimum and maximum are pinned to the frame size so the window cannot be resized
            // away from the display bounds.
            this.MinimumSize = this.Size = frameInfo.Rect.Size;
            this.MaximumSize = this.Size;

            this.backBuffer = new Bitmap(this.Width, this.Height, PixelFormat.Format32bppPArgb);

            this.isLoaded = true;
        }

        /// <summary>
        /// The window owns both bitmaps, so they are released once the base close handling has run.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            this.drawingBitmap?.Dispose();
            this.backBuffer.Dispose();
            this.backBuffer = null;
        }
    }
}
