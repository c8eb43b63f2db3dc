using PeterO.Cbor;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Braridex.IO.Helpers;
using Braridex.IO.Screenshare;

namespace Braridex.IO
{
    /// <summary>
    /// Main class for transmitting encoded video packets with data.
    /// </summary>
    internal class FrameLoop : IDisposable
    {
        private readonly Session owner;
        private readonly CborStream socket;
        private readonly int delayMs;

        /// <summary>
        /// Capacity 1 serializes the capture loop and DoSync, so two frames are never encoded or
        /// sent at the same time.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1);
        private readonly CodecProbe probe;
        /// <summary>
        /// Starts at 1 and is shared by loop frames and sync frames, so ids stay in send order.
        /// </summary>
        private int frameId = 1;
        private bool isDisposed;
        private FrameInfo lastFrameInfo;

        public FrameLoop(Session owner, CborStream socket, int delayMs, CodecProbe probe)
        {
            if (socket == null)
                throw new ArgumentNullException(nameof(socket));
            if (probe == null)
                throw new ArgumentNullException(nameof(probe));
            this.socket = socket;
            this.delayMs = delayMs;
            this.probe = probe;
            this.owner = owner;
        }

        public OverlayManager OverlayManager { get; set; }

        public void Start()
        {
            ThreadPool.QueueUserWorkItem(async _ => { await ScreenshotCycle(); });
        }

        private async Task ScreenshotCycle()
        {
            // isDisposed is checked only here, so a frame already in progress finishes before the
            // loop exits. Teardown happens after the loop ends, not in Dispose.
            while (!isDisposed)
            {
                Metrics metrics = new Metrics(Metrics.MetricsMode.MeasureTime);

                await semaphore.WaitAsync();
                //screenshot
                int length;
                try
                {
                    var cborMessage = GetScreenshot(ref metrics, out length);
                    if (cborMessage != null) await socket.Send(cborMessage);
                    metrics.Stop();
                }
                finally
                {
                    semaphore.Release();
                }
                // Sleeps for what remains of the frame budget, minus 5 ms. For example, with
                // delayMs 100 and a 40 ms frame, it waits 55 ms. If 15 ms or less remain, the next
                // frame starts at once.
                int sleepTime = (int)(delayMs - metrics.Stopwatch.ElapsedMilliseconds);
                if (sleepTime > 15) await Task.Delay(sleepTime - 5);
            }
            owner.OnControlsUpdated(null);
            semaphore.Dispose();
            probe.Dispose();
        }

        private CBORObject GenerateResponse(byte[] bytes, string mimeType)
        {
            return CBORObject.NewMap()
                .Add("event", "frame")
                .Add("data", CBORObject.NewMap()
                    .Add("type", "Frame")
                    .Add("id", frameId++)
                    .Add("mime_type", mimeType)
                    .Add("data", bytes)
                    .Add("timestamp", DateTime.UtcNow));
        }

        private CBORObject GetScreenshot(ref Metrics metrics, out int length)
        {
            length = 0;
            // Returns null without using a frame id when more than 3 messages are pending or the
            // socket is not connected.
            if (socket.MessageLag > 3 || socket.State != CborStream.WebSocketState.Connected) return null;
            var info = probe.ActiveMonitorDetector.GetActiveMonitorInfo();
            var bytes = probe.EncodeFrameThreadSafe(ref metrics, info, false, out var mimeType);
            // Runs only when the monitor changes, and FrameInfo compares by value. The overlay is
            // activated when OnControlsUpdated returns false. This runs even when the encoder
            // returns no bytes.
            if (info != lastFrameInfo) OverlayManager?.SetActive(info, !owner.OnControlsUpdated(info));
            lastFrameInfo = info;
            if (bytes == null) return null;
            var buffer = GenerateResponse(bytes, mimeType);
            length = bytes.Length;
            return buffer;
        }

        public async Task DoSync()
        {
            await semaphore.WaitAsync();
            Metrics metrics = new Metrics(Metrics.MetricsMode.Dummy);

            try
            {
                var info = probe.ActiveMonitorDetector.GetActiveMonitorInfo();
                // Passes true where the loop passes false. This path does not check socket lag or
                // state.
                var bytes = probe.EncodeFrameThreadSafe(ref metrics, info, true, out var mimeType);
                if (bytes == null) return;
                await socket.Send(GenerateResponse(bytes, mimeType));
            }
            finally
            {
                metrics.Stop();
                semaphore.Release();
            }
        }


        /// <summary>
        /// Only sets the flag; the running cycle disposes the semaphore and probe on its next
        /// check.
        /// </summary>
        public void Dispose()
        {
            isDisposed = true;
        }
    }
}
