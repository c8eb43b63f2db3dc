using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Braridex.IO.Tests
{
    /// <summary>
    /// Starts BraridexIO against the stand-in as an app would, records its events, and stops it
    /// after each test. The consent and remote control events have handlers, so no prompt shows.
    /// </summary>
    [Collection("stand-in")]
    public abstract class StandInTest : IAsyncLifetime
    {
        protected static readonly string[] AllCapabilities = { "laser", "drawing", "pointer", "keypress" };

        protected readonly StandIn server;
        protected readonly BraridexIO braridex = BraridexIO.Instance;
        protected readonly ConcurrentQueue<Session> updated = new ConcurrentQueue<Session>();
        protected readonly ConcurrentQueue<Session> ended = new ConcurrentQueue<Session>();
        protected readonly ConcurrentQueue<Session> authorizing = new ConcurrentQueue<Session>();
        protected readonly ConcurrentQueue<Session> remoteControlRequests = new ConcurrentQueue<Session>();
        protected readonly ConcurrentQueue<FrameInfo> controls = new ConcurrentQueue<FrameInfo>();

        protected StandInTest(StandIn server)
        {
            this.server = server;
        }

        public Task InitializeAsync()
        {
            braridex.SessionUpdated += updated.Enqueue;
            braridex.SessionEnded += ended.Enqueue;
            braridex.SessionAuthorizing += authorizing.Enqueue;
            braridex.SessionRemoteControlRequested += remoteControlRequests.Enqueue;
            braridex.SessionControlsUpdated += controls.Enqueue;
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            await braridex.Stop();
            braridex.CustomData = null;
            braridex.SessionUpdated -= updated.Enqueue;
            braridex.SessionEnded -= ended.Enqueue;
            braridex.SessionAuthorizing -= authorizing.Enqueue;
            braridex.SessionRemoteControlRequested -= remoteControlRequests.Enqueue;
            braridex.SessionControlsUpdated -= controls.Enqueue;
        }

        protected Task StartAsync()
        {
            braridex.Api = server.Api;
            braridex.License = "test-licence";
            braridex.Registration = true;
            braridex.Capabilities = AllCapabilities;
            return braridex.Start();
        }

        /// <summary>
        /// Waits until the agent's stand-in can reach the device's notification socket.
        /// </summary>
        protected Task NotificationSocketConnected() =>
            StandIn.Until(async () => await server.Post($"/agent/devices/{braridex.DeviceId}/send",
                new { @event = "probe", data = new { } }) != null, "the notification socket");

        /// <summary>
        /// Creates a session and waits until its control socket has connected and the session has
        /// refetched itself, the second update, before the agent acts on it.
        /// </summary>
        protected async Task<Session> CreateSession()
        {
            var session = await braridex.CreateSession();
            await StandIn.Until(() => updated.Count(s => s == session) >= 2, "the control socket's refetch");
            return session;
        }

        /// <summary>
        /// Waits for the first frame, once the screen share has started.
        /// </summary>
        protected Task ScreenShared(Session session) =>
            StandIn.Until(async () => (int)(await server.Session(session))["frames"] > 0, "the first frame");

        /// <summary>
        /// Starts BraridexIO, creates a session and has the agent join it without consent.
        /// </summary>
        protected async Task<Session> ActiveSession(object join = null)
        {
            await StartAsync();
            var session = await CreateSession();
            await server.Post($"/agent/sessions/{session.Code}/join", join);
            await StandIn.Until(() => session.State == SessionState.Active, "the session to activate");
            await ScreenShared(session);
            return session;
        }
    }
}
