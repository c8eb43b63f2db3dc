using Braridex.IO.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Braridex.IO.Screenshare
{
    /// <summary>
    /// Captures the active monitor and encodes it with the codec the server asks for.
    /// </summary>
    internal class CodecProbe : IDisposable
    {
        /// <summary>
        /// Codec names in order of preference; each is encoded as image/name.
        /// </summary>
        private static readonly string[] codecs = { "jpeg", "png" };

        private readonly object encodeLock = new object();
        private readonly string[] supportedCodecs = GetSupportedCodecs();
        private float scale = 1;
        private ImageCodecInfo encoder;
        private byte[] lastFrame;

        public ActiveMonitorDetector ActiveMonitorDetector { get; } = new ActiveMonitorDetector();

        /// <summary>
        /// The codecs that System.Drawing has an encoder for.
        /// </summary>
        public static string[] GetSupportedCodecs()
        {
            return codecs.Where(name => FindEncoder(name) != null).ToArray();
        }

        private static ImageCodecInfo FindEncoder(string name)
        {
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(encoder => encoder.MimeType == "image/" + name);
        }

        public void Probe(float scale, IEnumerable<string> codecs)
        {
            lock (encodeLock)
                this.scale = scale;
            SetCodecsToUse(codecs);
        }

        /// <summary>
        /// Picks the first supported codec of the server's list, or the first supported one.
        /// </summary>
        public void SetCodecsToUse(IEnumerable<string> codecs)
        {
            var codec = (codecs ?? supportedCodecs).FirstOrDefault(supportedCodecs.Contains) ?? supportedCodecs.First();
            lock (encodeLock)
                encoder = FindEncoder(codec);
        }

        /// <summary>
        /// Returns the encoded frame of the monitor, or null when it is the same as the last one
        /// returned and force is off.
        /// </summary>
        public byte[] EncodeFrameThreadSafe(ref Metrics metrics, FrameInfo info, bool force, out string mimeType)
        {
            lock (encodeLock)
            {
                mimeType = encoder.MimeType;

                using (var screen = new Bitmap(info.Width, info.Height))
                using (var stream = new MemoryStream())
                {
                    using (var graphics = Graphics.FromImage(screen))
                        graphics.CopyFromScreen(info.X, info.Y, 0, 0, screen.Size);

                    var size = new Size(Math.Max(1, (int)(info.Width * scale)), Math.Max(1, (int)(info.Height * scale)));
                    using (var frame = new Bitmap(screen, size))
                        frame.Save(stream, encoder, null);

                    var bytes = stream.ToArray();
                    if (!force && lastFrame != null && bytes.SequenceEqual(lastFrame))
                        return null;
                    lastFrame = bytes;
                    return bytes;
                }
            }
        }

        public void Dispose()
        {
            lock (encodeLock)
                lastFrame = null;
        }
    }
}
