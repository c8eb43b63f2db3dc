using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Braridex.IO.Tests
{
    public class SessionTests : StandInTest
    {
        public SessionTests(StandIn server) : base(server)
        {
        }

        [Fact]
        public async Task CreateSessionConnectsItsControlSocketAndGetSessionFindsIt()
        {
            await StartAsync();

            var session = await CreateSession();
            // Session codes are exactly six digits.
            Assert.Matches("^[0-9]{6}$", session.Code);
            Assert.Equal(SessionState.Pending, session.State);
            // GetSession returns the same instance for the current session, not a copy.
            Assert.Same(session, await braridex.GetSession(session.Code));

            await server.Post($"/agent/sessions/{session.Code}/end");
            await StandIn.Until(() => ended.Contains(session), "the agent's end");
            Assert.Null(braridex.CurrentSession);
            // An unknown code gives null rather than an exception.
            Assert.Null(await braridex.GetSession("unknown"));
        }

        [Fact]
        public async Task GetSessionIsNullWhenTheServerFailsWithAnEmptyJsonBody()
        {
            var api = StandIn.FreeLoopbackAddress();
            // A server that fails with a JSON type and no body.
            var failing = new HttpListener();
            failing.Prefixes.Add(api.ToString());
            failing.Start();
            // Only one request is answered; any later one is left waiting.
            var answered = failing.GetContextAsync().ContinueWith(context =>
            {
                context.Result.Response.StatusCode = 503;
                context.Result.Response.ContentType = "application/json";
                context.Result.Response.Close();
            });
            // Registration is off, so Start does not register a device with this listener.
            braridex.Api = api;
            braridex.License = "test-licence";
            braridex.Registration = false;
            await braridex.Start();

            // A failing status with an empty JSON body gives null rather than a parse error.
            Assert.Null(await braridex.GetSession("123456"));
            await answered;
            failing.Stop();
        }

        [Fact]
        public async Task SessionCallsAreRefusedOutOfTurn()
        {
            // Session calls are refused before Start.
            await Assert.ThrowsAsync<InvalidOperationException>(() => braridex.CreateSession());
            await StartAsync();
            var session = await CreateSession();

            // While a session is current, another one cannot be created or looked up.
            await Assert.ThrowsAsync<InvalidOperationException>(() => braridex.CreateSession());
            await Assert.ThrowsAsync<InvalidOperationException>(() => braridex.GetSession("other"));
            // Refused at the call, before any task is returned.
            Action activate = () => session.Activate();
            Assert.Throws<InvalidOperationException>(activate);
        }

        [Fact]
        public async Task AgentsSessionArrivesByNotification()
        {
            await StartAsync();
            await NotificationSocketConnected();

            // Started by the agent, this session reaches the device only through its notification
            // socket.
            var started = await server.Post($"/agent/devices/{braridex.DeviceId}/sessions");

            await StandIn.Until(() => braridex.CurrentSession?.Code == (string)started["code"], "the notified session");
            await ScreenShared(braridex.CurrentSession);
        }

        [Fact]
        public async Task JoinWithoutConsentActivatesAndSendsTheDevice()
        {
            var session = await ActiveSession();

            var held = await server.Session(session);
            Assert.Equal("active", (string)held["state"]);
            Assert.Equal("windows", (string)held["device"]["platform"]);
        }

        [Fact]
        public async Task JoinWithConsentWaitsForTheUser()
        {
            await StartAsync();
            var session = await CreateSession();

            // With consent required, the session waits in Authorizing until the app calls
            // Activate.
            await server.Post($"/agent/sessions/{session.Code}/join", new { require_consent = true });

            await StandIn.Until(() => authorizing.Contains(session), "SessionAuthorizing");
            Assert.Equal(SessionState.Authorizing, session.State);
            Assert.True(await session.Activate());
            Assert.Equal(SessionState.Active, session.State);
            await ScreenShared(session);
        }

        [Fact]
        public async Task RemoteControlIsAcceptedOrRejectedOnlyWhenRequested()
        {
            var session = await ActiveSession();
            // Without a pending request, accepting throws at once.
            Action accept = () => session.AcceptRemoteControl();
            Assert.Throws<InvalidOperationException>(accept);

            await server.Post($"/agent/sessions/{session.Code}/remote_control");
            await StandIn.Until(() => remoteControlRequests.Contains(session), "the remote control request");
            Assert.Equal(RemoteControlState.Requested, session.RemoteControlState);
            Assert.True(await session.AcceptRemoteControl());
            Assert.Equal("on", (string)(await server.Session(session))["remote_control"]);

            await server.Post($"/agent/sessions/{session.Code}/remote_control");
            // The queue still holds the first request, so the second makes the count 2.
            await StandIn.Until(() => remoteControlRequests.Count(s => s == session) == 2, "the second request");
            Assert.True(await session.RejectRemoteControl());
            Assert.Equal("rejected", (string)(await server.Session(session))["remote_control"]);
        }

        [Fact]
        public async Task SetCapabilitiesSendsTheListAndKeepsWhatTheServerReports()
        {
            var session = await ActiveSession();

            Assert.True(await session.SetCapabilitiesAsync(new[] { "laser", "pointer" }));

            Assert.Equal(new[] { "laser", "pointer" }, (await server.Session(session))["capabilities"].ToObject<string[]>());
            // The instance's capabilities follow what the server reports for the session.
            Assert.Equal(new[] { "laser", "pointer" }, braridex.Capabilities);
            await Assert.ThrowsAsync<ArgumentNullException>(() => session.SetCapabilitiesAsync(null));
            // Duplicate names are rejected.
            await Assert.ThrowsAsync<ArgumentException>(() => session.SetCapabilitiesAsync(new[] { "laser", "laser" }));
        }
    }
}
