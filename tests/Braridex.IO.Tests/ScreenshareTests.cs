using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Braridex.IO.Tests
{
    public class ScreenshareTests : StandInTest
    {
        /// <summary>
        /// Read once for the class; the frame, cursor and overlay numbers below assume the primary
        /// screen keeps these bounds.
        /// </summary>
        private static readonly Rectangle Bounds = Screen.PrimaryScreen.Bounds;

        public ScreenshareTests(StandIn server) : base(server)
        {
        }

        /// <summary>
        /// Waits for the agent's probe to come back: the stream has handled all that was sent before it.
        /// </summary>
        private async Task Probed(Session session)
        {
            var marker = Guid.NewGuid().ToString();
            await server.Send(session, "probe", new { marker });
            await StandIn.Until(async () => (string)(await server.Session(session)).SelectToken("alive.marker") == marker, "the probe's answer");
        }

        /// <summary>
        /// Sends the agent's event and returns the new calls of that name it brought to the WinApi stand-in.
        /// </summary>
        private async Task<string[]> Calls(string name, Session session, string eventName, object data)
        {
            // The log only grows, so the calls before this point are counted and skipped.
            var before = server.WinApiCalls(name).Length;
            await server.Send(session, eventName, data);
            await Probed(session);
            return server.WinApiCalls(name).Skip(before).ToArray();
        }

        [Fact]
        public async Task FramesFollowTheScaleAndCodecsAndSyncBringsOneAtOnce()
        {
            // With a scale of 0.5 the frame is half the screen in each dimension, and jpeg is the
            // default codec.
            var session = await ActiveSession(new { scale = 0.5 });

            Assert.Equal("image/jpeg", (string)(await server.Session(session))["frame_mime_type"]);
            using (var frame = Image.FromStream(new MemoryStream(await server.GetBytes($"/agent/sessions/{session.Code}/frame"))))
                Assert.Equal(new Size(Bounds.Width / 2, Bounds.Height / 2), frame.Size);

            // Of "h264" and "png", the device can send only png, so frames switch to it.
            await server.Post($"/agent/sessions/{session.Code}/join", new { video_codecs = new[] { "h264", "png" } });
            await StandIn.Until(async () => (string)(await server.Session(session))["frame_mime_type"] == "image/png", "a png frame");

            var frames = (int)(await server.Session(session))["frames"];
            // Sync asks for a frame now, so the count rises without waiting for a screen change.
            await server.Send(session, "sync", new { });
            await StandIn.Until(async () => (int)(await server.Session(session))["frames"] > frames, "the synced frame");
        }

        [Fact]
        public async Task TheStreamComesBackWhenTheServerClosesIt()
        {
            var session = await ActiveSession();
            var frames = (int)(await server.Session(session))["frames"];

            await server.Post($"/agent/sessions/{session.Code}/close");

            // Send returns null while the stream socket is down, so a non-null answer shows it has
            // reconnected.
            await StandIn.Until(async () => await server.Send(session, "sync", new { }) != null, "the stream to reconnect");
            await StandIn.Until(async () => (int)(await server.Session(session))["frames"] > frames, "a frame on the new stream");
        }

        [Fact]
        public async Task TheUsersMouseReachesTheAgent()
        {
            var session = await ActiveSession();

            // A quarter across and halfway down gives x = 0.25 and y = 0.5 as screen fractions.
            Cursor.Position = new Point(Bounds.Width / 4, Bounds.Height / 2);

            await StandIn.Until(async () =>
            {
                var held = await server.Session(session);
                return (string)held.SelectToken("mouse.state") == "mouseup"
                    && (double?)held.SelectToken("mouse.x") == 0.25 && (double?)held.SelectToken("mouse.y") == 0.5;
            }, "the user's mouse");
        }

        [Fact]
        public async Task LaserAndDrawingRedrawTheOverlayWhileTheirCapabilityIsOn()
        {
            var session = await ActiveSession();
            string image;
            using (var drawing = new Bitmap(2, 2))
            using (var stream = new MemoryStream())
            {
                drawing.Save(stream, ImageFormat.Png);
                image = Convert.ToBase64String(stream.ToArray());
            }

            // Each laser move, laser end and drawing event redraws the overlay once; an empty
            // drawing clears it.
            Assert.Single(await Calls("UpdateLayeredWindow", session, "laser", new { state = "touchmove", x = 0.5, y = 0.5 }));
            Assert.Single(await Calls("UpdateLayeredWindow", session, "laser", new { state = "touchend" }));
            Assert.Single(await Calls("UpdateLayeredWindow", session, "drawing", new { image, x = 0.1, y = 0.1, width = 0.2, height = 0.2 }));
            Assert.Single(await Calls("UpdateLayeredWindow", session, "drawing", new { }));

            // Without laser and drawing in the list, the same events no longer touch the overlay.
            Assert.True(await session.SetCapabilitiesAsync(new[] { "pointer", "keypress" }));
            Assert.Empty(await Calls("UpdateLayeredWindow", session, "laser", new { state = "touchmove", x = 0.5, y = 0.5 }));
            Assert.Empty(await Calls("UpdateLayeredWindow", session, "drawing", new { }));
        }

        [Fact]
        public async Task AgentsInputIsInjectedOnlyWhileRemoteControlIsOn()
        {
            var session = await ActiveSession();
            var press = new { state = "mousedown", x = 0.5, y = 0.25, button = 0 };

            // Requested but not yet accepted, so a press must not be injected.
            await server.Post($"/agent/sessions/{session.Code}/remote_control");
            await StandIn.Until(() => remoteControlRequests.Contains(session), "the remote control request");
            Assert.Empty(await Calls("SendInput", session, "mouse", press));

            Assert.True(await session.AcceptRemoteControl());
            // Fractions become absolute SendInput coordinates out of 65535: 0.5 gives 32767 and
            // 0.25 gives 16383, both truncated. 0x8000 marks the coordinates as absolute.
            Assert.EndsWith("mouse x=32767 y=16383 data=0 flags=0x8003", Assert.Single(await Calls("SendInput", session, "mouse", press)));
            Assert.EndsWith("mouse x=65535 y=16383 data=0 flags=0x8001",
                Assert.Single(await Calls("SendInput", session, "mouse", new { state = "mousemove", x = 1, y = 0.25 })));
            // A mouseup carries no position, so x and y go as 0.
            Assert.EndsWith("mouse x=0 y=0 data=0 flags=0x4",
                Assert.Single(await Calls("SendInput", session, "mouse", new { state = "mouseup", button = 0 })));
            // A printable key goes as a Unicode character, with scan holding 97 for "a". Enter
            // goes by its virtual key 13.
            Assert.EndsWith("keyboard vk=0 scan=97 flags=0x4",
                Assert.Single(await Calls("SendInput", session, "keypress", new { state = "keydown", keyCode = 65, key = "a" })));
            Assert.EndsWith("keyboard vk=13 scan=0 flags=0x2",
                Assert.Single(await Calls("SendInput", session, "keypress", new { state = "keyup", keyCode = 13, key = "Enter" })));

            // A message with a missing field is ignored, and the stream goes on.
            Assert.Empty(await Calls("SendInput", session, "mouse", new { state = "mousedown", x = 0.5, button = 0 }));
            // The same full press right after shows the bad message did not stop the stream.
            Assert.Single(await Calls("SendInput", session, "mouse", press));

            // Without pointer and keypress, input events are dropped even while remote control is
            // on.
            Assert.True(await session.SetCapabilitiesAsync(new[] { "laser", "drawing" }));
            Assert.Empty(await Calls("SendInput", session, "mouse", press));
            Assert.Empty(await Calls("SendInput", session, "keypress", new { state = "keydown", keyCode = 65, key = "a" }));
        }

        [Fact]
        public async Task ControlsUpdatedHandsTheHostTheSharedMonitor()
        {
            await ActiveSession();

            // Later entries can be null once a session ends, so the first non-null one is taken.
            var info = controls.First(frameInfo => frameInfo != null);
            Assert.Equal(Screen.PrimaryScreen.DeviceName, info.Name);
            Assert.Equal(Bounds.Size, new Size(info.Width, info.Height));
        }

        [Fact]
        public async Task EndingTheSessionStopsTheShareAndClosesTheOverlay()
        {
            var session = await ActiveSession();
            var unhooked = server.WinApiCalls("UnhookWinEvent").Length;

            await server.Post($"/agent/sessions/{session.Code}/end");

            // A null SessionControlsUpdated tells the host that nothing is shared any more.
            await StandIn.Until(() => controls.Contains(null), "SessionControlsUpdated with null");
            await StandIn.Until(() => !Application.OpenForms.OfType<OverlayWindow>().Any(), "the overlay windows to close");
            // Ending the share removes exactly two WinEvent hooks.
            Assert.Equal(unhooked + 2, server.WinApiCalls("UnhookWinEvent").Length);
        }
    }
}
