/*
 * Runs one transparent overlay window per connected display and sends drawing and laser-pointer
 * commands to whichever window is active. Each window gets its own message loop on a thread-pool
 * thread. Start creates the windows keyed by display name and tags the first so it can later be
 * found to host the WinEvent hooks. It then waits until every window reports loaded and registers
 * the hooks on that window's thread. Foreground, menu, show and reorder events make every overlay
 * bring itself back to the front. The command methods act only on the window chosen by SetActive,
 * and Dispose removes the hooks and closes all windows.
 */
using Braridex.IO.Helpers;
using Braridex.IO.WinApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Braridex.IO
{
    internal class OverlayManager : IDisposable
    {
        /// <summary>
        /// Keyed by the screen's DeviceName through FrameInfo.Name; Add throws if two displays
        /// report the same name.
        /// </summary>
        private Dictionary<string, OverlayWindow> windows =
            new Dictionary<string, OverlayWindow>();

        /// <summary>
        /// Null until the first successful SetActive, and every command method does nothing while
        /// it is null.
        /// </summary>
        private OverlayWindow activeWindow;

        /// <summary>
        /// Held in fields so the hooks stay reachable until UnsubscribeFromWinEvents disposes them
        /// on the first window's thread.
        /// </summary>
        private User32.WinEventHookHandler winEventSystemHookHandler;
        private User32.WinEventHookHandler winEventObjectHookHandler;

        //
        // Start all windows and set the first (primary) window active
        //
        public void Start()
        {
            Screen[] displays = Screen.AllScreens;

            // The first window is tagged rather than found by position, because FindFirstWindow
            // looks it up by Tag and the dictionary's order is not part of its contract.
            for (int i = 0; i < displays.Length; i++)
            {
                var screen = displays[i];

                // Create and initialize window
                var window = CreateWindow(screen);

                // Add to dictionary
                windows.Add(window.DisplayName, window);

                // Mark the first window to host the WinEvents
                if (i == 0)
                    window.Tag = this;

                // Put window in its own thread
                ThreadPool.QueueUserWorkItem(RunWindow, window);
            }

            // Wait for all windows to load
            for (bool allLoaded = false; allLoaded == false;)
            {
                // Polls every 100 ms until each window's OnLoad has run Init; there is no timeout,
                // so Start returns only once every window has loaded.
                allLoaded = true;

                foreach (var window in windows.Values)
                    allLoaded &= window.IsLoaded;

                if (allLoaded == false)
                    Thread.Sleep(100);
            }

            // Enable the BraridexOverlay
            SubscribeToWinEvents();
        }

        /// <summary>
        /// Application.Run shows the form and pumps its messages on this pool thread until the
        /// window closes, so the window's handle belongs to this thread and other threads must go
        /// through Invoke.
        /// </summary>
        private void RunWindow(object state)
        {
            var window = (OverlayWindow)state;
            Application.Run(window);
        }

        //
        // WinEvents -> c#
        //
        private void SubscribeToWinEvents()
        {
            // Out-of-context WinEvent callbacks are delivered to the thread that registered the
            // hook, which needs a message loop, so registration is invoked onto the first window's
            // thread; if no window is tagged, nothing is registered.
            FindFirstWindow(windows)?.Invoke(new MethodInvoker(() =>
            {
                // Covers the event range from SystemForeground to SystemMenuPopupStart; the second
                // hook covers ObjectShow through ObjectUncloaked.
                winEventSystemHookHandler = new User32.WinEventHookHandler(
                    User32.WinEvent.SystemForeground,
                    User32.WinEvent.SystemMenuPopupStart,
                    WinEventHandler,
                    User32.WinEventFlags.OutOfContext);

                var handlerValid = winEventSystemHookHandler.IsRegistered;

                winEventObjectHookHandler = new User32.WinEventHookHandler(
                    User32.WinEvent.ObjectShow,
                    User32.WinEvent.ObjectUncloaked,
                    WinEventHandler,
                    User32.WinEventFlags.OutOfContext);

                handlerValid = winEventObjectHookHandler.IsRegistered;
            }));
        }

        /// <summary>
        /// Runs on the same thread that registered the hooks, and each handler is nulled after
        /// disposal, so a repeated call disposes nothing twice.
        /// </summary>
        private void UnsubscribeFromWinEvents()
        {
            FindFirstWindow(windows)?.Invoke(new MethodInvoker(() =>
            {
                if (winEventSystemHookHandler != null)
                {
                    winEventSystemHookHandler.Dispose();
                    winEventSystemHookHandler = null;
                }

                if (winEventObjectHookHandler != null)
                {
                    winEventObjectHookHandler.Dispose();
                    winEventObjectHookHandler = null;
                }
            }));
        }

        /// <summary>
        /// Returns null when no entry carries this manager as its Tag, for example after Dispose
        /// has cleared the dictionary.
        /// </summary>
        private OverlayWindow FindFirstWindow(IDictionary<string, OverlayWindow> windows)
        {
            return windows.FirstOrDefault(n => n.Value.Tag == this).Value;
        }

        //
        // OverlayManager handles the event in this case
        //
        private void WinEventHandler(User32.WinEvent winEvent, IntPtr hwnd, User32.WinEventObjectId id)
        {
            // Only events about a window object itself pass; events for other object ids on that
            // window are ignored.
            if (id != User32.WinEventObjectId.OBJID_WINDOW)
                return;

            switch (winEvent)
            {
                case User32.WinEvent.SystemMenuPopupStart:
                case User32.WinEvent.SystemMenuStart:
                case User32.WinEvent.SystemForeground:
                case User32.WinEvent.ObjectUncloaked:
                case User32.WinEvent.ObjectReorder:
                case User32.WinEvent.ObjectShow:
                    {
                        // Runs on the hook thread, so for every other window
                        // BringToFrontCrossThread blocks on Invoke until that window's own thread
                        // has handled it.
                        foreach (var window in windows.Values)
                            window.BringToFrontCrossThread();

                        break;
                    }
            }
        }

        //
        // Create a single transparent window for a screen
        //
        private static OverlayWindow CreateWindow(Screen screen)
        {
            // The frame spans the screen's full Bounds and takes the screen's DeviceName, which
            // becomes the dictionary key.
            var frameInfo = new FrameInfo(screen.Bounds, screen.DeviceName, 1.0f);

            return new OverlayWindow(frameInfo);
        }

        //
        // Current window commands
        //
        public void MoveLaserPointer(double x, double y)
        {
            // x and y are fractions of the active display: on a 1920x1080 display, 0.5 and 0.25
            // give the point (960, 270), with the casts truncating toward zero.
            activeWindow?.MoveLaserPointer(new System.Drawing.Point(
                (int)(x * activeWindow.DisplayRect.Width), (int)(y * activeWindow.DisplayRect.Height)));
        }

        public void StopLaserPointer()
        {
            activeWindow?.StopLaserPointer();
        }

        /// <summary>
        /// All four values are fractions of the display size; the window takes ownership of image
        /// and disposes the bitmap it held before.
        /// </summary>
        public void SetDrawing(System.Drawing.Bitmap image, double x, double y, double width, double height)
        {
            activeWindow?.SetDrawingImage(image, new System.Drawing.Rectangle(
                (int)(x * activeWindow.DisplayRect.Width), (int)(y * activeWindow.DisplayRect.Height),
                (int)(width * activeWindow.DisplayRect.Width), (int)(height * activeWindow.DisplayRect.Height)));
        }

        public void ClearDrawing()
        {
            activeWindow?.ClearDrawingImage();
        }

        //
        // Select a different window and move the active controls there
        //
        public void SetActive(FrameInfo info, bool doDrawControls)
        {
            // On the same display the window is rebuilt only when the passed FrameInfo differs
            // from its current one, and its active state and doDrawControls stay as they were.
            if (activeWindow != null && activeWindow.DisplayName == info.Name)
            {
                if (activeWindow.FrameInfo != info)
                    activeWindow.Reinitialize(info);
            }
            else
            {
                // An unknown display name is traced and ignored, leaving the current active window
                // in place.
                if (!windows.TryGetValue(info.Name, out OverlayWindow newWindow))
                {
                    System.Diagnostics.Trace.WriteLine("Invalid active display: " + info.Name);
                    return;
                }

                // Deactivating the old window also drops its laser pointer and its active outline.
                activeWindow?.SetActive(false, false);

                newWindow.SetActive(true, doDrawControls);

                activeWindow = newWindow;
            }
        }

        //
        // Remove all windows
        //
        public void Dispose()
        {
            // The hooks are removed first so no further events reach windows being closed; each
            // window is then closed on its own thread, which ends its Application.Run loop.
            lock (this)
            {
                UnsubscribeFromWinEvents();

                foreach (var window in windows.Values)
                    window.CloseCrossThread();

                windows.Clear();
            }
        }
    }
}
